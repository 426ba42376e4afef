using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;

// Per-instance data queued each frame, drawn as one procedural draw of vertexCount vertices an instance;
// each instance ends with the Vec4u that onReadbackComplete decodes.
public class InstanceBatch<T> : IDisposable where T : struct
{
    public readonly Material material;
    readonly List<T> instances = new();
    readonly int vertexCount;
    GraphicsBuffer buffer;
    int bufferCapacity;
    readonly int perInstanceDataShaderId = Shader.PropertyToID("_PerInstanceData");

    public InstanceBatch(string shaderName, int vertexCount)
    {
        material = new Material(Shader.Find(shaderName));
        this.vertexCount = vertexCount;
    }

    // x, y: the handle; z: the colour as WireframeBatch packs it; w: the object type
    public static Vec4u id(SlabRef handle, Color32 color, uint objectType)
    {
        return new Vec4u { x = (uint)handle.v, y = handle._playerIndexAndGeneration, z = (uint)color.r << 24 | (uint)color.g << 16 | (uint)color.b << 8, w = objectType };
    }

    public void start()
    {
        instances.Clear();
    }

    public void add(T instance)
    {
        instances.Add(instance);
    }

    public void end(RasterGraphContext context)
    {
        if (instances.Count == 0)
            return;
        if (bufferCapacity < instances.Capacity)
        {
            buffer?.Dispose();
            buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, instances.Capacity, Marshal.SizeOf(typeof(T)));
            bufferCapacity = instances.Capacity;
            material.SetBuffer(perInstanceDataShaderId, buffer);
        }
        buffer.SetData(instances, 0, 0, instances.Count);
        context.cmd.DrawProcedural(Matrix4x4.identity, material, 0, MeshTopology.Triangles, vertexCount, instances.Count);
    }

    public void Dispose()
    {
        UnityEngine.Object.Destroy(material);
        buffer?.Dispose();
    }
}
