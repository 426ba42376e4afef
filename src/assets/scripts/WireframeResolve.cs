/*
 * Draws wireframe lines over a finished image by adding three render graph passes on each call to
 * record. First, the caller's drawIds callback renders into two unsigned-integer id targets with a
 * private depth buffer. Next, the edges pass reads both id targets with material pass 0 and writes
 * an edge depth texture. Last, the resolve pass reads all three with material pass 1 and draws
 * into the caller's color and depth targets. The graph orders the passes from their declared reads
 * and writes, and it manages the intermediate textures. The class owns its material, and Dispose
 * destroys it.
 */
using System;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;

public class WireframeResolve : IDisposable {
    private static readonly int idAShaderId = Shader.PropertyToID("_WireframeIdA");
    private static readonly int idBShaderId = Shader.PropertyToID("_WireframeIdB");
    private static readonly int edgeDepthShaderId = Shader.PropertyToID("_WireframeEdgeDepth");
    private static readonly int lineRadiusShaderId = Shader.PropertyToID("_WireframeLineRadius");
    private static readonly int lineDepthBiasShaderId = Shader.PropertyToID("_WireframeLineDepthBias");
    private static readonly int sizeShaderId = Shader.PropertyToID("_WireframeSize");
    private static readonly int zTestShaderId = Shader.PropertyToID("_ZTest");

    /// <summary>
    /// Passed unchanged to the resolve shader as _WireframeLineDepthBias.
    /// </summary>
    private const float LineDepthBias = 0.01f;

    private readonly Material material;
    /// <summary>
    /// Fixed per instance: it picks the material's depth test and decides whether the resolve
    /// clears depth.
    /// </summary>
    private readonly bool onTop;
    /// <summary>
    /// Both property blocks are kept and refilled on every execute call, so the edge and resolve
    /// draws reuse the same blocks each frame.
    /// </summary>
    private readonly MaterialPropertyBlock edgeProperties = new MaterialPropertyBlock();
    private readonly MaterialPropertyBlock resolveProperties = new MaterialPropertyBlock();

    public WireframeResolve(bool onTop) {
        this.onTop = onTop;
        material = new Material(Shader.Find("Custom/WireframeEdges"));
        // With onTop, Always draws lines regardless of depth; otherwise they appear only where
        // they pass a LessEqual test against the depth target.
        material.SetFloat(zTestShaderId, onTop ? (float)CompareFunction.Always : (float)CompareFunction.LessEqual);
    }

