// Stands in for Unity's scriptable render pipeline (Core RP and URP): command buffers record into
// GPU.commands, AsyncGPUReadback reads RenderTexture.pixels at the end of the frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering
{
	[Flags] public enum RTClearFlags { Depth = 2, All = 7 }
	public enum CompareFunction { LessEqual = 4, Always = 8 }

	public struct SubMeshDescriptor
	{
		public int indexStart, indexCount, baseVertex;
		public MeshTopology topology;
		public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology) { this = default; this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology; }
	}

	public class RTHandle
	{
		public RenderTexture rt;
		public string name;
		public RTHandle(RenderTexture rt) { this.rt = rt; name = rt.name; }
		internal static RTHandle Alloc(int w, int h, string name) => new RTHandle(new RenderTexture(w, h) { name = name });
		public void Release() => rt?.Release();
		public static implicit operator Texture(RTHandle h) => h?.rt;
	}

	public struct ScriptableRenderContext { }

	public static class RenderPipelineManager
	{
		public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
		internal static void Raise(Camera c) => beginCameraRendering?.Invoke(default, c);
		internal static void Clear() => beginCameraRendering = null;
	}

	public class ContextContainer
	{
		readonly Dictionary<Type, object> items = new Dictionary<Type, object>();
		public T Get<T>() where T : class, new() => (T)(items.TryGetValue(typeof(T), out object o) ? o : items[typeof(T)] = new T());
	}

	public class BaseCommandBuffer
	{
		internal string pass;
		internal void Rec(Material material = null, int count = 0, Mesh mesh = null, GraphicsBuffer args = null, [CallerMemberName] string kind = "") =>
			GPU.commands.Add(new GPUCommand { kind = kind, pass = pass, material = material, mesh = mesh, args = args, count = count });
		public void SetGlobalInt(int id, int v) { Shader.globals[id] = v; Rec(); }
		public void SetGlobalVector(int id, Vector4 v) { Shader.globals[id] = v; Rec(); }
		public void SetGlobalBuffer(int id, GraphicsBuffer v) { Shader.globals[id] = v; Rec(); }
	}

	public class RasterCommandBuffer : BaseCommandBuffer
	{
		public void ClearRenderTarget(RTClearFlags flags, Color color, float depth, uint stencil) => Rec();
		public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) => Rec();
		// count: the instance count read from the indirect arguments.
		public void DrawMeshInstancedIndirect(Mesh mesh, int submesh, Material material, int shaderPass, GraphicsBuffer args, int argsOffset, MaterialPropertyBlock properties = null) =>
			Rec(material, (int)BitConverter.ToUInt32(args.data, argsOffset + 4), mesh, args);
		public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount, int instanceCount = 1, MaterialPropertyBlock properties = null) =>
			Rec(material, instanceCount);
	}

	public class ComputeCommandBuffer : BaseCommandBuffer
	{
		public void SetComputeIntParam(ComputeShader cs, int id, int v) => Rec();
		public void SetComputeIntParams(ComputeShader cs, int id, params int[] v) => Rec();
		public void SetComputeFloatParam(ComputeShader cs, int id, float v) => Rec();
		public void SetComputeVectorParam(ComputeShader cs, int id, Vector4 v) => Rec();
		public void SetComputeMatrixParam(ComputeShader cs, int id, Matrix4x4 v) => Rec();
		public void SetComputeBufferParam(ComputeShader cs, int kernel, int id, GraphicsBuffer v) => Rec();
		public void SetComputeTextureParam(ComputeShader cs, int kernel, int id, Texture v) => Rec();
		public void DispatchCompute(ComputeShader cs, int kernel, int x, int y, int z) => Rec(count: x * y * z);
	}

	public static class Blitter
	{
		/// <summary>
		/// Unity draws the source through the material here; this stub only records a command with
		/// the material and a count of one, and ignores source and scaleBias.
		/// </summary>
		public static void BlitTexture(RasterCommandBuffer cmd, RTHandle source, Vector4 scaleBias, Material material, int pass) => cmd.Rec(material, 1, kind: "Blit");
	}

	public struct AsyncGPUReadbackRequest
	{
		internal class State
		{
			public RenderTexture tex;
			public int x, y, w, h;
			public Action<AsyncGPUReadbackRequest> callback;
			public byte[] bytes;
			public bool done, error;
		}
		internal State s;
		public bool done => s == null || s.done;
		public bool hasError => s == null || s.error;
		public int width => s?.w ?? 0;
		public int height => s?.h ?? 0;
		public NativeArray<T> GetData<T>(int layer = 0) where T : struct =>
			new NativeArray<T>(s?.bytes == null ? new T[0] : MemoryMarshal.Cast<byte, T>(s.bytes).ToArray());

		// Raises GPU.beforeReadback, copies the region's rows out of the texture's pixels, then calls back.
		public void WaitForCompletion()
		{
			if (done) return;
			s.done = true;
			GPU.pending.Remove(this);
			GPU.BeforeReadback(s.tex);
			RenderTexture t = s.tex;
			s.error = t == null || s.x < 0 || s.y < 0 || s.w < 0 || s.h < 0 || s.x + s.w > t.width || s.y + s.h > t.height;
			if (!s.error)
			{
				// Every pixel is copied as 16 bytes whatever the texture's format, matching
				// RenderTexture.pixels here, whereas Unity sizes the data by the texture's format.
				s.bytes = new byte[s.w * s.h * 16];
				for (int row = 0; row < s.h; row++)
					Array.Copy(t.pixels, ((s.y + row) * t.width + s.x) * 16, s.bytes, row * s.w * 16, s.w * 16);
			}
			s.callback?.Invoke(this);
		}
	}

	public static class AsyncGPUReadback
	{
		/// <summary>
		/// Unity finishes a readback some frames later; here it completes at the end of the next
		/// GPU.Render or on WaitForCompletion, and mipIndex, z and depth are ignored.
		/// </summary>
		public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, int x, int width, int y, int height, int z, int depth, Action<AsyncGPUReadbackRequest> callback)
		{
			var r = new AsyncGPUReadbackRequest { s = new AsyncGPUReadbackRequest.State { tex = src as RenderTexture, x = x, y = y, w = width, h = height, callback = callback } };
			GPU.pending.Add(r);
			return r;
		}
	}
}

