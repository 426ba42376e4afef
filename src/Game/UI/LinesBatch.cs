using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;

// Pipes as screen-space lines of lineWidthInPx, one instance (a 6-vertex quad) a pipe.
public class LinesBatch : IDisposable
{
    public int lineWidthInPx = 1;

    const uint PipeObjectType = 1;
    readonly Material material = new Material(Shader.Find("Custom/PipeVisionLines"));
    readonly List<LineData> lines = new();
    GraphicsBuffer buffer;
    int bufferCapacity;
    readonly int perInstanceDataShaderId = Shader.PropertyToID("_PerInstanceData");
    readonly int lineWidthShaderId = Shader.PropertyToID("_LineWidthPx");

    public void start()
    {
        lines.Clear();
    }

    // Coloured by the pipe's fluid (the current item of its ends); ids lead back to end a.
    public unsafe void strokeLineWorld(ConnectionPointHandle a, ConnectionPointHandle b, bool dimmed)
    {
        World world = PiperMain.p.game.world;
        ConnectionPoint* pa = world.tryGet(a);
        ConnectionPoint* pb = world.tryGet(b);
        if (pa == null || pb == null)
            return;
        FluidPrototypeId fluid = pa->currentItemType != FluidPrototypeId.None ? pa->currentItemType : pb->currentItemType;
        Vector3 c = FluidPrototypes.instance[fluid].pipeViewColor;
        Color32 color = new Color(c.x, c.y, c.z, 1f);
        if (dimmed)
            color = PipeVisionSelection.dim(color);
        lines.Add(new LineData
        {
            a = pa->getPosition(world),
            b = pb->getPosition(world),
            id = new Vec4u
            {
                x = (uint)a.real.v,
                y = a.real._playerIndexAndGeneration,
                z = (uint)color.r << 24 | (uint)color.g << 16 | (uint)color.b << 8,
                w = PipeObjectType,
            },
        });
    }

    public void end(RasterGraphContext context)
    {
        if (lines.Count == 0)
            return;
        if (bufferCapacity < lines.Capacity)
        {
            buffer?.Dispose();
            buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, lines.Capacity, Marshal.SizeOf(typeof(LineData)));
            bufferCapacity = lines.Capacity;
            material.SetBuffer(perInstanceDataShaderId, buffer);
        }
        buffer.SetData(lines, 0, 0, lines.Count);
        material.SetFloat(lineWidthShaderId, lineWidthInPx);
        context.cmd.DrawProcedural(Matrix4x4.identity, material, 0, MeshTopology.Triangles, 6, lines.Count);
    }

    public void Dispose()
    {
        UnityEngine.Object.Destroy(material);
        buffer?.Dispose();
    }

    struct LineData
    {
        public Vector3 a;
        public Vector3 b;
        public Vec4u id;
    }
}
