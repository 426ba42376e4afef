/*
 * Draws the pipe-vision overlay as a URP render-graph pass. Each frame it fills an off-screen
 * float buffer with pipes, machine wireframes, connection-point spheres and player markers,
 * composites that buffer over the camera image, and then adds scanner points. The same buffer also
 * holds per-pixel object ids and packed depth, so a small square around the screen centre is read
 * back asynchronously and decoded into whatever pipe, prop, connection point or player the camera
 * is aimed at. RecordRenderGraph sets the sizes, pixel metrics and view matrices that the
 * scheduled render functions read later. Wireframe batches are opened and filled in the first
 * raster pass and drawn by the wireframe-resolve passes after it, so the order of those passes
 * matters.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Owns every batch, material, compute helper and the persistent render buffer it creates; Dispose
/// releases all of them and also waits out any pending GPU readback.
/// </summary>
public class PipeVisionRenderPass : ScriptableRenderPass, IDisposable
{
    /// <summary>
    /// Taken from the camera data on every RecordRenderGraph call and read afterwards by the render
    /// functions, the live raycasts and requestReadback; it stays null until the first recording.
    /// </summary>
    Camera camera;
    /// <summary>
    /// World position of the chosen readback pixel, or Vector3.zero when nothing is targeted; like
    /// the other lookingAt values it is only assigned at the end of onReadbackComplete.
    /// </summary>
    public Vector3 lookingAtWorldPos { get; private set; }

    /// <summary>
    /// Carries texture handles into render functions; each pass sets only the handle its own
    /// function reads.
    /// </summary>
    class PassData { public TextureHandle renderBuffer; public TextureHandle onTopDepth; }
    private ScannerPointsPrebake scannerPointsPrebake = new ScannerPointsPrebake();
    /// <summary>
    /// Flipped by F8 in updateScannerPointsBake; while it is false, recordScannerPoints skips
    /// castLiveRays and draws only prebaked points.
    /// </summary>
    bool liveScannerPointsEnabled = true;
    /// <summary>
    /// Keeps the capacity warning in recordScannerPoints to one message per bake; starting a new
    /// bake with F9 resets it.
    /// </summary>
    bool warnedAboutPointOverflow = false;
    ScannerPointsBatch scannerPointsBatch = new ScannerPointsBatch();
    ScannerPointsCompute scannerPointsCompute = new ScannerPointsCompute();
    LinesBatch pipeLinesBatch = new LinesBatch();
    /// <summary>
    /// One batch per prototype, created the first time a prop of that prototype needs one and
    /// reused on later frames; these hold full triangle-mesh wireframes for props within 100 m.
    /// </summary>
    Dictionary<PropPrototypeId, WireframeBatch> wireframeBatches = new Dictionary<PropPrototypeId, WireframeBatch>();
    /// <summary>
    /// Box batches built from the prototype's bounds, used for props beyond 100 m or prototypes
    /// that have no wireframe triangle mesh.
    /// </summary>
    Dictionary<PropPrototypeId, WireframeBatch> wireframeBoxBatches = new Dictionary<PropPrototypeId, WireframeBatch>();
    // On-top (Teleport Pad/Cryopod) props, drawn in their own line-id pass.
    Dictionary<PropPrototypeId, WireframeBatch> onTopWireframeBatches = new Dictionary<PropPrototypeId, WireframeBatch>();
    Dictionary<PropPrototypeId, WireframeBatch> onTopWireframeBoxBatches = new Dictionary<PropPrototypeId, WireframeBatch>();
    ConnectionPointSphereBatch connectionPointSphereBatch = new ConnectionPointSphereBatch();
    /// <summary>
    /// The flag separates the normal resolve from the on-top one; RecordRenderGraph records each
    /// against its own depth texture and draw callback.
    /// </summary>
    WireframeResolve wireframeResolve = new WireframeResolve(false);
    WireframeResolve onTopWireframeResolve = new WireframeResolve(true);
    /// <summary>
    /// Exactly one branch of the readback scan wins, and it clears the other targets, so at most
    /// one of pipe, prop, connection point and player index (-1 for none) is set at a time.
    /// </summary>
    public ConnectionPair lookingAtPipe { get; private set; } = ConnectionPair.Null;
    public PropHandle lookingAtProp { get; private set; } = PropHandle.Null;
    public ConnectionPointHandle lookingAtConnectionPoint { get; private set; } = ConnectionPointHandle.Null;
    public int lookingAtPlayerIndex { get; private set; } = -1;
    /// <summary>
    /// In metres; readback pixels deeper than this are ignored, and the value also goes to the
    /// composite material and the scanner-point compute; NoReveal sits far above the roughly 1024 m
    /// that the packed depth can encode.
    /// </summary>
    public float revealDepth = NoReveal;
    readonly int revealDepthShaderId = Shader.PropertyToID("_RevealDepth");
    // Selection highlight.
    public PropHandle selectedProp = PropHandle.Null;
    /// <summary>
    /// Counts only when both ends are non-null; holding shift and a live selectedProp both take
    /// priority over it in renderPipesAndMachines.
    /// </summary>
    public ConnectionPair selectedPipe = ConnectionPair.Null;
    /// <summary>
    /// Recomputed every frame in which dimming is on; its props and pipes sets decide which items
    /// keep full colour.
    /// </summary>
    PipeVisionSelection selection = new PipeVisionSelection();
    bool dimming = false;
    readonly int dimShaderId = Shader.PropertyToID("_PipeVisionDim");
    Material resolveColorsMaterial;
    Material onTopDepthMarkMaterial;
    /// <summary>
    /// Captured at record time and reapplied by both wireframe-id draw callbacks before their
    /// batches are drawn.
    /// </summary>
    Matrix4x4 onTopViewMatrix;
    Matrix4x4 onTopProjectionMatrix;
    /// <summary>
    /// Null until setPlayerMarkerMesh is called; every use checks for null first.
    /// </summary>
    WireframeBatch playerMarkerBatch;
    /// <summary>
    /// Bounds in the marker mesh's local space, used to leave out the local player's marker when
    /// the camera is inside it.
    /// </summary>
    Bounds playerMarkerBounds;
    /// <summary>
    /// Imported into the graph rather than created by it, so the same texture lives beyond the
    /// frame and can be passed to AsyncGPUReadback.Request; ReAllocateHandleIfNeeded replaces it
    /// only when the descriptor changes.
    /// </summary>
    RTHandle renderBufferRTHandle;

    public PipeVisionRenderPass()
    {
        // Runs after URP has finished the camera's rendering, so the composite writes over the
        // final colour target.
        renderPassEvent = RenderPassEvent.AfterRendering;

        // Both materials are created once here and destroyed in Dispose.
        resolveColorsMaterial = new Material(Shader.Find("Custom/PipeVisionResolveColours"));
        onTopDepthMarkMaterial = new Material(Shader.Find("Custom/PipeVisionOnTopDepthMark"));

        // Prebaked points come from a Resources text asset; when it is missing the prebake stays
        // empty and only live points (if enabled) are drawn.
        TextAsset bytes = Resources.Load<TextAsset>("ScannerPoints");
        if (bytes != null) {
            scannerPointsPrebake.loadFromBytes(bytes.bytes);
        } else {
            Debug.LogWarning("Resources/ScannerPoints.bytes missing, scanner points will be empty until baked (F9 or Custom Tools)");
        }
    }

    public ScannerPointsPrebake prebake { get { return scannerPointsPrebake; } }

    /// <summary>
    /// Intended to be called once per frame: it handles the F8 and F9 keys, then calls bakeStep on
    /// every call whether or not a bake was just started.
    /// </summary>
    public void updateScannerPointsBake()
    {
        if (Input.GetKeyDown(KeyCode.F8)) liveScannerPointsEnabled = !liveScannerPointsEnabled;

        if (Input.GetKeyDown(KeyCode.F9) && !scannerPointsPrebake.baking)
        {
            Debug.Log("starting scanner Points Prebake");
            scannerPointsPrebake.startBake();
            warnedAboutPointOverflow = false;
        }

        scannerPointsPrebake.bakeStep();
    }

    /// <summary>
    /// Marker pixels get PlayerObjectType as their object type, and each instance id is a player
    /// slot index, so onReadbackComplete can turn marker pixels back into lookingAtPlayerIndex.
    /// </summary>
    public void setPlayerMarkerMesh(Mesh mesh)
    {
        playerMarkerBounds = mesh.bounds;
        playerMarkerBatch = new WireframeBatch();
        playerMarkerBatch.setObjectType(PlayerObjectType);
        playerMarkerBatch.setCullOff();
        playerMarkerBatch.setMesh(mesh);
    }

    /// <summary>
    /// Shared buffer for RaycastNonAlloc; a ray with more than 64 hits only reports the first 64
    /// that fit.
    /// </summary>
    RaycastHit[] hits = new RaycastHit[64];

    /// <summary>
    /// Pass order: draw pipes and machines, resolve normal then on-top wireframes into the render
    /// buffer, request the readback, mark on-top depth into the pipes depth, composite onto the
    /// camera target, then scanner points that read the pipes depth.
    /// </summary>
    public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
    {
        UniversalResourceData resourceData = frameData.Get<UniversalResourceData>();
        UniversalCameraData cameraData = frameData.Get<UniversalCameraData>();

        camera = cameraData.camera;

        onTopViewMatrix = cameraData.GetViewMatrix();
        onTopProjectionMatrix = cameraData.GetProjectionMatrix();

        // Blocks until the previous frame's readback has finished, so the render buffer it reads
        // is not reallocated or redrawn while the request is still in flight.
        currentReadbackRequest.WaitForCompletion();

        // Every size used this frame, including resToPx, follows the camera depth texture's
        // resolution.
        TextureHandle cameraDepthHandle = resourceData.cameraDepthTexture;
        TextureDesc cameraDepthDesc = cameraDepthHandle.GetDescriptor(renderGraph);
        currentWidth = cameraDepthDesc.width;
        currentHeight = cameraDepthDesc.height;

        // Four 32-bit channels per pixel, the same 16 bytes as the Vec4u that onReadbackComplete
        // reinterprets; single-sampled and without mips.
        RenderTextureDescriptor renderColorDesc = new RenderTextureDescriptor(currentWidth, currentHeight, RenderTextureFormat.ARGBFloat)
        {
            depthBufferBits = 0,
            msaaSamples = 1,
            sRGB = false,
            useMipMap = false,
            autoGenerateMips = false,
            enableRandomWrite = false,
        };
        RenderingUtils.ReAllocateHandleIfNeeded(ref renderBufferRTHandle, ref renderColorDesc);
        TextureHandle renderBufferHandle = renderGraph.ImportTexture(renderBufferRTHandle);

        // Cleared transient depth for the normal pipes and wireframes.
        TextureHandle pipesDepthHandle = renderGraph.CreateTexture(new TextureDesc(currentWidth, currentHeight, false, false)
        {
            format = UnityEngine.Experimental.Rendering.GraphicsFormat.D32_SFloat,
            clearBuffer = true,
            name = "PipeVisionDepth",
        });
        // Separate cleared depth for the on-top wireframes, so they are tested only against each
        // other and not against the normal geometry.
        TextureHandle onTopDepthHandle = renderGraph.CreateTexture(new TextureDesc(currentWidth, currentHeight, false, false)
        {
            format = UnityEngine.Experimental.Rendering.GraphicsFormat.D32_SFloat,
            clearBuffer = true,
            name = "PipeVisionOnTopDepth",
        });

        // Resolution-scaled at the old 4K values.
        lineWidthInPx = resToPx(5);
        mediumConnectionPointRadiusInMetres = 0.2f;
        mediumConnectionPointMinRadiusInPx = resToPx(15);
        smallConnectionPointRadiusInMetres = 0.1f;
        smallConnectionPointMinRadiusInPx = resToPx(7);
        scannerPointSizeInPx = resToPx(3);
        // Example at 1920 pixels wide: 64 / 3840 * 1920 = 32, above the minimum of 10, so the
        // readback square is 32 by 32 pixels.
        tooltipSelectRadiusPx = resToPx(64, 10);

        // Clears the render buffer and draws pipes and connection-point spheres immediately, while
        // also filling the wireframe batches that the two resolve passes below draw.
        using (var builder = renderGraph.AddRasterRenderPass<PassData>("PipeVision renderPipesAndMachines", out var passData))
        {
            builder.SetRenderAttachment(renderBufferHandle, 0, AccessFlags.Write);
            builder.SetRenderAttachmentDepth(pipesDepthHandle, AccessFlags.ReadWrite);
            builder.SetRenderFunc<PassData>((data, context) => { renderPipesAndMachines(data, context); });
        }

        // Draws the normal wireframe batches against the pipes depth through drawWireframeIds.
        wireframeResolve.record(renderGraph, "PipeVision wireframe",
            renderBufferHandle, pipesDepthHandle, currentWidth, currentHeight, lineWidthInPx,
            drawWireframeIds);

        // Draws the on-top batches and the player markers against their own depth through
        // drawOnTopWireframeIds.
        onTopWireframeResolve.record(renderGraph, "PipeVision wireframeOnTop",
            renderBufferHandle, onTopDepthHandle, currentWidth, currentHeight, lineWidthInPx,
            drawOnTopWireframeIds);

        // Nothing in the graph consumes this pass's output, so culling is switched off; declaring
        // the buffer as ReadWrite orders it after the wireframe resolves that write to it.
        using (var builder = renderGraph.AddRasterRenderPass<PassData>("PipeVision requestReadback", out var passData))
        {
            builder.SetRenderAttachment(renderBufferHandle, 0, AccessFlags.ReadWrite);
            builder.AllowPassCulling(false);
            builder.SetRenderFunc<PassData>((data, context) => { requestReadback(); });
        }

        // Runs after the readback has been requested; it blits the on-top depth through the mark
        // material into the pipes depth, which the scanner-point compute reads last.
        using (var builder = renderGraph.AddRasterRenderPass<PassData>("PipeVision markOnTopDepth", out var passData))
        {
            passData.onTopDepth = onTopDepthHandle;
            builder.UseTexture(onTopDepthHandle);
            builder.SetRenderAttachmentDepth(pipesDepthHandle, AccessFlags.ReadWrite);
            builder.SetRenderFunc<PassData>((data, context) => { markOnTopDepth(data, context); });
        }

        // Samples the finished render buffer and blits it through resolveColorsMaterial onto the
        // camera's active colour target.
        using (var builder = renderGraph.AddRasterRenderPass<PassData>("PipeVision compositeWithScannerPoints", out var passData))
        {
            passData.renderBuffer = renderBufferHandle;
            builder.UseTexture(renderBufferHandle);
            builder.SetRenderAttachment(resourceData.activeColorTexture, 0, AccessFlags.Write);
            builder.SetRenderAttachmentDepth(resourceData.activeDepthTexture, AccessFlags.ReadWrite);
            builder.SetRenderFunc<PassData>((data, context) => { composite(data, context); });
        }

        // Recorded last so that it sees the pipes depth after markOnTopDepth has written into it.
        recordScannerPoints(renderGraph, resourceData, cameraData, pipesDepthHandle);
    }

    /// <summary>
    /// Scans the read-back square row by row and keeps the pixel nearest its centre among the
    /// accepted pixels. Because the comparison is strict, a later pixel at the same distance does
    /// not replace an earlier one.
    /// </summary>
    unsafe void onReadbackComplete(AsyncGPUReadbackRequest request)
    {
        // Once Dispose has started, results that arrive late are dropped.
        if (disposed || request.hasError) return;

        // The float render buffer is reinterpreted bit for bit as unsigned integers: x and y hold
        // a handle or player index, and w holds the packed type and depth.
        NativeArray<Vec4u> data = request.GetData<Vec4u>();
        // The centre is relative to the requested region, not the full screen.
        Vector2 centerPx = new Vector2(request.width / 2.0f, request.height / 2.0f);

        ConnectionPair newLookingAtPipe = ConnectionPair.Null;
        PropHandle newLookingAtProp = PropHandle.Null;
        ConnectionPointHandle newLookingAtConnectionPoint = ConnectionPointHandle.Null;
        int newLookingAtPlayerIndex = -1;
        Vector3 newLookingAtWorldPos = Vector3.zero;
        float closestSqrDistance = float.MaxValue;

        for (int y = 0; y < request.height; y++)
            for (int x = 0; x < request.width; x++)
            {
                int i = request.width * y + x;
                Vec4u v = data[i];
                // Example: w = (32768 << 8) | 4 gives type 4 (PlayerObjectType) and a depth of
                // 32768 / 16384 = 2 m.
                uint type = v.w & TypeMask;

                float depth = (v.w >> TypeBits) / DepthStepsPerMetre;
                if (depth > revealDepth)
                    continue;

                // Pipe pixels store the handle of one end's connection point; the pipe only counts
                // while that point is still connected, and the pair is rebuilt from the point and
                // its partner.
                if (type == LinesBatch.PipeObjectType)
                {
                    ConnectionPointHandle cpHandle = default;
                    cpHandle.real.v = (int)v.x;
                    cpHandle.real._playerIndexAndGeneration = v.y;
                    if (cpHandle == null || cpHandle.p->connectedTo == null)
                        continue;

                    float sqrDist = (new Vector2(x, y) - centerPx).sqrMagnitude;
                    if (!(sqrDist < closestSqrDistance && sqrDist <= (tooltipSelectRadiusPx * tooltipSelectRadiusPx)))
                        continue;

                    closestSqrDistance = sqrDist;
                    newLookingAtPlayerIndex = -1;
                    newLookingAtPipe = new ConnectionPair(PiperMain.p.game.world, cpHandle, cpHandle.p->connectedTo);
                    newLookingAtWorldPos = pixelToWorld(x, y, v.w);
                    newLookingAtProp = PropHandle.Null;
                    newLookingAtConnectionPoint = ConnectionPointHandle.Null;
                }
                else if (type == 2u)
                {
                    // Pixels with type value 2 store a prop handle in x and y, which is accepted
                    // only if it compares non-null.
                    PropHandle propHandle = default;
                    propHandle.real.v = (int)v.x;
                    propHandle.real._playerIndexAndGeneration = v.y;
                    if (propHandle == null)
                        continue;

                    float sqrDist = (new Vector2(x, y) - centerPx).sqrMagnitude;
                    if (!(sqrDist < closestSqrDistance && sqrDist <= (tooltipSelectRadiusPx * tooltipSelectRadiusPx)))
                        continue;

                    closestSqrDistance = sqrDist;
                    newLookingAtPlayerIndex = -1;
                    newLookingAtProp = propHandle;
                    newLookingAtPipe = ConnectionPair.Null;
                    newLookingAtConnectionPoint = ConnectionPointHandle.Null;
                    newLookingAtWorldPos = pixelToWorld(x, y, v.w);
                }
                else if (type == PlayerObjectType)
                {
                    // Player marker pixels store the player slot index in x, which is taken as is
                    // without any handle check.
                    float sqrDist = (new Vector2(x, y) - centerPx).sqrMagnitude;
                    if (!(sqrDist < closestSqrDistance && sqrDist <= (tooltipSelectRadiusPx * tooltipSelectRadiusPx)))
                        continue;

                    closestSqrDistance = sqrDist;
                    newLookingAtPlayerIndex = (int)v.x;
                    newLookingAtProp = PropHandle.Null;
                    newLookingAtPipe = ConnectionPair.Null;
                    newLookingAtConnectionPoint = ConnectionPointHandle.Null;
                    newLookingAtWorldPos = pixelToWorld(x, y, v.w);
                }
                else if (type == ConnectionPointSphereBatch.ConnectionPointObjectType)
                {
                    // Sphere pixels name a connection point, which is accepted even when it has no
                    // connection, unlike the pipe branch.
                    ConnectionPointHandle cpHandle = default;
                    cpHandle.real.v = (int)v.x;
                    cpHandle.real._playerIndexAndGeneration = v.y;
                    if (cpHandle == null)
                        continue;

                    float sqrDist = (new Vector2(x, y) - centerPx).sqrMagnitude;
                    if (!(sqrDist < closestSqrDistance && sqrDist <= (tooltipSelectRadiusPx * tooltipSelectRadiusPx)))
                        continue;

                    closestSqrDistance = sqrDist;
                    newLookingAtPlayerIndex = -1;
                    newLookingAtProp = PropHandle.Null;
                    newLookingAtPipe = ConnectionPair.Null;
                    newLookingAtConnectionPoint = cpHandle;
                    newLookingAtWorldPos = pixelToWorld(x, y, v.w);
                }
            }

        // All targets are published together after the scan, so this call never leaves a mix of
        // old and new targets behind.
        lookingAtPipe = newLookingAtPipe;
        lookingAtProp = newLookingAtProp;
        lookingAtPlayerIndex = newLookingAtPlayerIndex;
        lookingAtWorldPos = newLookingAtWorldPos;
        lookingAtConnectionPoint = newLookingAtConnectionPoint;
    }

    // Back-projects a readback pixel and its depth to a world position.
    Vector3 pixelToWorld(int x, int y, uint typeAndDepth)
    {
        // Unpacks the same depth as the scan. Example: readbackLeft 944, x 16 and width 1920 give
        // (944 + 16 + 0.5) / 1920 * 2 - 1, about 0.0005, which is just right of the screen centre.
        float depth = (typeAndDepth >> TypeBits) / DepthStepsPerMetre;
        float xNdc = (readbackLeft + x + 0.5f) / currentWidth * 2f - 1f;
        float yNdc = (readbackTop + y + 0.5f) / currentHeight * 2f - 1f;
        // Dividing the NDC values by the projection scale gives a view-space direction at z = 1;
        // scaling it by depth puts the point at that forward distance, which the camera-to-world
        // snapshot from the request time then moves into world space.
        Vector3 view = new Vector3(xNdc / readbackProjection.m00, yNdc / readbackProjection.m11, 1f);
        return readbackCameraToWorld.MultiplyPoint3x4(view * depth);
    }

    void composite(PassData data, RasterGraphContext context)
    {
        // The reveal depth is sent to the composite shader on every draw, so changes to
        // revealDepth apply on the next frame.
        resolveColorsMaterial.SetFloat(revealDepthShaderId, revealDepth);
        Blitter.BlitTexture(context.cmd, data.renderBuffer, new Vector4(1, 1, 0, 0), resolveColorsMaterial, 0);
    }

    unsafe void recordScannerPoints(RenderGraph renderGraph, UniversalResourceData resourceData, UniversalCameraData cameraData, TextureHandle pipesDepthHandle)
    {
        // Fills the batch's point buffer with up to SweepCapacity prebaked points around the
        // camera and reports through wanted how many it would have liked to add.
        ScannerDrawRanges range = scannerPointsPrebake.stepFill(camera.transform.position, scannerPointsBatch.points, ScannerPointsBatch.SweepCapacity, out int wanted);
        // The message says the set is scaled down to fit; the warning fires once until the next
        // bake starts.
        if (wanted > ScannerPointsBatch.SweepCapacity && !warnedAboutPointOverflow)
        {
            warnedAboutPointOverflow = true;
            Debug.LogWarning("Scanner points: wanted " + wanted + " but buffer holds " + ScannerPointsBatch.SweepCapacity + ", scaling down");
        }

        if (liveScannerPointsEnabled)
        {
            castLiveRays();
            // Live points are added after the prebaked ones, and the returned range is extended to
            // cover them.
            range = scannerPointsBatch.withLiveRange(range);
        }

        scannerPointsCompute.record(renderGraph, resourceData, cameraData, pipesDepthHandle,
            new Vector2Int(currentWidth, currentHeight), scannerPointsBatch, range,
            scannerPointSizeInPx, revealDepth);
    }

    void castLiveRays()
    {
        // Backface hits are turned on only for these rays and the previous setting is restored
        // afterwards.
        bool prev = Physics.queriesHitBackfaces;
        Physics.queriesHitBackfaces = true;
        Vector3 origin = camera.transform.position;
        // Each frame casts 200 rays in random directions, up to 100 m long and limited to layer
        // mask 64, adding every hit as a live point along with whether its normal counts as floor.
        for (int i = 0; i < 200; i++)
        {
            int count = Physics.RaycastNonAlloc(new Ray(origin, UnityEngine.Random.onUnitSphere), hits, 100f, 64);
            for (int j = 0; j < count; j++)
                scannerPointsBatch.addLivePoint(hits[j].point, ScannerPointsBatch.isFloorNormal(hits[j].normal));
        }
        Physics.queriesHitBackfaces = prev;
    }

    // Cauldron/BioVat hide the connections of their later nodes until node 0 is upgraded.
    static unsafe bool isConnectionPointHidden(Prop* prop, int nodeIndex, ConnectionPoint* connectionPoint)
    {
        // Inner intermediate points are always hidden; research nodes also hide points that have
        // no fixed fluid type, and other prototypes hide nothing more.
        if (connectionPoint->connectionType == ConnectionPointType.HiddenIntermediateInner) return true;

        switch (prop->prototypeId)
        {
            case PropPrototypeId.Cauldron:
            case PropPrototypeId.BioVat:
                return !prop->getUpgraded(0) && nodeIndex > 0;
            case PropPrototypeId.ResearchNode:
                return connectionPoint->staticItemType == FluidPrototypeId.None;
        }

        return false;
    }

    /// <summary>
    /// Queues one marker per occupied player slot, using the slot index as the id that the readback
    /// later turns into lookingAtPlayerIndex.
    /// </summary>
    unsafe void addPlayerMarkers()
    {
        Color32 bodyColor = new Color32(0, 0, 0, 255);
        Color32 otherColor = Color.white;
        Color32 localColor = Color.yellow;
        FirstPersonController localPlayer = PiperMain.p.game.playerObject;
        for (int i = 0; i < Constants.MAX_PLAYERS; i++)
        {
            PlayerData player = PiperMain.p.game.world.data.players.get(i);
            // Empty slots have an empty network id.
            if (player.id.Equals(NetUid.Empty))
                continue;
            if (player.id.Equals(PiperMain.p.game.playerId))
            {
                // The local player uses its real position and the camera's yaw only, so the marker
                // stays upright.
                Quaternion rotation = Quaternion.Euler(0, localPlayer.characterCamera.transform.eulerAngles.y, 0);
                Matrix4x4 localToWorld = Matrix4x4.TRS(localPlayer.realPosition, rotation, Vector3.one);
                // The camera position is brought into the marker's local space; when it lies
                // inside the marker bounds, the local marker is left out so it does not wrap the
                // view.
                if (!playerMarkerBounds.Contains(localToWorld.inverse.MultiplyPoint3x4(camera.transform.position)))
                    playerMarkerBatch.add((uint)i, 0, localToWorld, bodyColor, localColor);
            }
            else if (PiperMain.p.game.networkManager.isPlayerOnline(player.id))
            {
                // Remote players are drawn only while online, using their stored yaw.
                Quaternion rotation = Quaternion.Euler(0, player.rotation.y, 0);
                playerMarkerBatch.add((uint)i, 0, Matrix4x4.TRS(player.position, rotation, Vector3.one), bodyColor, otherColor);
            }
        }
    }

    /// <summary>
    /// Runs inside the first raster pass. It draws pipes and spheres straight away and queues every
    /// visible machine into the wireframe batches that drawWireframeIds and drawOnTopWireframeIds
    /// end later.
    /// </summary>
    unsafe void renderPipesAndMachines(PassData data, RasterGraphContext context)
    {
        // Clears colour and ids to zero and depth to 1, so pixels from the previous frame never
        // reach the readback.
        context.cmd.ClearRenderTarget(RTClearFlags.All, new Color(0, 0, 0, 0), 1, 0);

        World world = PiperMain.p.game.world;

        // Holding shift takes priority and highlights teleport pads and cryopods; otherwise a prop
        // that still exists, then a pipe with both ends set, selects what stays undimmed.
        bool shiftHeld = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        if (shiftHeld)
        {
            dimming = true;
            selection.computeFromPropTypes(world, new[] { PropPrototypeId.TeleportPad, PropPrototypeId.Cryopod });
        }
        else if (world.tryGet(selectedProp) != null)
        {
            dimming = true;
            selection.computeFromProp(world, selectedProp);
        }
        else if (selectedPipe.a != null && selectedPipe.b != null)
        {
            dimming = true;
            selection.computeFromPipe(world, selectedPipe);
        }
        else
        {
            dimming = false;
        }
        // The dim flag is a global shader value, so every material that reads it sees the same
        // state this frame.
        Shader.SetGlobalFloat(dimShaderId, dimming ? 1f : 0f);

        // Pipes
        pipeLinesBatch.lineWidthInPx = lineWidthInPx;
        pipeLinesBatch.start();

        foreach (ConnectionPair pair in PiperMain.p.game.world.directedConnections)
        {
            // exclude intermediate handles
            if (pair.a.p->connectionType == ConnectionPointType.HiddenIntermediateInner) continue;
            if (pair.b.p->connectionType == ConnectionPointType.HiddenIntermediateInner) continue;

            // A pipe is dimmed only while dimming is on and the selection does not contain it.
            pipeLinesBatch.strokeLineWorld(pair.a, pair.b, dimming && !selection.pipes.Contains(pair));
        }

        pipeLinesBatch.end(context);


        // Open the line-id batches before the machines loop, which queues onto them.
        foreach (var entry in wireframeBoxBatches) entry.Value.start();
        // Batches are opened before the machine loop because the loop adds instances to them;
        // batches created during the loop are added to without going through this start step.
        foreach (var entry in wireframeBatches) entry.Value.start();
        foreach (var entry in onTopWireframeBoxBatches) entry.Value.start();
        foreach (var entry in onTopWireframeBatches) entry.Value.start();
        connectionPointSphereBatch.start();
        if (playerMarkerBatch != null)
        {
            playerMarkerBatch.start();
            addPlayerMarkers();
        }

        // A sawtooth from 0 to 1 that repeats every 0.5 s; for example at 0.125 s it is 0.25, and
        // Lerp(0.3, 1, 0.75) gives a pulse level of 0.825.
        float mixwave = (float)Utils.fmod(Time.realtimeSinceStartupAsDouble, 0.5f) / 0.5f;

        // Machines: every allocated prop that isn't an intermediate pipe sphere
        for (int i = 0; i < world.props.slabs.size; i++)
        {
            // Walks every slab slot and skips the unallocated ones and the intermediate pipe
            // spheres.
            Prop* prop = world.props.slabs.get(i);
            if (!prop->slabHeader.allocated) continue;
            if (prop->prototypeId == PropPrototypeId.IntermediatePipeSphere) continue;

            // Spectator-owned props (other than Cryopods) are only drawn with a live connection.
            bool visibleToPlayer = true;
            // A spectator-owned prop is drawn only if some node has a connected connection point
            // that is not hidden; cryopods are exempt from this check.
            PropHandle propHandle = prop->getHandleToSelf();
            if (propHandle.real.playerIndex == Constants.SPECTATOR_PLAYER_INDEX
                && prop->prototypeId != PropPrototypeId.Cryopod)
            {
                visibleToPlayer = false;
                for (int nodeIndex = 0; nodeIndex < prop->nodeCount; nodeIndex++)
                {
                    Node* node = prop->getNode(nodeIndex).p;
                    for (int cpIndex = 0; cpIndex < node->connectionPointCount; cpIndex++)
                    {
                        ConnectionPointHandle cpHandle = node->getConnectionPoint(cpIndex);
                        ConnectionPoint* connectionPoint = cpHandle.p;
                        if (connectionPoint->connectedTo == null)
                            continue;
                        if (isConnectionPointHidden(prop, nodeIndex, connectionPoint))
                            continue;
                        visibleToPlayer = true;
                        break;
                    }
                    if (visibleToPlayer) break;
                }
            }
            if (!visibleToPlayer)
                continue;

            Vector3 pos = prop->position;
            Quaternion rot = Quaternion.Euler(prop->eulerRotation);
            PropPrototype proto = PropPrototypes.instance[prop->prototypeId];
            WireframeBatch batch = null;

            // With shift held, Teleport Pad/Cryopod go to the on-top passes.
            bool onTop = shiftHeld && (prop->prototypeId == PropPrototypeId.TeleportPad || prop->prototypeId == PropPrototypeId.Cryopod);
            // Chooses between the normal and on-top batch dictionaries, so each prop is drawn by
            // only one of the two resolve passes.
            var wireframes = onTop ? onTopWireframeBatches : wireframeBatches;
            var wireframeBoxes = onTop ? onTopWireframeBoxBatches : wireframeBoxBatches;

            // The triangle-mesh wireframe is used only within 100 m of the camera; otherwise, or
            // when the prototype has no such mesh, a box built from its bounds is used.
            if (proto.wireframeTriangleMesh != null && (pos - camera.transform.position).sqrMagnitude < 100f * 100f)
            {
                wireframes.TryGetValue(prop->prototypeId, out batch);
                if (batch == null)
                {
                    batch = new WireframeBatch();
                    batch.setMesh(proto.wireframeTriangleMesh);
                    if (onTop) batch.setCullOff();
                    wireframes[prop->prototypeId] = batch;
                }
            }
            else
            {
                wireframeBoxes.TryGetValue(prop->prototypeId, out batch);
                if (batch == null)
                {
                    batch = new WireframeBatch();
                    batch.setMeshFromPropBounds(proto.bounds);
                    if (onTop) batch.setCullOff();
                    wireframeBoxes[prop->prototypeId] = batch;
                }
            }

            // Colour order: black fill and cyan line, then a pulsing red when unsatisfied, then
            // amber for collectable output, and dimming last, so dimming tones down whatever came
            // before it.
            Color32 wireframeColor = new Color32(0, 0, 0, 255);
            Color32 lineColor = Color.cyan;
            if (!isPropSatisfied(prop))
            {
                wireframeColor = new Color(Mathf.Lerp(0.3f, 1.0f, 1.0f - mixwave), 0f, 0f, 255f);
                lineColor = new Color(Mathf.Lerp(0.3f, 1.0f, 1.0f - mixwave), 0.2f, 0.2f, 255f);
            }

            // Collectable output ready: amber line, and an amber fill when the output is full.
            bool hasCollectableOutput = PropLogic.hasCollectableOutput(prop, out bool outputIsFull);
            if (hasCollectableOutput)
            {
                lineColor = outputReadyLineColor;
                if (outputIsFull) wireframeColor = outputFullFillColor;
            }

            if (dimming && !selection.props.Contains(prop->getHandleToSelf()))
            {
                wireframeColor = PipeVisionSelection.dim(wireframeColor);
                lineColor = PipeVisionSelection.dim(lineColor);
            }

            // The prop's own handle goes in as the instance id, which the readback later decodes
            // from x and y.
            batch.add(prop->getHandleToSelf(),
                Matrix4x4.Translate(pos) * Matrix4x4.Rotate(rot),
                wireframeColor, lineColor);

            // Connection points
            for (int nodeIndex = 0; nodeIndex < prop->nodeCount; nodeIndex++)
            {
                Node* node = prop->getNode(nodeIndex).p;
                for (int cpIndex = 0; cpIndex < node->connectionPointCount; cpIndex++)
                {
                    ConnectionPointHandle cpHandle = node->getConnectionPoint(cpIndex);
                    ConnectionPoint* connectionPoint = cpHandle.p;
                    if (isConnectionPointHidden(prop, nodeIndex, connectionPoint))
                        continue;

                    float radius = 0f;
                    int pxMin = 0;
                    // Small pipes use the small radius and minimum pixel size, normal and big ones
                    // the medium values; any other pipe type triggers the release assert.
                    switch (connectionPoint->pipeType)
                    {
                        case PipeType.Small:
                            radius = smallConnectionPointRadiusInMetres;
                            pxMin = smallConnectionPointMinRadiusInPx;
                            break;
                        case PipeType.Normal:
                        case PipeType.Big: // green override below, same radius/pxMin as Normal
                            radius = mediumConnectionPointRadiusInMetres;
                            pxMin = mediumConnectionPointMinRadiusInPx;
                            break;
                        default:
                            SUtil.ReleaseAssert(false, "");
                            break;
                    }

                    // The fixed fluid type sets the base colour and is also the colour the
                    // unsatisfied pulse below scales.
                    Vector3 fluidColor = FluidPrototypes.instance[connectionPoint->staticItemType].color;
                    Vector3 localPos = connectionPoint->getPosition(PiperMain.p.game.world);

                    Color color = new Color(fluidColor.x, fluidColor.y, fluidColor.z, 1f);
                    // Big pipes are green; outer intermediate points show their current fluid, or
                    // white when they are empty.
                    if (connectionPoint->pipeType == PipeType.Big)
                        color = Color.green;
                    else if (connectionPoint->connectionType == ConnectionPointType.HiddenIntermediateOuter)
                    {
                        if (connectionPoint->currentItemType == 0)
                            color = Color.white;
                        else
                        {
                            Vector3 innerColor = FluidPrototypes.instance[connectionPoint->currentItemType].color;
                            color = new Color(innerColor.x, innerColor.y, innerColor.z, 1f);
                        }
                    }

                    // upgrade-gated node that isn't satisfied: pulse its sphere in the fluid colour.
                    if (isUpgradeGatedNode(prop, nodeIndex) && !node->satisfied)
                    {
                        // Overrides every earlier choice, including green, with the fixed fluid
                        // colour scaled by the same pulse level that machines use.
                        float nodeMixwave = Mathf.Lerp(0.3f, 1.0f, 1.0f - mixwave);
                        color = new Color(fluidColor.x * nodeMixwave, fluidColor.y * nodeMixwave,
                            fluidColor.z * nodeMixwave, 1f);
                    }

                    Color32 color32 = color;
                    // Spheres are dimmed by whether their owning prop is selected, not the sphere
                    // itself.
                    if (dimming && !selection.props.Contains(prop->getHandleToSelf()))
                        color32 = PipeVisionSelection.dim(color32);

                    connectionPointSphereBatch.add(cpHandle, localPos, color32, radius, pxMin);
                }
            }
        }

        // Spheres are drawn here into the render buffer and depth, before either wireframe resolve
        // runs.
        connectionPointSphereBatch.end(context);
    }

    /// <summary>
    /// Ends, and so draws, the batches filled by renderPipesAndMachines; it must run after that
    /// pass has filled them.
    /// </summary>
    void drawWireframeIds(RasterGraphContext context)
    {
        context.cmd.SetViewProjectionMatrices(onTopViewMatrix, onTopProjectionMatrix);
        foreach (var entry in wireframeBatches) entry.Value.end(context);
        foreach (var entry in wireframeBoxBatches) entry.Value.end(context);
    }

    /// <summary>
    /// Draws the on-top batches and the player markers, which the resolve tests against the
    /// separate on-top depth.
    /// </summary>
    void drawOnTopWireframeIds(RasterGraphContext context)
    {
        context.cmd.SetViewProjectionMatrices(onTopViewMatrix, onTopProjectionMatrix);
        foreach (var entry in onTopWireframeBatches) entry.Value.end(context);
        foreach (var entry in onTopWireframeBoxBatches) entry.Value.end(context);
        playerMarkerBatch?.end(context);
    }

    /// <summary>
    /// Matches the nodes that isConnectionPointHidden hides on cauldrons and bio-vats before node 0
    /// is upgraded.
    /// </summary>
    static unsafe bool isUpgradeGatedNode(Prop* prop, int nodeIndex)
    {
        return (prop->prototypeId == PropPrototypeId.Cauldron ||
                prop->prototypeId == PropPrototypeId.BioVat) && nodeIndex > 0;
    }

    /// <summary>
    /// Big pipe splitters are always satisfied, research nodes use their own check, consolidators
    /// need any satisfied node, props without nodes count as satisfied, and all others go by node
    /// 0.
    /// </summary>
    static unsafe bool isPropSatisfied(Prop* prop)
    {
        if (prop->prototypeId == PropPrototypeId.BigPipeSplitter) return true;
        if (prop->prototypeId == PropPrototypeId.ResearchNode) return PropLogic.researchNodeSatisfied(prop);
        if (prop->prototypeId == PropPrototypeId.Consolidator)
        {
            // satisfied once any node is
            for (int i = 0; i < prop->nodeCount; i++)
                if (prop->getNode(i).p->satisfied) return true;
            return false;
        }
        if (prop->nodeCount == 0) return true;
        return prop->getNode(0).p->satisfied;
    }

    void requestReadback()
    {
        // Example: at 1920 by 1080 with a radius of 32, the centre is (960, 540) and the region
        // runs from x 944 to 976 and y 524 to 556, clamped to the screen edges.
        var centerPx = new Vector2Int(currentWidth, currentHeight) / 2;

        int l = Math.Max(centerPx.x - tooltipSelectRadiusPx / 2, 0);
        int r = Math.Min(centerPx.x + tooltipSelectRadiusPx / 2, currentWidth);
        int t = Math.Max(centerPx.y - tooltipSelectRadiusPx / 2, 0);
        int b = Math.Min(centerPx.y + tooltipSelectRadiusPx / 2, currentHeight);
        // snapshot the matching camera so pixelToWorld stays right for the in-flight request
        readbackLeft = l;
        readbackTop = t;
        readbackProjection = camera.projectionMatrix;
        readbackCameraToWorld = camera.transform.localToWorldMatrix;
        // Reads mip 0, one slice, of only that region; onReadbackComplete sees its width and
        // height and resolves pixels against the snapshot above.
        currentReadbackRequest = AsyncGPUReadback.Request(renderBufferRTHandle, 0, l, r - l, t, b - t, 0, 1, onReadbackComplete);
    }

    void markOnTopDepth(PassData data, RasterGraphContext context)
    {
        // Blits the on-top depth through the mark material while the pipes depth is bound as the
        // depth attachment.
        Blitter.BlitTexture(context.cmd, data.onTopDepth, new Vector4(1, 1, 0, 0), onTopDepthMarkMaterial, 0);
    }

    /// <summary>
    /// Holds the last request, so RecordRenderGraph and Dispose can wait on it before the buffer
    /// changes or is released.
    /// </summary>
    AsyncGPUReadbackRequest currentReadbackRequest;
    public void Dispose()
    {
        // The flag is set before waiting, so a callback that runs during the wait returns without
        // touching state that is being released.
        disposed = true;
        currentReadbackRequest.WaitForCompletion();

        renderBufferRTHandle?.Release();

        connectionPointSphereBatch.Dispose();
        wireframeResolve.Dispose();
        onTopWireframeResolve.Dispose();
        UnityEngine.Object.Destroy(resolveColorsMaterial);
        UnityEngine.Object.Destroy(onTopDepthMarkMaterial);
        playerMarkerBatch?.Dispose();
        foreach (var entry in onTopWireframeBatches) entry.Value.Dispose();
        foreach (var entry in onTopWireframeBoxBatches) entry.Value.Dispose();

        pipeLinesBatch.Dispose();
        scannerPointsBatch.Dispose();
        scannerPointsCompute.Dispose();
        scannerPointsPrebake.Dispose();
        foreach (var entry in wireframeBatches) entry.Value.Dispose();
        foreach (var entry in wireframeBoxBatches) entry.Value.Dispose();
    }

    /// <summary>
    /// Packing of w: the low 8 bits hold the object type and the upper 24 hold depth in steps of
    /// 1/16384 m, so the deepest value that can be encoded is about 1024 m.
    /// </summary>
    const int TypeBits = 8;
    const uint TypeMask = 255u;
    const uint PlayerObjectType = 4u;
    const float DepthStepsPerMetre = 16384f;
    /// <summary>
    /// Used as the default reveal depth; it is far beyond any encodable depth, so no pixel is
    /// skipped.
    /// </summary>
    public const float NoReveal = 1e9f;

    /// <summary>
    /// Set in each RecordRenderGraph before the pixel metrics are computed, since resToPx reads
    /// currentWidth.
    /// </summary>
    int currentWidth;
    int currentHeight;
    bool disposed;
    /// <summary>
    /// Snapshot taken when the readback is requested; pixelToWorld uses it when the result arrives.
    /// </summary>
    int readbackLeft;
    int readbackTop;
    Matrix4x4 readbackProjection;
    Matrix4x4 readbackCameraToWorld;
    int lineWidthInPx;
    int mediumConnectionPointMinRadiusInPx;
    float mediumConnectionPointRadiusInMetres;
    int smallConnectionPointMinRadiusInPx;
    float smallConnectionPointRadiusInMetres;
    int scannerPointSizeInPx;
    int tooltipSelectRadiusPx;
    static readonly Color32 outputReadyLineColor = new Color32(255, 200, 40, 255); // amber: output ready
    static readonly Color32 outputFullFillColor = new Color32(110, 78, 0, 255); // saturated amber-brown fill: output full

    /// <summary>
    /// Scales a pixel size given for a 3840-wide screen to the current width, rounding up and
    /// keeping at least min; for example 5 at 1920 wide gives ceil(2.5) = 3.
    /// </summary>
    int resToPx(int refValueAt4k, int min = 1)
    {
        return Math.Max(min, (int)Mathf.Ceil(refValueAt4k / 3840f * currentWidth));
    }

}