    public void record(RenderGraph renderGraph, string name, TextureHandle renderBuffer, TextureHandle depthTarget, int width, int height, float lineWidthInPx, Action<RasterGraphContext> drawIds) {
        // Both id targets share this description and are cleared to zero before the id pass; only
        // the name differs.
        TextureDesc idDesc = new TextureDesc(width, height, false, false) {
            format = GraphicsFormat.R32G32B32A32_UInt,
            clearBuffer = true,
            clearColor = Color.clear
        };
        idDesc.name = name + "IdA";
        TextureHandle idA = renderGraph.CreateTexture(in idDesc);
        idDesc.name = name + "IdB";
        TextureHandle idB = renderGraph.CreateTexture(in idDesc);

        // Depth for the id pass alone, so its depth test never touches the caller's depthTarget.
        idDesc = new TextureDesc(width, height, false, false) {
            format = GraphicsFormat.D32_SFloat,
            clearBuffer = true
        };
        idDesc.name = name + "IdDepth";
        TextureHandle idDepth = renderGraph.CreateTexture(in idDesc);

        // Single-channel float target that the edges pass writes and the resolve pass reads.
        idDesc = new TextureDesc(width, height, false, false) {
            format = GraphicsFormat.R32_SFloat,
            clearBuffer = true,
            clearColor = Color.clear
        };
        idDesc.name = name + "EdgeDepth";
        TextureHandle edgeDepthTexture = renderGraph.CreateTexture(in idDesc);

        Vector2 size = new Vector2(width, height);

        // Binds idA and idB as color attachments 0 and 1, so whatever drawIds renders lands in
        // both.
        using (var builder = renderGraph.AddRasterRenderPass<IdsPassData>(name + " ids", out var data)) {
            data.drawIds = drawIds;

            builder.SetRenderAttachment(idA, 0, AccessFlags.Write);
            builder.SetRenderAttachment(idB, 1, AccessFlags.Write);
            builder.SetRenderAttachmentDepth(idDepth, AccessFlags.ReadWrite);

            // The lambda reads the callback from the pass data rather than capturing it, because
            // the graph calls it later during execution.
            builder.SetRenderFunc((IdsPassData data, RasterGraphContext context) => {
                data.drawIds(context);
            });
        }

        using (var builder = renderGraph.AddRasterRenderPass<EdgePassData>(name + " edges", out var data)) {
            data.owner = this;
            data.idA = idA;
            data.idB = idB;
            data.size = size;

            // Declaring these reads makes the graph run this pass after the id pass.
            builder.UseTexture(in idA);
            builder.UseTexture(in idB);
            builder.SetRenderAttachment(edgeDepthTexture, 0, AccessFlags.Write);

            builder.SetRenderFunc((EdgePassData data, RasterGraphContext context) => {
                data.owner.executeEdges(data, context);
            });
        }

        using (var builder = renderGraph.AddRasterRenderPass<ResolvePassData>(name + " resolve", out var data)) {
            data.owner = this;
            data.idA = idA;
            data.idB = idB;
            data.edgeDepth = edgeDepthTexture;
            data.size = size;
            // The shader takes a radius, half the requested width: 3 px becomes 1.5.
            data.lineRadius = lineWidthInPx * 0.5f;
            data.clearDepth = onTop;

            builder.UseTexture(in idA);
            builder.UseTexture(in idB);
            builder.UseTexture(in edgeDepthTexture);

            // ReadWrite keeps the existing image, so the lines are drawn over it instead of
            // replacing it.
            builder.SetRenderAttachment(renderBuffer, 0, AccessFlags.ReadWrite);
            builder.SetRenderAttachmentDepth(depthTarget, AccessFlags.ReadWrite);

            builder.SetRenderFunc((ResolvePassData data, RasterGraphContext context) => {
                data.owner.executeResolve(data, context);
            });
        }
    }

    private void executeEdges(EdgePassData data, RasterGraphContext context) {
        edgeProperties.SetTexture(idAShaderId, data.idA);
        edgeProperties.SetTexture(idBShaderId, data.idB);
        edgeProperties.SetVector(sizeShaderId, data.size);

        // One procedural triangle of three vertices with no mesh; where it covers the screen is
        // decided by the shader.
        context.cmd.DrawProcedural(Matrix4x4.identity, material, 0, MeshTopology.Triangles, 3, properties: edgeProperties);
    }

    private void executeResolve(ResolvePassData data, RasterGraphContext context) {
        // Only for onTop: resets the depth target to 1 before the lines are drawn, discarding the
        // scene depth it held.
        if (data.clearDepth) {
            context.cmd.ClearRenderTarget(RTClearFlags.Depth, Color.clear, 1f, 0);
        }

        resolveProperties.SetTexture(idAShaderId, data.idA);
        resolveProperties.SetTexture(idBShaderId, data.idB);
        resolveProperties.SetTexture(edgeDepthShaderId, data.edgeDepth);
        resolveProperties.SetVector(sizeShaderId, data.size);
        resolveProperties.SetFloat(lineRadiusShaderId, data.lineRadius);
        resolveProperties.SetFloat(lineDepthBiasShaderId, LineDepthBias);

        context.cmd.DrawProcedural(Matrix4x4.identity, material, 1, MeshTopology.Triangles, 3, properties: resolveProperties);
    }

    public void Dispose() {
        // Object.Destroy is deferred to the end of the frame, and this instance must not record
        // passes afterwards.
        UnityEngine.Object.Destroy(material);
    }

    /// <summary>
    /// Pass data carries values from record into the render functions, which run later when the
    /// graph executes.
    /// </summary>
    private class IdsPassData {
        public Action<RasterGraphContext> drawIds;
    }

    private class EdgePassData {
        public WireframeResolve owner;
        public TextureHandle idA;
        public TextureHandle idB;
        public Vector2 size;
    }

    private class ResolvePassData {
        public WireframeResolve owner;
        public TextureHandle idA;
        public TextureHandle idB;
        public TextureHandle edgeDepth;
        public Vector2 size;
        public float lineRadius;
        public bool clearDepth;
    }
}
