/*
 * Collects per-instance transforms, ids and colors between start() and end(), then draws them all
 * with one indirect instanced call of a single mesh and a wireframe material. setMesh or
 * setMeshFromPropBounds must run before end(), because it fills the index fields of the indirect
 * arguments. end() then sets the instance count and uploads both the instance list and those
 * arguments. A box mesh built from prop bounds is owned by the batch and destroyed by it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;

public class WireframeBatch : IDisposable
{
    Mesh mesh;
    bool ownsMesh;
    Material material;

    GraphicsBuffer bufferWithArgs;
    /// <summary>
    /// CPU copy of the single indirect-args entry: setMesh fills its index fields, end() fills the
    /// instance count, and the whole entry is re-uploaded on every draw.
    /// </summary>
    GraphicsBuffer.IndirectDrawIndexedArgs[] bufferWithArgsData;

    List<PerInstanceData> perInstanceDataList = new();
    /// <summary>
    /// Element count of perInstanceBuffer, compared with the list's Capacity rather than its Count,
    /// so the buffer is only rebuilt when the list itself grew.
    /// </summary>
    int perInstanceBufferCapacity;
    GraphicsBuffer perInstanceBuffer;
	readonly int perInstanceDataShaderId = Shader.PropertyToID("_PerInstanceData");
	readonly int objectTypeShaderId = Shader.PropertyToID("_ObjectType");
	readonly int cullShaderId = Shader.PropertyToID("_Cull");

    public WireframeBatch()
    {
        Shader shader = Shader.Find("Custom/InstancedWireframe");
        material = new Material(shader);
        setObjectType(2);

        bufferWithArgs = new GraphicsBuffer(
            GraphicsBuffer.Target.IndirectArguments, 1, GraphicsBuffer.IndirectDrawIndexedArgs.size);
        bufferWithArgsData = new GraphicsBuffer.IndirectDrawIndexedArgs[1];
    }

    public void start()
    {
        // Clear keeps the list's capacity, so the GPU buffer sized from it is reused from frame to
        // frame.
        perInstanceDataList.Clear();
    }

    public void setCullOff()
    {
	    material.SetFloat(cullShaderId, 0);
    }

    public void setObjectType(uint objectType)
    {
	    material.SetFloat(objectTypeShaderId, objectType);
    }

    public void add(
        PropHandle propHandle,
        Matrix4x4 objectMatrix,
        Color32 fillColor,
        Color32 lineColor)
    {
        add((uint)propHandle.real.v, propHandle.real._playerIndexAndGeneration, objectMatrix, fillColor, lineColor);
    }

    public void add(
    	uint idX, uint idY,
    	Matrix4x4 objectMatrix,
    	Color32 fillColor,
    	Color32 lineColor)
    {
	    // Packs RGB into the low 24 bits and drops alpha; e.g. fill (255, 128, 0) gives 0xFF8000,
	    // and the shift below makes z 0xFF800000 with the low byte zero.
	    uint encodedFillColor = (uint)fillColor.r << (2 * 8) | (uint)fillColor.g << (1 * 8) | (uint)fillColor.b << (0 * 8);
	    uint encodedLineColor = (uint)lineColor.r << (2 * 8) | (uint)lineColor.g << (1 * 8) | (uint)lineColor.b << (0 * 8);
	    Vec4u extra = new Vec4u
	    {
		    x = idX,
		    y = idY,
		    z = encodedFillColor << 1 * 8,
		    w = encodedLineColor << 1 * 8
	    };
	    perInstanceDataList.Add(new()
        {
            objectMatrix = objectMatrix,
        	extra = extra,
        });
    }

    public void end(RasterGraphContext context)
    {
        // With no instances nothing is drawn, and perInstanceBuffer is never touched before it has
        // been created.
        if (perInstanceDataList.Count == 0)
            return;

        // grow the per-instance buffer once the list's capacity outgrows it
        if (perInstanceBufferCapacity < perInstanceDataList.Capacity) {
        	perInstanceBuffer?.Dispose();
        	// Sized from list growth: 5 adds give a Capacity of 8, so the buffer holds 8 elements
        	// and is rebuilt only when a ninth add raises Capacity to 16.
        	perInstanceBuffer =  new GraphicsBuffer(
        		GraphicsBuffer.Target.Structured,
        		perInstanceDataList.Capacity,
        		System.Runtime.InteropServices.Marshal.SizeOf(typeof(PerInstanceData)));
        	perInstanceBufferCapacity = perInstanceDataList.Capacity;
        	// Binding happens only when a new buffer is created; the material keeps it between
        	// draws.
        	material.SetBuffer(perInstanceDataShaderId, perInstanceBuffer);
        }

        perInstanceBuffer.SetData(perInstanceDataList, 0, 0, perInstanceDataList.Count);
        bufferWithArgsData[0].instanceCount = (uint)perInstanceDataList.Count;
        bufferWithArgs.SetData(bufferWithArgsData);

        // Draws submesh 0 with shader pass 0, taking the instance count and index range from the
        // args buffer.
        context.cmd.DrawMeshInstancedIndirect(mesh, 0, material, 0, bufferWithArgs, 0);
    }

    public void setMesh(Mesh triangleMesh)
    {
        // A box built by setMeshFromPropBounds is destroyed before it is replaced; a
        // caller-supplied mesh is left alone.
        if (ownsMesh)
            UnityEngine.Object.Destroy(mesh);

        mesh = triangleMesh;
        ownsMesh = false;

        SubMeshDescriptor subMesh = triangleMesh.GetSubMesh(0);
        bufferWithArgsData[0].indexCountPerInstance = (uint)subMesh.indexCount;
        bufferWithArgsData[0].startIndex = (uint)subMesh.indexStart;
        bufferWithArgsData[0].baseVertexIndex = (uint)subMesh.baseVertex;
    }

    public void setMeshFromPropBounds(PropBounds b)
    {
        Vector3 p0 = new(b.xMax, b.yMin, b.zMin);
        Vector3 p1 = new(b.xMax, b.yMin, b.zMax);
        Vector3 p2 = new(b.xMax, b.yMax, b.zMin);
        Vector3 p3 = new(b.xMax, b.yMax, b.zMax);
        Vector3 p4 = new(b.xMin, b.yMin, b.zMin);
        Vector3 p5 = new(b.xMin, b.yMin, b.zMax);
        Vector3 p6 = new(b.xMin, b.yMax, b.zMin);
        Vector3 p7 = new(b.xMin, b.yMax, b.zMax);

        Mesh triangleMesh = new();

        triangleMesh.SetVertices(new List<Vector3>()
        {
            p0, p1, p2, p3, p4, p5, p6, p7,
        });

        // Indices into the vertex list above, named by which bound each axis uses (0 = min, 1 =
        // max); e.g. x1y0z0 is p0 = (xMax, yMin, zMin).
        const int
            x0y0z0 = 4,
            x1y0z0 = 0,
            x0y1z0 = 6,
            x1y1z0 = 2,
            x0y0z1 = 5,
            x1y0z1 = 1,
            x0y1z1 = 7,
            x1y1z1 = 3;

        // Twelve triangles, two for each face of the box.
        triangleMesh.SetIndices(new List<int>()
        {
            x1y1z0, x1y1z1, x1y0z0,
            x1y0z0, x1y1z1, x1y0z1,

            x1y0z0, x1y0z1, x0y0z1,
            x0y0z1, x0y0z0, x1y0z0,

            x1y0z0, x0y0z0, x0y1z0,
            x0y1z0, x1y1z0, x1y0z0,

            x0y1z0, x0y0z0, x0y0z1,
            x0y0z1, x0y1z1, x0y1z0,

            x0y0z1, x1y0z1, x1y1z1,
            x1y1z1, x0y1z1, x0y0z1,

            x1y1z0, x0y1z0, x1y1z1,
            x1y1z1, x0y1z0, x0y1z1,
        }, MeshTopology.Triangles, 0);

        setMesh(triangleMesh);
        // Set after setMesh, which resets it to false, so this box is destroyed by the next
        // setMesh or by Dispose.
        ownsMesh = true;
    }

    public void Dispose()
    {
        if (ownsMesh)
            UnityEngine.Object.Destroy(mesh);

        UnityEngine.Object.Destroy(material);
        bufferWithArgs.Dispose();
        perInstanceBuffer?.Dispose();
    }

    /// <summary>
    /// Its stride comes from Marshal.SizeOf, and the shader reads each element through
    /// _PerInstanceData.
    /// </summary>
    struct PerInstanceData
    {
        public Matrix4x4 objectMatrix;
        public Vec4u extra;
    }
}
