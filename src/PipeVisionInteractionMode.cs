/*
 * Runs the pipe-vision interaction mode for the first-person controller. Activation starts a short
 * eye-close fade. When the fade ends, the mode turns on the pipe-vision camera, swaps the HUD
 * skins and starts a reveal whose depth grows until the camera's far clip plane. Once the reveal
 * is deep enough, the controller eases up to an overhead view behind the player. Each ModeUpdate
 * handles selection clicks, shift-click teleports and right-click jumps, while Update moves the
 * controller along any running zoom. DeactivateMode undoes the camera, skin, HUD, view-angle,
 * position and noclip changes.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UIElements;

public class PipeVisionInteractionMode : InteractionMode {
	/// <summary>
	/// Waiting is set when the fade ends, Running once the reveal passes zoomOutStartRevealDepth,
	/// Done when the ease finishes or a movement key interrupts it.
	/// </summary>
	enum ZoomOutState { Waiting, Running, Done }
	ZoomOutState zoomOutState = ZoomOutState.Done;

	enum Phase { FadingOut, Revealing, Done }
	Phase phase = Phase.Done;

	public override ResearchId requiredResearch => ResearchId.PipeVision;

	public override string GetUIID() => ("pipevision-mode");
	public override string GetEnglishName() => "Pipe-Vision mode";

	PipeVision pipeVision;
	/// <summary>
	/// Saved in ActivateMode, which forces noclip on, and restored in DeactivateMode.
	/// </summary>
	bool noclipWasOn;
	const float fadeOutSeconds = 0.2f;
	const float revealSpeed = 33.333336f;
	const float entryCameraHeight = 8f;
	const float entryCameraDistanceBehind = 5f;
	const float playerHeadHeight = 1.8f;
	const float entryLookAboveHead = 3f;
	const float zoomOutStartRevealDepth = 10f;  // start easing out once the reveal reaches 10 m
	const float zoomOutSeconds = 1f;
	float zoomOutElapsed = 0f;
	Vector3 entryControllerPosition;
	Vector3 targetControllerPosition;
	/// <summary>
	/// totalViewDelta is the full rotation from the pre-entry angles to the overhead angles, and
	/// appliedViewDelta is the part already added. Each frame adds only the difference, so mouse
	/// look done during the ease is kept.
	/// </summary>
	Vector2 totalViewDelta;
	Vector2 appliedViewDelta;
	Vector2 viewAnglesBeforeEntry;
	bool viewMoved = false;
	float phaseElapsed = 0f;

	/// <summary>
	/// Runs the overhead ease once the reveal reaches 10 m. Position follows a SmoothStep curve
	/// over one second; at 0.5 s the amount is 0.5, so the controller is halfway between its entry
	/// and target positions. Any movement key stops the ease where it is, leaving control to the
	/// player.
	/// </summary>
	void updateZoomOut() {
		if(zoomOutState == ZoomOutState.Waiting && phase == Phase.Revealing && pipeVision.renderPass.revealDepth >= zoomOutStartRevealDepth) {
			zoomOutState = ZoomOutState.Running;
			zoomOutElapsed = 0f;
		}
		if(zoomOutState != ZoomOutState.Running) return;
		if(Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.Space) || Input.GetKey(KeyCode.LeftShift)) {
			zoomOutState = ZoomOutState.Done;
			return;
		}
		zoomOutElapsed += Time.deltaTime;
		float amount = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(zoomOutElapsed / zoomOutSeconds));
		FirstPersonController controller = GetComponent<FirstPersonController>();
		controller.transform.position = Vector3.Lerp(entryControllerPosition, targetControllerPosition, amount);
		Vector2 desiredDelta = totalViewDelta * amount;
		controller.viewAngles += desiredDelta - appliedViewDelta;
		appliedViewDelta = desiredDelta;
		if(zoomOutElapsed >= zoomOutSeconds) {
			zoomOutState = ZoomOutState.Done;
        }
	}

	void updateEntrySequence() {
		if(phase == Phase.FadingOut) {
			phaseElapsed += Time.deltaTime;
			// The eye-close ramps linearly over 0.2 s, for example 0.5 after 0.1 s.
			PiperMain.p.game.screenEffects.SetEyeCloseIntensity(phaseElapsed / fadeOutSeconds);
			if(phaseElapsed >= fadeOutSeconds) {
				FirstPersonController controller = GetComponent<FirstPersonController>();
				viewAnglesBeforeEntry = controller.viewAngles;
				viewMoved = true;
				entryControllerPosition = controller.transform.position;
                // Produces a controller position 8 m above and 5 m behind the fake position,
                // looking at a point 4.8 m above it (1.8 + 3), and the view angles for that pose.
                controller.computeLookDownAtFromBehind(
					playerPosition: controller.fakePosition,
					height: entryCameraHeight,
					distanceBehind: entryCameraDistanceBehind,
					lookTarget: controller.fakePosition + Vector3.up * (playerHeadHeight + entryLookAboveHead),
					controllerPosition: out targetControllerPosition,
					angles: out Vector2 viewAngles);
				totalViewDelta = viewAngles - viewAnglesBeforeEntry;
				appliedViewDelta = Vector2.zero;
				zoomOutState = ZoomOutState.Waiting;
                pipeVision.enabled = true;
				// Depth 0 starts the reveal from the eye and also arms the zoom-out check in
				// updateZoomOut.
				pipeVision.renderPass.revealDepth = 0f;
				SwapToPipeViewSkins();
				gameHud.SetPipeViewActive(true);
				gameHud.SetTooltipValues(true, interactDistance);
				PiperMain.p.game.screenEffects.SetEyeCloseIntensity(0f);
				phase = Phase.Revealing;
			}
		}

		updateZoomOut();

		if(phase == Phase.Revealing) {
			float revealDepth = pipeVision.renderPass.revealDepth;
			// Below 100 m the scale is 1. Beyond that the growth rate rises with depth, so at 300
			// m it is three times revealSpeed.
			float revealSpeedScale = Mathf.Max(1f, revealDepth / 100f);
			float nextRevealDepth = revealDepth + revealSpeed * revealSpeedScale * Time.deltaTime;
			if(nextRevealDepth >= pipeVision.GetComponent<Camera>().farClipPlane) {
				// NoReveal marks the reveal as finished, and the phase ends so the depth stops
				// advancing.
				nextRevealDepth = PipeVisionRenderPass.NoReveal;
				phase = Phase.Done;
            }
			pipeVision.renderPass.revealDepth = nextRevealDepth;
        }
	}

	const float jumpToPropDistance = 10f;
	/// <summary>
	/// About 77.8 m/s, shared by right-click jumps and teleport zooms.
	/// </summary>
	const float jumpToPropSpeed = 100f * 7f / 9f;
	readonly PipeVisionSelection summarySelection = new PipeVisionSelection();
	readonly List<string> summaryLines = new List<string>();
	PropHandle summaryProp = PropHandle.Null;
	ConnectionPair summaryPipe = ConnectionPair.Null;

	/// <summary>
	/// Returns true only when a right-click jump starts. During the fade no input is handled.
	/// </summary>
	public override bool ModeUpdate() {
		base.ModeUpdate();
		updateEntrySequence();
		if(phase == Phase.FadingOut) {
			return false;
		}
		PipeVisionRenderPass renderPass = pipeVision.renderPass;
		bool shiftHeld = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

		updatePrompts(renderPass, shiftHeld);
		updateSelectionSummary(renderPass);

		if(shiftHeld && InputFixed.GetMouseButtonDown(0)) {
			if(!zooming) {
				tryTeleportToPad(renderPass);
			}
		} else if(InputFixed.GetMouseButtonDown(0)) {
			if(renderPass.lookingAtProp != null) {
				renderPass.selectedProp = renderPass.lookingAtProp;
				renderPass.selectedPipe = ConnectionPair.Null;
			} else if(renderPass.lookingAtConnectionPoint != null) {
				unsafe {
					// Connection point to owning node, then node to owning prop.
					renderPass.selectedProp = renderPass.lookingAtConnectionPoint.p->owner.p->owner;
				}
				renderPass.selectedPipe = ConnectionPair.Null;
			} else if(renderPass.lookingAtPipe.a != null && renderPass.lookingAtPipe.b != null) {
				renderPass.selectedProp = PropHandle.Null;
				renderPass.selectedPipe = renderPass.lookingAtPipe;
			} else if(renderPass.lookingAtPlayerIndex < 0) {
				renderPass.selectedProp = PropHandle.Null;
				renderPass.selectedPipe = ConnectionPair.Null;
			}
        }

		bool looking = renderPass.lookingAtProp != null
			|| renderPass.lookingAtConnectionPoint != null
			|| renderPass.lookingAtPlayerIndex >= 0
			|| (renderPass.lookingAtPipe.a != null && renderPass.lookingAtPipe.b != null);
		if(!zooming && looking && InputFixed.GetMouseButtonDown(1)) {
			unsafe {
				FirstPersonController controller = GetComponent<FirstPersonController>();
				Vector3 eye = controller.characterCamera.transform.position;
				Vector3 toTarget = renderPass.lookingAtWorldPos - eye;
				float distanceToTarget = toTarget.magnitude;
				// Only targets farther than 10 m start a jump, which stops 10 m short. For a
				// target 40 m away, the controller moves 30 m in 30 / 77.8 ≈ 0.39 s along the
				// eye-to-target direction.
				if(distanceToTarget > jumpToPropDistance) {
					zoomStart = controller.transform.position;
					zoomEnd = zoomStart + (toTarget / distanceToTarget) * (distanceToTarget - jumpToPropDistance);
					zoomDuration = (distanceToTarget - jumpToPropDistance) / jumpToPropSpeed;
					zoomElapsed = 0f;
					zooming = true;
					return true;
				}
			}
		}
		return false;
	}

	const TooltipRequestTags pipeVisionTags = TooltipRequestTags.Normal | TooltipRequestTags.PipeConnection | TooltipRequestTags.Pipe;
	TooltipProvider currentProvider;
	List<VisualElement> currentTooltips = new List<VisualElement>();
	/// <summary>
	/// Cache of the last looked-at targets; tooltips are rebuilt only when one of these changes.
	/// </summary>
	ConnectionPair previousLookingAtPipe;
	PropHandle previousLookingAtProp;
	ConnectionPointHandle previousLookingAtConnectionPoint;
	int previousLookingAtPlayerIndex = -1;

	readonly Dictionary<UiSurface, UiSkin> previousSkins = new Dictionary<UiSurface, UiSkin>();
	bool skinsSwapped = false;
	static readonly UiSurface[] pipeViewSurfaces = { UiSurface.Hud, UiSurface.EscapeMenu };

	/// <summary>
	/// Always overrides the tooltips. During the fade it returns the last list unchanged; otherwise
	/// it rebuilds on a target change and refreshes the current provider every call.
	/// </summary>
	public override bool TryOverrideTooltips(out List<VisualElement> tooltips) {
		if(phase == Phase.FadingOut) {
			tooltips = currentTooltips;
			return true;
        }
		if(previousLookingAtPipe != pipeVision.renderPass.lookingAtPipe
				|| previousLookingAtProp != pipeVision.renderPass.lookingAtProp
				|| previousLookingAtConnectionPoint != pipeVision.renderPass.lookingAtConnectionPoint
				|| previousLookingAtPlayerIndex != pipeVision.renderPass.lookingAtPlayerIndex) {
			previousLookingAtPipe = pipeVision.renderPass.lookingAtPipe;
			previousLookingAtProp = pipeVision.renderPass.lookingAtProp;
			previousLookingAtPlayerIndex = pipeVision.renderPass.lookingAtPlayerIndex;
			previousLookingAtConnectionPoint = pipeVision.renderPass.lookingAtConnectionPoint;
			currentProvider = ResolveCurrentProvider();
			currentTooltips = currentProvider?.createTooltips(pipeVisionTags) ?? new List<VisualElement>();
		}
		currentProvider?.updateTooltips(pipeVisionTags);
		tooltips = currentTooltips;
		return true;
	}

	TooltipProvider ResolveCurrentProvider() {
		// Resolution order is pipe, prop, connection point, then player; null yields an empty
		// tooltip list.
		if(previousLookingAtPipe.a != null && previousLookingAtPipe.b != null) return new PipeTooltipProvider(previousLookingAtPipe);
		if(previousLookingAtProp != null) return PropTooltipProvider.create(previousLookingAtProp);
		if(previousLookingAtConnectionPoint != null) return new ConnectionPointTooltipProvider(previousLookingAtConnectionPoint);
		if(previousLookingAtPlayerIndex >= 0) return new PlayerTooltipProvider(previousLookingAtPlayerIndex);
		return null;
	}
	/// <summary>
	/// Shows the player's name only when Normal tooltips are requested. The name is built once at
	/// creation, so updates do nothing.
	/// </summary>
	private class PlayerTooltipProvider : TooltipProvider {
		readonly int playerIndex;

		public PlayerTooltipProvider(int playerIndex) {
			this.playerIndex = playerIndex;
		}
		public List<VisualElement> createTooltips(TooltipRequestTags requestedTags) {
			if((requestedTags & TooltipRequestTags.Normal) == 0) return new List<VisualElement>();
			TooltipElement root = new TooltipElement();
			Label nameLabel = new Label(); nameLabel.text="PLAYER: "+PiperMain.p.game.world.data.players.get(playerIndex).getName();
			nameLabel.AddToClassList("hudtext-large");
			root.Add(nameLabel);
			return new List<VisualElement> { root };
		}
		public void updateTooltips(TooltipRequestTags requestedTags) { }
	}

	void SwapToPipeViewSkins() {
		// The flag keeps a second call from recording the pipe-view skin as the "previous" one. If
		// the named skin can't be loaded, that surface keeps its current skin.
		if(skinsSwapped) return;
		skinsSwapped = true;
		foreach(UiSurface surface in pipeViewSurfaces) {
			previousSkins[surface] = UiSkins.Chosen(surface);
			UiSkin skin = UiSkins.Load(surface, "HornetGreen");
			if(skin != null) UiSkins.SetSkin(surface, skin);
		}
	}

	void RestoreSkins() {
		if(!skinsSwapped) return;
		skinsSwapped = false;
		foreach(UiSurface surface in pipeViewSurfaces) {
			UiSkin previous = previousSkins[surface];
			// A null saved skin means none was chosen, so the surface is reset to its default.
			if(previous != null) UiSkins.SetSkin(surface, previous);
			else UiSkins.ResetSkin(surface);
		}
	}

	void OnDestroy() {
		// Puts the skins back if the object is destroyed while the mode is still active.
		RestoreSkins();
	}

	/// <summary>
	/// While zooming, the prompt is cleared. Otherwise it is disabled with a reason unless a ready
	/// pad or cryopod is in view.
	/// </summary>
	unsafe void updatePrompts(PipeVisionRenderPass renderPass, bool shiftHeld) {
		if(zooming) {
			gameHud.ChangePipeViewTeleportPrompt("", true, "");
			return;
		}
		Prop* prop = getLookedAtPad(renderPass);
		if(prop == null) {
            gameHud.ChangePipeViewTeleportPrompt("Teleport", false, "Aim at a teleport pad or cryopod");
            return;
        }
		if(!isTeleportReady(prop)) {
            gameHud.ChangePipeViewTeleportPrompt("Teleport", false, "Missing fluid input");
            return;
        }
		gameHud.ChangePipeViewTeleportPrompt("Teleport", true, "");
	}

	/// <summary>
	/// Accepts either a looked-at prop or the prop owning a looked-at connection point, and returns
	/// it only if it is a teleport pad or cryopod.
	/// </summary>
	static unsafe Prop* getLookedAtPad(PipeVisionRenderPass renderPass) {
		PropHandle propHandle = renderPass.lookingAtProp;
		if(propHandle == null && renderPass.lookingAtConnectionPoint != null) {
			propHandle = renderPass.lookingAtConnectionPoint.p->owner.p->owner;
		}
		Prop* prop = PiperMain.p.game.world.tryGet(propHandle);
		if(prop == null || (prop->prototypeId != PropPrototypeId.TeleportPad && prop->prototypeId != PropPrototypeId.Cryopod)) {
			return null;
		}
		return prop;
	}

	static unsafe bool isTeleportReady(Prop* prop) {
		// Cryopods are always ready; pads need their first node satisfied.
		if(prop->prototypeId == PropPrototypeId.Cryopod) return true;
		return prop->getNode(0).p->satisfied;
	}

	const float selectionSummaryRefreshSeconds = 1f;
	bool summaryShown = false;
	float summaryNextRefreshTime = 0f;

	/// <summary>
	/// A selected prop takes precedence over a selected pipe. While the selection is unchanged, the
	/// summary is rebuilt at most once per second of unscaled time.
	/// </summary>
	unsafe void updateSelectionSummary(PipeVisionRenderPass renderPass) {
		World world = PiperMain.p.game.world;
		PropHandle selectedProp = renderPass.selectedProp;
		ConnectionPair selectedPipe = renderPass.selectedPipe;
		bool propSelected = world.tryGet(selectedProp) != null;
		bool pipeSelected = !propSelected && selectedPipe.a != null && selectedPipe.b != null;
		if(!propSelected && !pipeSelected) {
			hideSelectionSummary();
			return;
		}
		if(summaryShown && summaryProp == selectedProp && summaryPipe == selectedPipe && Time.unscaledTime < summaryNextRefreshTime) return;

		summaryShown = true;
		summaryProp = selectedProp;
		summaryPipe = selectedPipe;
		summaryNextRefreshTime = Time.unscaledTime + selectionSummaryRefreshSeconds;
		if(propSelected) summarySelection.computeFromProp(world, selectedProp);
		else summarySelection.computeFromPipe(world, selectedPipe);

		// summary building

		float totalPipeLengthMeters = 0f;
		// Sums straight-line distances between each pipe's endpoints and skips hidden inner
		// segments. Pairs whose points no longer exist are skipped.
		foreach(ConnectionPair pair in summarySelection.pipes) {
			ConnectionPoint* pointA = world.tryGet(pair.a);
			ConnectionPoint* pointB = world.tryGet(pair.b);
			if(pointA == null || pointB == null) continue;
			if(pointA->connectionType == ConnectionPointType.HiddenIntermediateInner || pointB->connectionType == ConnectionPointType.HiddenIntermediateInner) continue;
			totalPipeLengthMeters += Vector3.Distance(pointA->getPosition(world), pointB->getPosition(world));
		}

		Dictionary<PropPrototypeId, int> propCounts = new Dictionary<PropPrototypeId, int>();
		foreach(PropHandle handle in summarySelection.props) {
			Prop* prop = world.tryGet(handle);
			// Intermediate pipe spheres and spectator-owned props are left out of the counts.
			if(prop == null || prop->prototypeId == PropPrototypeId.IntermediatePipeSphere || prop->slabHeader.playerIndex == Constants.SPECTATOR_PLAYER_INDEX) continue;
			propCounts.TryGetValue(prop->prototypeId, out int count);
			propCounts[prop->prototypeId] = count + 1;
		}

		List<KeyValuePair<PropPrototypeId, int>> sortedCounts = new List<KeyValuePair<PropPrototypeId, int>>(propCounts);
		// Orders by count descending, with ties broken by prototype id ascending. For example, 3
		// pumps, 5 tanks and 3 valves sort as tanks, then pumps and valves in id order.
		sortedCounts.Sort((x, y) => x.Value == y.Value ? x.Key.CompareTo(y.Key) : y.Value.CompareTo(x.Value));

		summaryLines.Clear();
		summaryLines.Add($"{totalPipeLengthMeters:F1}m of pipe");
		foreach(KeyValuePair<PropPrototypeId, int> entry in sortedCounts) {
			string name = PropPrototypes.instance[entry.Key].name;
			// Falls back to the enum name when the prototype has no display name.
			summaryLines.Add($"{entry.Value} {(string.IsNullOrEmpty(name) ? entry.Key.ToString() : name)}");
		}
		gameHud.SetPipeViewSelectionSummary(summaryLines);
	}

	void hideSelectionSummary() {
		// Returns early if already hidden, so it can be called every frame without repeated HUD
		// updates.
		if(!summaryShown) return;
		summaryShown = false;
		summaryProp = PropHandle.Null;
		summaryPipe = ConnectionPair.Null;
		gameHud.SetPipeViewSelectionSummary(null);
	}

	//---------------------------
	// teleport zoom
	//---------------------------

	bool zooming = false;
	Vector3 zoomStart;
	Vector3 zoomEnd;
	float zoomDuration;
	float zoomElapsed;
	/// <summary>
	/// Called once when a teleport zoom ends. Right-click jumps leave it null.
	/// </summary>
	Action zoomOnComplete;

	unsafe void tryTeleportToPad(PipeVisionRenderPass renderPass) {
		Prop* prop = getLookedAtPad(renderPass);
		if(prop == null || !isTeleportReady(prop)) return;
		Vector3 target = getTeleportTarget(prop);

		// The spawn point is queued before the zoom starts, so it is set even if the zoom is later
		// cancelled by DeactivateMode.
		PiperMain.p.game.inputActionManager.add(new SetSpawnPointData() { prop = new PropNetworkIdentifier(prop) });
			
		FirstPersonController controller = GetComponent<FirstPersonController>();
		Vector3 start = controller.transform.position;
		float distance = (target - start).magnitude;

		// Setting fakePosition to the arrival point makes the respawn, and DeactivateMode's
		// returnToFakePosition, land at the pad instead of the pre-entry spot.
		zoomOnComplete = () => {
			controller.fakePosition = controller.transform.position;
			controller.respawnWithWakeupEffect(null);
		};

		// A target under 1 cm away completes at once instead of running a near-zero-length zoom.
		if(distance < 0.01f) {
			zoomOnComplete();
			zoomOnComplete = null;
			return;
		}

		zoomStart = start;
		zoomEnd = target;
		zoomDuration = distance / jumpToPropSpeed;
		zoomElapsed = 0f;
		zooming = true;
	}

	public static unsafe Vector3 getTeleportTarget(Prop* prop) {
		if(prop->prototypeId != PropPrototypeId.Cryopod) return TeleportPadBehavior.getTargetPoint(prop);
		return CryopodBehaviour.getTargetPoint(prop);
	}

	/// <summary>
	/// Drives both jump and teleport zooms. The callback is cleared before it runs, so it fires
	/// only once.
	/// </summary>
	void Update() {
		if(!zooming) return;
		zoomElapsed += Time.deltaTime;
		float t = Mathf.Clamp01(zoomElapsed / zoomDuration);
		GetComponent<FirstPersonController>().transform.position = Vector3.Lerp(zoomStart, zoomEnd, Sigmoid(t));
		if(t >= 1f) {
			zooming = false;
			Action callback = zoomOnComplete;
			zoomOnComplete = null;
			callback?.Invoke();
		}
	}

	static float Sigmoid(float t) {
		// evaluating at 0 to get the value of t at fraction 0, and 1 for fraction 1, so the output can be normalized
		static float Raw(float x) =>  1f / (1f + Mathf.Exp(-10f * (x - 0.5f)));
		// Raw(0) ≈ 0.0067 and Raw(1) ≈ 0.9933, so after normalising, t = 0 gives 0, t = 1 gives 1,
		// and t = 0.5 gives 0.5.
		float minimum = Raw(0f);
		return (Raw(t) - minimum) / (Raw(1f) - minimum);
	}

	public override void ActivateMode() {
		base.ActivateMode();
		// Includes inactive objects because the PipeVision component stays disabled until the fade
		// ends.
		pipeVision = FindFirstObjectByType<PipeVision>(FindObjectsInactive.Include);
		phase = Phase.FadingOut;
		phaseElapsed = 0f;

		FirstPersonController controller = GetComponent<FirstPersonController>();
		// Records the current position as the return point used by DeactivateMode.
		controller.fakePosition = transform.position;
		noclipWasOn = controller.noclip;
		controller.noclip = true;
    }
	public override void DeactivateMode() {
		base.DeactivateMode();
		gameHud.ChangePipeViewTeleportPrompt("", true, "");
		hideSelectionSummary();
		zooming = false;
		zoomOnComplete = null;
		phase = Phase.Done;
		zoomOutState = ZoomOutState.Done;
		PiperMain.p.game.screenEffects.SetEyeCloseIntensity(0f);
		// Clearing the selection and reveal here stops a later activation from starting with stale
		// state.
		if(pipeVision.renderPass != null) {
			pipeVision.renderPass.selectedProp = PropHandle.Null;
			pipeVision.renderPass.selectedPipe = ConnectionPair.Null;
            pipeVision.renderPass.revealDepth = PipeVisionRenderPass.NoReveal;
        }
		Shader.SetGlobalFloat("_PipeVisionDim", 0f);
		pipeVision.enabled = false;
		RestoreSkins();
		gameHud.SetPipeViewActive(false);
		FirstPersonController controller = GetComponent<FirstPersonController>();
		// Angles are restored only if the fade completed and actually moved the view.
		if(viewMoved) {
			controller.viewAngles = viewAnglesBeforeEntry;
			viewMoved = false;
		}
		controller.returnToFakePosition();
		GetComponent<FirstPersonController>().noclip = noclipWasOn;
	}
}
