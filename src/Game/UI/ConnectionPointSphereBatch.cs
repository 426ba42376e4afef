/*
 * Queues one sphere instance per connection point between start and end, then draws them all in a
 * single procedural draw of 6 vertices each through InstanceBatch. Each instance's id packs the
 * point's handle, its colour and object type 3.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering.RenderGraphModule;

// Connection points as camera-facing spheres: radius in metres, never smaller than pxMin pixels.
public class ConnectionPointSphereBatch : IDisposable
{
    public const uint ConnectionPointObjectType = 3;
    readonly InstanceBatch<SphereData> batch = new InstanceBatch<SphereData>("Custom/PipeVisionSpheres", 6);

    public void start()
    {
        batch.start();
    }

    public void add(ConnectionPointHandle handle, Vector3 position, Color32 color, float radius, int pxMin)
    {
        batch.add(new SphereData { position = position, radius = radius, minRadiusPx = pxMin, id = InstanceBatch<SphereData>.id(handle.real, color, ConnectionPointObjectType) });
    }

    public void end(RasterGraphContext context)
    {
        batch.end(context);
    }

    public void Dispose()
    {
        batch.Dispose();
    }

    /// <summary>
    /// The field order fixes the per-instance layout uploaded to the buffer, and id stays last
    /// because InstanceBatch expects each instance to end with its Vec4u.
    /// </summary>
    struct SphereData
    {
        public Vector3 position;
        public float radius;
        public float minRadiusPx;
        public Vec4u id;
    }
}
