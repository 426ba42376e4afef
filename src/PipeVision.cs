/*
 * Turns the attached camera into a dedicated pipe-vision view. While enabled, it blanks the
 * camera's normal output (no culling layers, solid black clear) and enqueues its own render pass
 * into that camera's renderer each time the pipeline begins rendering it. The pass is created on
 * first enable, kept across disable and enable, refreshed every frame and disposed on destroy.
 * Disabling puts back the saved camera settings.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.Splines;

public class PipeVision : MonoBehaviour {
	public Mesh playerMarkerMesh;

	public PipeVisionRenderPass renderPass { get; private set; }
	Camera thisCamera;
	int savedCullingMask;
	CameraClearFlags savedClearFlags;
	Color savedBackgroundColor;

	public void OnEnable() {
		// Creating the pass only when null lets a re-enable reuse the existing pass and its data.
		if (renderPass == null) {
			renderPass = new PipeVisionRenderPass();

			if (playerMarkerMesh != null) renderPass.setPlayerMarkerMesh(playerMarkerMesh);
		}

		thisCamera = GetComponent<Camera>();

		RenderPipelineManager.beginCameraRendering += InjectRenderPass;

		// Save current camera state.
		savedCullingMask = thisCamera.cullingMask;
		savedClearFlags = thisCamera.clearFlags;
		savedBackgroundColor = thisCamera.backgroundColor;

		// Set camera to render nothing by default
		thisCamera.cullingMask = 0;
		thisCamera.clearFlags = CameraClearFlags.SolidColor;
		thisCamera.backgroundColor = Color.black;
	}

	void Update() {
		renderPass.updateScannerPointsBake();
	}

	private void OnDisable() {
		RenderPipelineManager.beginCameraRendering -= InjectRenderPass;

		// Restore camera state.
		thisCamera.cullingMask = savedCullingMask;
		thisCamera.clearFlags = savedClearFlags;
		thisCamera.backgroundColor = savedBackgroundColor;
	}

	void OnDestroy() {
		renderPass?.Dispose();
    }

    void InjectRenderPass(ScriptableRenderContext context, Camera camera) {
		// Every camera raises this callback, so the check keeps the pass out of other cameras'
		// renderers.
		if(camera == thisCamera) {
			camera.GetUniversalAdditionalCameraData().scriptableRenderer.EnqueuePass(renderPass);
		}
	}
}
