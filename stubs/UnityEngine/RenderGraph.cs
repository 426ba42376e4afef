// Stands in for Unity's render graph: passes keep their render functions and run in the order they
// were added when the camera renders; textures and buffers are plain stand-in objects.
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine.Rendering.RenderGraphModule
{
	[Flags] public enum AccessFlags { Read = 1, Write = 2, ReadWrite = 3 }
	public delegate void BaseRenderFunc<PassData, ContextType>(PassData data, ContextType context) where PassData : class, new();

	public struct TextureDesc
	{
		public int width, height;
		public GraphicsFormat format;
		public bool clearBuffer;
		public Color clearColor;
		public string name;
		public TextureDesc(int width, int height, bool dynamicResolution = false, bool xrReady = false) { this = default; this.width = width; this.height = height; }
	}

	public struct TextureHandle
	{
		readonly RTHandle h;
		internal TextureHandle(RTHandle h) => this.h = h;
		public TextureDesc GetDescriptor(RenderGraph renderGraph) => new TextureDesc(h.rt.width, h.rt.height) { name = h.name };
		public static implicit operator RTHandle(TextureHandle t) => t.h;
		public static implicit operator Texture(TextureHandle t) => t.h?.rt;
	}

	public struct BufferDesc
	{
		public int count, stride;
		public GraphicsBuffer.Target target;
		public string name;
		public BufferDesc(int count, int stride) { this = default; this.count = count; this.stride = stride; target = GraphicsBuffer.Target.Structured; }
	}

	public struct BufferHandle
	{
		internal GraphicsBuffer b;
		public static implicit operator GraphicsBuffer(BufferHandle h) => h.b;
	}

	public class RasterGraphContext { public RasterCommandBuffer cmd; }
	public class ComputeGraphContext { public ComputeCommandBuffer cmd; }

	public interface IBaseRenderGraphBuilder : IDisposable
	{
		void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read);
		void UseBuffer(in BufferHandle input, AccessFlags flags);
		void AllowPassCulling(bool value);
		void AllowGlobalStateModification(bool value);
	}
	public interface IRasterRenderGraphBuilder : IBaseRenderGraphBuilder
	{
		void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags);
		void SetRenderAttachmentDepth(TextureHandle tex, AccessFlags flags);
		void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new();
	}
	public interface IComputeRenderGraphBuilder : IBaseRenderGraphBuilder
	{
		void SetRenderFunc<PassData>(BaseRenderFunc<PassData, ComputeGraphContext> renderFunc) where PassData : class, new();
	}

	public class RenderGraph
	{
		class Pass : IRasterRenderGraphBuilder, IComputeRenderGraphBuilder
		{
			public string name;
			public object data;
			public Action run;
			/// <summary>
			/// Unity records each declared texture and buffer use and culls passes whose outputs
			/// nothing reads unless culling is turned off; in this stub these calls, like Dispose,
			/// are ignored, so every pass with a render function runs.
			/// </summary>
			public void UseTexture(in TextureHandle input, AccessFlags flags) { }
			public void UseBuffer(in BufferHandle input, AccessFlags flags) { }
			public void AllowPassCulling(bool value) { }
			public void AllowGlobalStateModification(bool value) { }
			public void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags) { }
			public void SetRenderAttachmentDepth(TextureHandle tex, AccessFlags flags) { }
			public void Dispose() { }
			void IRasterRenderGraphBuilder.SetRenderFunc<T>(BaseRenderFunc<T, RasterGraphContext> f) =>
				run = () => f((T)data, new RasterGraphContext { cmd = new RasterCommandBuffer { pass = name } });
			void IComputeRenderGraphBuilder.SetRenderFunc<T>(BaseRenderFunc<T, ComputeGraphContext> f) =>
				run = () => f((T)data, new ComputeGraphContext { cmd = new ComputeCommandBuffer { pass = name } });
		}

		readonly List<Pass> passes = new List<Pass>();

		Pass Add<T>(string name, out T data) where T : class, new()
		{
			data = new T();
			Pass p = new Pass { name = name, data = data };
			passes.Add(p);
			return p;
		}
		public IRasterRenderGraphBuilder AddRasterRenderPass<T>(string name, out T passData) where T : class, new() => Add(name, out passData);
		public IComputeRenderGraphBuilder AddComputePass<T>(string name, out T passData) where T : class, new() => Add(name, out passData);
		public TextureHandle ImportTexture(RTHandle rt) => new TextureHandle(rt);
		/// <summary>
		/// Unity allocates a created texture only while the graph executes and applies its format
		/// and clear settings; this stub allocates at once and keeps only width, height and name.
		/// </summary>
		public TextureHandle CreateTexture(in TextureDesc desc) => new TextureHandle(RTHandle.Alloc(desc.width, desc.height, desc.name));
		public BufferHandle CreateBuffer(in BufferDesc desc) => new BufferHandle { b = new GraphicsBuffer(desc.target, desc.count, desc.stride) };

		internal void Execute()
		{
			foreach (Pass p in passes) p.run?.Invoke();
			passes.Clear();
		}
	}
}
