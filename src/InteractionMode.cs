using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UIElements;

// The plain default mode (mode 0); other modes derive from it.
public class InteractionMode : MonoBehaviour {
	public float interactDistance = 5f;

	public virtual ResearchId requiredResearch => ResearchId.Base;
	public GameHud gameHud => PiperMain.p.game.hud;

	public virtual string GetUIID() => "default-mode";
	public virtual string GetEnglishName() => "Default mode";

	// runs each frame while the mode is active and input is free; true when it used the frame's input
	public virtual bool ModeUpdate() {
		GetComponent<FirstPersonController>().updateRaycast();
		return false;
	}

	public virtual void ActivateMode() { }

	public virtual void DeactivateMode() { }

	// false: the mode has no tooltips of its own
	public virtual bool TryOverrideTooltips(out List<VisualElement> tooltips) {
		tooltips = null;
		return false;
	}
}