namespace UnityEngine.Rendering.Universal
{
	public enum RenderPassEvent { AfterRendering = 1000 }

	public abstract class ScriptableRenderPass
	{
		public RenderPassEvent renderPassEvent { get; set; }
		public virtual void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData) { }
	}

	public class ScriptableRenderer
	{
		readonly List<ScriptableRenderPass> queue = new List<ScriptableRenderPass>();
		public void EnqueuePass(ScriptableRenderPass pass) => queue.Add(pass);
		internal ScriptableRenderPass[] Take()
		{
			ScriptableRenderPass[] passes = queue.OrderBy(p => p.renderPassEvent).ToArray();
			queue.Clear();
			return passes;
		}
	}

	public class UniversalAdditionalCameraData { public ScriptableRenderer scriptableRenderer { get; } = new ScriptableRenderer(); }

	public static class CameraExtensions
	{
		public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera c) => c.urp ??= new UniversalAdditionalCameraData();
	}

	public class UniversalResourceData { public TextureHandle activeColorTexture, activeDepthTexture, cameraDepthTexture; }

	public class UniversalCameraData
	{
		public Camera camera;
		public RenderTexture targetTexture => camera.targetTexture;
		public Matrix4x4 GetViewMatrix(int viewIndex = 0) => camera.worldToCameraMatrix;
		public Matrix4x4 GetProjectionMatrix(int viewIndex = 0) => camera.projectionMatrix;
	}

	public static class RenderingUtils
	{
		public static bool ReAllocateHandleIfNeeded(ref RTHandle handle, ref RenderTextureDescriptor descriptor, string name = "")
		{
			// Unity also reallocates when the format, depth or other descriptor fields change;
			// this stub compares only width and height.
			if (handle?.rt != null && handle.rt.width == descriptor.width && handle.rt.height == descriptor.height) return false;
			handle?.Release();
			handle = new RTHandle(new RenderTexture(descriptor) { name = name });
			return true;
		}
	}
}

namespace Unity.Collections
{
	public struct NativeArray<T> : IDisposable where T : struct
	{
		readonly T[] a;
		internal NativeArray(T[] a) => this.a = a;
		public T this[int i] { get => a[i]; }
		public void Dispose() { }
	}
}
