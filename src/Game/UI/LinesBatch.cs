/*
 * Queues one line instance per pipe between start and end, holding the world positions of the
 * pipe's two ends and a picking id. end then sets the line width on the shared material and draws
 * every queued pipe in one procedural draw through InstanceBatch.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering.RenderGraphModule;

// Pipes as screen-space lines of lineWidthInPx, one instance (a 6-vertex quad) a pipe.
public class LinesBatch : IDisposable
{
    public int lineWidthInPx = 1;

    public const uint PipeObjectType = 1;
    readonly InstanceBatch<LineData> batch = new InstanceBatch<LineData>("Custom/PipeVisionLines", 6);
    readonly int lineWidthShaderId = Shader.PropertyToID("_LineWidthPx");

    public void start()
    {
        batch.start();
    }

    // Coloured by the pipe's fluid (the current item of its ends); ids lead back to end a.
    public unsafe void strokeLineWorld(ConnectionPointHandle a, ConnectionPointHandle b, bool dimmed)
    {
        World world = PiperMain.p.game.world;
        ConnectionPoint* pa = world.tryGet(a);
        ConnectionPoint* pb = world.tryGet(b);
        // If either end no longer resolves, for example because its slot was freed, the pipe is
        // skipped.
        if (pa == null || pb == null)
            return;
        // The colour comes from end a's fluid unless that is None; then end b's fluid is used,
        // which may also be None.
        FluidPrototypeId fluid = pa->currentItemType != FluidPrototypeId.None ? pa->currentItemType : pb->currentItemType;
        Vector3 c = FluidPrototypes.instance[fluid].pipeViewColor;
        Color32 color = new Color(c.x, c.y, c.z, 1f);
        if (dimmed)
            color = PipeVisionSelection.dim(color);
        batch.add(new LineData { a = pa->getPosition(world), b = pb->getPosition(world), id = InstanceBatch<LineData>.id(a.real, color, PipeObjectType) });
    }

    public void end(RasterGraphContext context)
    {
        // The width is set on every end call, so a change to lineWidthInPx shows on the next draw.
        batch.material.SetFloat(lineWidthShaderId, lineWidthInPx);
        batch.end(context);
    }

    public void Dispose()
    {
        batch.Dispose();
    }

    struct LineData
    {
        public Vector3 a;
        public Vector3 b;
        public Vec4u id;
    }
}
