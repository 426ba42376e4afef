// Stands in for Unity's GPU-side objects. No shader runs: materials, buffers and textures keep what is
// set on them, command buffers record into GPU.commands (stand-in only), cameras drive the render graph.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace UnityEngine
{
	public enum MeshTopology { Triangles = 0 }
	public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
	public enum RenderTextureFormat { ARGB32 = 0, ARGBFloat = 11 }

	public class GPUCommand
	{
		public string kind, pass;
		public Material material;
		public Mesh mesh;
		public GraphicsBuffer args;
		public int count;
		public override string ToString() => $"[{pass}] {kind}" + (material is null ? "" : " " + material.shader?.name) + (count != 0 ? " x" + count : "");
	}

	public static class GPU
	{
		public static readonly List<GPUCommand> commands = new List<GPUCommand>();
		public static event Action<RenderTexture> beforeReadback;
		internal static readonly List<AsyncGPUReadbackRequest> pending = new List<AsyncGPUReadbackRequest>();
		internal static void Clear() { commands.Clear(); beforeReadback = null; pending.Clear(); }
		internal static void BeforeReadback(RenderTexture t) => beforeReadback?.Invoke(t);

		internal static void Render()
		{
			commands.Clear();
			foreach (Camera cam in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.isActiveAndEnabled))
			{
				RenderPipelineManager.Raise(cam);
				RenderGraph graph = new RenderGraph();
				ContextContainer frame = new ContextContainer();
				UniversalCameraData camData = frame.Get<UniversalCameraData>();
				camData.camera = cam;
				UniversalResourceData res = frame.Get<UniversalResourceData>();
				res.activeColorTexture = new TextureHandle(cam.targetTexture != null ? new RTHandle(cam.targetTexture) : RTHandle.Alloc(cam.pixelWidth, cam.pixelHeight, "_CameraColor"));
				res.activeDepthTexture = res.cameraDepthTexture = new TextureHandle(RTHandle.Alloc(cam.pixelWidth, cam.pixelHeight, "_CameraDepth"));
				foreach (ScriptableRenderPass p in cam.GetUniversalAdditionalCameraData().scriptableRenderer.Take())
					p.RecordRenderGraph(graph, frame);
				graph.Execute();
			}
			foreach (AsyncGPUReadbackRequest r in pending.ToArray()) r.WaitForCompletion();
		}
	}

	public class Shader : Object
	{
		static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
		static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
		internal static readonly Dictionary<int, object> globals = new Dictionary<int, object>();
		public static Shader Find(string name) => found.TryGetValue(name, out Shader s) ? s : found[name] = new Shader { name = name };
		/// <summary>
		/// Ids here count up from 1 in the order names are first seen, so a name's id depends on
		/// call order; Unity's values are arbitrary.
		/// </summary>
		public static int PropertyToID(string name) => ids.TryGetValue(name, out int id) ? id : ids[name] = ids.Count + 1;
		public static void SetGlobalFloat(int id, float v) => globals[id] = v;
		public static void SetGlobalFloat(string name, float v) => globals[PropertyToID(name)] = v;
	}

	public class ComputeShader : Object
	{
		readonly Dictionary<string, int> kernels = new Dictionary<string, int>();
		/// <summary>
		/// Any name gets a new kernel index, counting from 0 in call order; Unity throws for a
		/// kernel the shader lacks.
		/// </summary>
		public int FindKernel(string name) => kernels.TryGetValue(name, out int k) ? k : kernels[name] = kernels.Count;
	}

	public class Material : Object
	{
		public Shader shader;
		readonly Dictionary<int, object> props = new Dictionary<int, object>();
		public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
		T Get<T>(int id) => props.TryGetValue(id, out object v) && v is T t ? t : default;
		public void SetFloat(int id, float v) => props[id] = v;
		public float GetFloat(string n) => Get<float>(Shader.PropertyToID(n));
		public void SetBuffer(int id, GraphicsBuffer v) => props[id] = v;
		public GraphicsBuffer GetBuffer(string n) => Get<GraphicsBuffer>(Shader.PropertyToID(n));
	}

	public class MaterialPropertyBlock
	{
		internal readonly Dictionary<int, object> props = new Dictionary<int, object>();
		public void SetFloat(int id, float v) => props[id] = v;
		public void SetVector(int id, Vector4 v) => props[id] = v;
		public void SetTexture(int id, Texture v) => props[id] = v;
	}

	public class GraphicsBuffer : IDisposable
	{
		[Flags] public enum Target { Structured = 16, IndirectArguments = 256 }
		public struct IndirectDrawIndexedArgs
		{
			public const int size = 20;
			public uint indexCountPerInstance, instanceCount, startIndex, baseVertexIndex, startInstance;
		}
		public readonly Target target;
		public readonly int count, stride;
		byte[] bytes;
		internal byte[] data => bytes ??= new byte[count * stride];
		public GraphicsBuffer(Target target, int count, int stride) { this.target = target; this.count = count; this.stride = stride; }
		void Put<T>(ReadOnlySpan<T> src, int dst) where T : struct => MemoryMarshal.AsBytes(src).CopyTo(data.AsSpan(dst * stride));
		public void SetData<T>(T[] src) where T : struct => Put<T>(src, 0);
		public void SetData<T>(T[] src, int srcStart, int dstStart, int n) where T : struct => Put<T>(src.AsSpan(srcStart, n), dstStart);
		public void SetData<T>(List<T> src, int srcStart, int dstStart, int n) where T : struct => Put<T>(CollectionsMarshal.AsSpan(src).Slice(srcStart, n), dstStart);
		public void GetData<T>(T[] dst) where T : struct
		{
			Span<byte> d = MemoryMarshal.AsBytes(dst.AsSpan());
			data.AsSpan(0, Math.Min(d.Length, data.Length)).CopyTo(d);
		}
		public void Dispose() => bytes = null;
	}

	public class Mesh : Object
	{
		Vector3[] _vertices = new Vector3[0];
		int[] indices = new int[0];
		MeshTopology topology;
		public Bounds bounds;
		public Vector3[] vertices { set { _vertices = value; RecalculateBounds(); } }
		public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
		public void SetIndices(List<int> i, MeshTopology t, int submesh) { indices = i.ToArray(); topology = t; }
		/// <summary>
		/// The submesh argument here and in SetIndices is ignored, so the whole index list is one
		/// submesh starting at 0, unlike Unity, which keeps one descriptor per submesh.
		/// </summary>
		public SubMeshDescriptor GetSubMesh(int i) => new SubMeshDescriptor(0, indices.Length, topology);
		public void RecalculateBounds()
		{
			bounds = _vertices.Length == 0 ? default : new Bounds(_vertices[0], Vector3.zero);
			foreach (Vector3 v in _vertices) bounds.Encapsulate(v);
		}
	}

	public class Texture : Object
	{
		public virtual int width { get; set; }
		public virtual int height { get; set; }
	}
	public class Texture2D : Texture { public Texture2D(int width, int height) { this.width = width; this.height = height; } }

	public struct RenderTextureDescriptor
	{
		public int width, height, depthBufferBits, msaaSamples;
		public RenderTextureFormat colorFormat;
		public bool sRGB, useMipMap, autoGenerateMips, enableRandomWrite;
		public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits = 0)
		{
			this = default;
			this.width = width; this.height = height; this.colorFormat = colorFormat; this.depthBufferBits = depthBufferBits; msaaSamples = 1;
		}
	}

	// pixels: 16 bytes a pixel, row-major, allocated on first use.
	public class RenderTexture : Texture
	{
		byte[] _pixels;
		public RenderTexture(RenderTextureDescriptor d) { width = d.width; height = d.height; }
		public RenderTexture(int width, int height, int depth = 0) : this(new RenderTextureDescriptor(width, height, RenderTextureFormat.ARGB32, depth)) { }
		public byte[] pixels => _pixels ??= new byte[width * height * 16];
		public void Release() => _pixels = null;
	}

	public class Sprite : Object { public Texture2D texture; }

	public class Camera : Behaviour
	{
		public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f;
		public int cullingMask = -1;
		public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
		public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
		public RenderTexture targetTexture;
		/// <summary>
		/// Without a target texture the pixel size is a fixed 1920 by 1080 unless SetPixelSize,
		/// which Unity lacks, changes it; Unity takes it from the screen and the viewport rect.
		/// </summary>
		int w = 1920, h = 1080;
		internal UniversalAdditionalCameraData urp;
		public void SetPixelSize(int width, int height) { w = width; h = height; }
		public int pixelWidth => targetTexture != null ? targetTexture.width : w;
		public int pixelHeight => targetTexture != null ? targetTexture.height : h;
		public float aspect => (float)pixelWidth / pixelHeight;
		public Matrix4x4 projectionMatrix => Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
		public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1, 1, -1)) * transform.worldToLocalMatrix;
	}

	public static class GL
	{
		// The stand-in GPU follows OpenGL's conventions, so the matrix is already the GPU's.
		public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
	}

	/// <summary>
	/// Fixed false here, so depth is never reversed; Unity reports true on Direct3D 11 and 12,
	/// Metal and Vulkan.
	/// </summary>
	public static class SystemInfo { public static bool usesReversedZBuffer => false; }
}

namespace UnityEngine.Experimental.Rendering
{
	public enum GraphicsFormat { R32_SFloat = 49, R32G32B32A32_UInt = 74, D32_SFloat = 94 }
}
