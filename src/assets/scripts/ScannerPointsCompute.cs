/*
 * Draws scanner point clouds in the URP render graph in two passes. A compute pass clears a
 * per-pixel uint depth buffer and scatters the batch's points into it. A raster pass then draws a
 * single triangle with the resolve material onto the active color target, with the scene depth
 * attached. record runs once per call: it uploads dirty point data, builds the matrices, and
 * creates a transient buffer that both passes share. Both passes receive the same clear value and
 * size.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

public class ScannerPointsCompute : System.IDisposable
{
    private readonly ComputeShader computeShader;
    private readonly Material resolveMaterial;

    /// <summary>
    /// Kernel indices are looked up once in the constructor and copied into each frame's pass data.
    /// </summary>
    private readonly int clearKernel;
    private readonly int scatterKernel;

    private static readonly int pointsId = Shader.PropertyToID("_Points");
    private static readonly int depthBufId = Shader.PropertyToID("_DepthBuf");
    private static readonly int sceneDepthId = Shader.PropertyToID("_SceneDepth");
    private static readonly int viewProjId = Shader.PropertyToID("_ViewProj");
    private static readonly int sizeId = Shader.PropertyToID("_Size");
    private static readonly int pointSizeId = Shader.PropertyToID("_PointSize");
    private static readonly int cameraPosId = Shader.PropertyToID("_CameraPos");
    private static readonly int maxDistanceId = Shader.PropertyToID("_MaxDistance");
    private static readonly int revealDepthId = Shader.PropertyToID("_RevealDepth");
    private static readonly int offsetId = Shader.PropertyToID("_Offset");
    private static readonly int countId = Shader.PropertyToID("_Count");
    private static readonly int reversedZId = Shader.PropertyToID("_ReversedZ");
    private static readonly int clearValueId = Shader.PropertyToID("_ClearValue");

    private static readonly int resolveDepthBufId = Shader.PropertyToID("_ScannerDepthBuf");
    private static readonly int resolveSizeId = Shader.PropertyToID("_ScannerResolveSize");
    private static readonly int resolveClearValueId = Shader.PropertyToID("_ScannerClearValue");

    private class ScatterPassData
    {
        public ComputeShader computeShader;
        public int clearKernel;
        public int scatterKernel;
        public GraphicsBuffer points;
        public BufferHandle depthBuf;
        public TextureHandle sceneDepth;
        public Matrix4x4 viewProj;
        public Vector2Int size;
        public float pointSize;
        public Vector3 cameraPos;
        public float revealDepth;
        public ScannerDrawRanges ranges;
        public bool reversedZ;
        public uint clearValue;
    }

    private class ResolvePassData
    {
        public Material material;
        public BufferHandle depthBuf;
        public Vector2Int size;
        public uint clearValue;
    }

    /// <summary>
    /// The shader and material are loaded once per instance, so record can be called repeatedly
    /// without reloading assets.
    /// </summary>
    public ScannerPointsCompute()
    {
        computeShader = Resources.Load<ComputeShader>("ScannerPointsCompute");
        clearKernel = computeShader.FindKernel("Clear");
        scatterKernel = computeShader.FindKernel("Scatter");

        resolveMaterial = new Material(Shader.Find("Custom/ScannerPointsResolve"));
    }

    public void record(
        RenderGraph renderGraph,
        UniversalResourceData resourceData,
        UniversalCameraData cameraData,
        TextureHandle sceneDepth,
        Vector2Int size,
        ScannerPointsBatch batch,
        ScannerDrawRanges ranges,
        float pointSizeInPx,
        float revealDepth
    )
    {
        // The upload happens while the graph is being recorded, before either pass runs, so the
        // points buffer is current when the scatter executes.
        batch.uploadDirty(ranges);

        var renderIntoTexture = cameraData.targetTexture != null;
        // GetGPUProjectionMatrix adjusts the projection for the platform's clip-space and depth
        // conventions, and the renderIntoTexture flag selects the flip for texture targets.
        // Multiplying by the view matrix gives a single world-to-clip matrix for the kernel.
        var viewProj = GL.GetGPUProjectionMatrix(cameraData.GetProjectionMatrix(), renderIntoTexture) * cameraData.GetViewMatrix();
        var reversedZ = SystemInfo.usesReversedZBuffer;
        // The clear value is the farthest depth under the current depth
        // convention.
        var clearValue = reversedZ ? 0u : 0xFFFFFFFFu;

        // The buffer holds one uint per pixel. For example, 1920x1080 gives 2,073,600 elements,
        // about 8.3 MB. It is created anew on every record call, and the render graph owns its
        // lifetime.
        var depthBuf = renderGraph.CreateBuffer(new BufferDesc(size.x * size.y, sizeof(uint))
        {
            target = GraphicsBuffer.Target.Structured,
            name = "ScannerPointsDepth",
        });

        using(var builder = renderGraph.AddComputePass<ScatterPassData>("ScannerPoints scatter", out var data))
        {
            data.computeShader = computeShader;
            data.clearKernel = clearKernel;
            data.scatterKernel = scatterKernel;
            data.points = batch.pointsBuffer;
            data.depthBuf = depthBuf;
            data.sceneDepth = sceneDepth;
            data.viewProj = viewProj;
            data.size = size;
            data.pointSize = pointSizeInPx;
            data.cameraPos = cameraData.camera.transform.position;
            data.revealDepth = revealDepth;
            data.ranges = ranges;
            data.reversedZ = reversedZ;
            data.clearValue = clearValue;

            // Declaring the buffer ReadWrite here and Read in the resolve lets the graph order the
            // resolve after the scatter.
            builder.UseBuffer(depthBuf, AccessFlags.ReadWrite);
            builder.UseTexture(sceneDepth, AccessFlags.Read);
            // Culling is disabled so the graph keeps this pass even if it cannot see a use for the
            // buffer it writes.
            builder.AllowPassCulling(false);

            builder.SetRenderFunc((ScatterPassData passData, ComputeGraphContext context) => executeScatter(passData, context));
        }

        using(var builder = renderGraph.AddRasterRenderPass<ResolvePassData>("ScannerPoints resolve", out var data))
        {
            data.material = resolveMaterial;
            data.depthBuf = depthBuf;
            data.size = size;
            data.clearValue = clearValue;

            // Color is ReadWrite so the resolve draws over the existing image rather than
            // replacing it.
            builder.SetRenderAttachment(resourceData.activeColorTexture, 0, AccessFlags.ReadWrite);
            builder.SetRenderAttachmentDepth(sceneDepth, AccessFlags.ReadWrite);
            builder.UseBuffer(depthBuf, AccessFlags.Read);
            builder.AllowPassCulling(false);
            // This is required because executeResolve sets global shader properties, not
            // per-material ones.
            builder.AllowGlobalStateModification(true);

            builder.SetRenderFunc((ResolvePassData passData, RasterGraphContext context) => executeResolve(passData, context));
        }
    }

    /// <summary>
    /// Each group covers 64 items. Groups are spread over Y once X reaches its 65535 limit. For
    /// example, count 5,000,000 gives 78,125 groups, which becomes 65535 x 2, and that launches
    /// 131,070 groups. Zero or negative counts dispatch nothing.
    /// </summary>
    private static void dispatchLinear(ComputeCommandBuffer cmd, ComputeShader cs, int kernel, int count)
    {
        var groups = (count + 63) / 64;
        if (groups <= 0)
        {
            return;
        }

        var groupsX = Mathf.Min(groups, 65535);
        var groupsY = (groups + 65534) / 65535;

        cmd.DispatchCompute(cs, kernel, groupsX, groupsY, 1);
    }

    private static void executeScatter(ScatterPassData data, ComputeGraphContext context)
    {
        var cmd = context.cmd;
        var cs = data.computeShader;

        // These constants are shared by the clear and the scatter dispatches, so they are set once
        // before either dispatch.
        cmd.SetComputeIntParams(cs, sizeId, data.size.x, data.size.y);
        cmd.SetComputeIntParam(cs, reversedZId, data.reversedZ ? 1 : 0);
        // The cast keeps the bit pattern, so 0xFFFFFFFF is passed as -1.
        cmd.SetComputeIntParam(cs, clearValueId, (int)data.clearValue);
        cmd.SetComputeFloatParam(cs, pointSizeId, data.pointSize);
        cmd.SetComputeMatrixParam(cs, viewProjId, data.viewProj);
        cmd.SetComputeVectorParam(cs, cameraPosId, data.cameraPos);
        cmd.SetComputeFloatParam(cs, maxDistanceId, ScannerPointsPrebake.MAX_DISTANCE);
        cmd.SetComputeFloatParam(cs, revealDepthId, data.revealDepth);

        // The clear runs over every pixel and is recorded in the same command buffer before the
        // scatter, so each scatter dispatch starts from a reset buffer.
        cmd.SetComputeBufferParam(cs, data.clearKernel, depthBufId, data.depthBuf);
        dispatchLinear(cmd, cs, data.clearKernel, data.size.x * data.size.y);

        cmd.SetComputeBufferParam(cs, data.scatterKernel, pointsId, data.points);
        cmd.SetComputeBufferParam(cs, data.scatterKernel, depthBufId, data.depthBuf);
        cmd.SetComputeTextureParam(cs, data.scatterKernel, sceneDepthId, data.sceneDepth);

        // The three range dispatches reuse the same bindings and change only _Offset and _Count.
        // An empty range still sets its parameters, but dispatchLinear skips the dispatch.
        cmd.SetComputeIntParam(cs, offsetId, data.ranges.oldStart);
        cmd.SetComputeIntParam(cs, countId, data.ranges.oldCount);
        dispatchLinear(cmd, cs, data.scatterKernel, data.ranges.oldCount);

        cmd.SetComputeIntParam(cs, offsetId, data.ranges.newStart);
        cmd.SetComputeIntParam(cs, countId, data.ranges.newCount);
        dispatchLinear(cmd, cs, data.scatterKernel, data.ranges.newCount);

        cmd.SetComputeIntParam(cs, offsetId, data.ranges.liveStart);
        cmd.SetComputeIntParam(cs, countId, data.ranges.liveCount);
        dispatchLinear(cmd, cs, data.scatterKernel, data.ranges.liveCount);
    }

    private static void executeResolve(ResolvePassData data, RasterGraphContext context)
    {
        // The resolve values go through global properties under their own names, separate from the
        // compute parameter IDs.
        context.cmd.SetGlobalBuffer(resolveDepthBufId, data.depthBuf);
        context.cmd.SetGlobalVector(resolveSizeId, new Vector4(data.size.x, data.size.y, 0.0f, 0.0f));
        context.cmd.SetGlobalInt(resolveClearValueId, (int)data.clearValue);

        // Three vertices with no mesh produce one triangle, drawn with the identity matrix.
        context.cmd.DrawProcedural(Matrix4x4.identity, data.material, 0, MeshTopology.Triangles, 3);
    }

    /// <summary>
    /// Only the material created in the constructor is destroyed here. The compute shader comes
    /// from Resources and is not released.
    /// </summary>
    public void Dispose()
    {
        Object.Destroy(resolveMaterial);
    }
}
