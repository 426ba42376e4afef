/*
 * Holds the player's interaction modes and runs the current one each frame. The mode list is built
 * on first use, with the plain InteractionMode first. A number key switches modes only if the
 * current mode did not use the frame's input and the target mode's research is unlocked. After the
 * mode has run, its tooltips, or a shared empty list, are handed to the HUD.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UIElements;

// Keys: Alpha1 picks mode 0 (the default), Alpha2 mode 1, and so on.
public class InteractionModeSelector : MonoBehaviour {
	public bool interactionActive = true;
	InteractionMode[] modes;
	int current;
	List<VisualElement> shownTooltips;
	static readonly List<VisualElement> noTooltips = new List<VisualElement>();

	public InteractionMode currentMode => getModes()[current];

	InteractionMode[] getModes() {
		if(modes == null) {
			// OrderBy on a bool puts false first and is stable, so the exact InteractionMode type
			// gets index 0 and the others keep their component order.
			modes = GetComponents<InteractionMode>().OrderBy(m => m.GetType() != typeof(InteractionMode)).ToArray();
			current = 0;
			modes[0].ActivateMode();
		}
		return modes;
	}

	void Update() {
		if(!interactionActive) return;
		InteractionMode[] all = getModes();
		if(!all[current].ModeUpdate()) {
			for(int i = 0; i < all.Length && i < 9; i++) {
				if(Input.GetKeyDown(KeyCode.Alpha1 + i) && isUnlocked(all[i])) {
					SkipToMode(i);
					break;
				}
			}
		}
		List<VisualElement> tooltips = currentMode.TryOverrideTooltips(out List<VisualElement> own) ? own : noTooltips;
		// Compares references, so the HUD is rebuilt only when a different list object comes back.
		if(tooltips != shownTooltips) {
			shownTooltips = tooltips;
			PiperMain.p.game.hud.SetTooltips(tooltips);
		}
	}

	static bool isUnlocked(InteractionMode mode) {
		return PiperMain.p.game.world.data.researchData.getUnlocked(mode.requiredResearch);
	}

	public void ResetMode() {
		SkipToMode(0);
	}

	// switches without asking for research (respawn and the end sequence force the default mode)
	public void SkipToMode(int index) {
		InteractionMode[] all = getModes();
		// Selecting the current mode does nothing.
		if(index == current) return;
		InteractionMode old = all[current];
		current = index;
		old.DeactivateMode();
		all[index].ActivateMode();
	}
}
