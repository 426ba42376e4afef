using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;

// Connection points as camera-facing spheres: radius in metres, never smaller than pxMin pixels.
public class ConnectionPointSphereBatch : IDisposable
{
    const uint ConnectionPointObjectType = 3;
    readonly Material material = new Material(Shader.Find("Custom/PipeVisionSpheres"));
    readonly List<SphereData> spheres = new();
    GraphicsBuffer buffer;
    int bufferCapacity;
    readonly int perInstanceDataShaderId = Shader.PropertyToID("_PerInstanceData");

    public void start()
    {
        spheres.Clear();
    }

    public void add(ConnectionPointHandle handle, Vector3 position, Color32 color, float radius, int pxMin)
    {
        spheres.Add(new SphereData
        {
            position = position,
            radius = radius,
            minRadiusPx = pxMin,
            id = new Vec4u
            {
                x = (uint)handle.real.v,
                y = handle.real._playerIndexAndGeneration,
                z = (uint)color.r << 24 | (uint)color.g << 16 | (uint)color.b << 8,
                w = ConnectionPointObjectType,
            },
        });
    }

    public void end(RasterGraphContext context)
    {
        if (spheres.Count == 0)
            return;
        if (bufferCapacity < spheres.Capacity)
        {
            buffer?.Dispose();
            buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, spheres.Capacity, Marshal.SizeOf(typeof(SphereData)));
            bufferCapacity = spheres.Capacity;
            material.SetBuffer(perInstanceDataShaderId, buffer);
        }
        buffer.SetData(spheres, 0, 0, spheres.Count);
        context.cmd.DrawProcedural(Matrix4x4.identity, material, 0, MeshTopology.Triangles, 6, spheres.Count);
    }

    public void Dispose()
    {
        UnityEngine.Object.Destroy(material);
        buffer?.Dispose();
    }

    struct SphereData
    {
        public Vector3 position;
        public float radius;
        public float minRadiusPx;
        public Vec4u id;
    }
}
