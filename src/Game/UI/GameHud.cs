/*
 * Builds the HUD tree in code when it wakes, and hides the wake-up prompt, the pipe view and the
 * selection summary until they are asked for. Each public method shows, hides or fills one part;
 * visibility is set through style.display as Flex or None, which Scene.text reads. The root is
 * registered with UiSkins as the Hud surface, so a chosen skin's class goes on it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// The in-game HUD. Element names: "gameplay-hud" (holds "location" and "tooltips"),
// "wake-up-prompt", "pipe-view" (holds "teleport-prompt", "teleport-reason", "selection-summary").
public class GameHud : MonoBehaviour
{
	public UIDocument doc;
	public VisualElement root;
	public bool tooltipsEnabled = true;
	public float tooltipRange;
	VisualElement gameplayHud, tooltips, pipeView;
	Label location, wakeUpPrompt, teleportPrompt, teleportReason, selectionSummary;

	void Awake()
	{
		// Reuses a UIDocument already on the object and adds one only if there is none.
		doc = GetComponent<UIDocument>();
		if (doc == null)
		{
			doc = gameObject.AddComponent<UIDocument>();
		}
		root = doc.rootVisualElement;
		gameplayHud = add<VisualElement>(root, "gameplay-hud");
		location = add<Label>(gameplayHud, "location");
		tooltips = add<VisualElement>(gameplayHud, "tooltips");
		wakeUpPrompt = add<Label>(root, "wake-up-prompt");
		wakeUpPrompt.text = "Press " + TeleportEffectsDirector.confirmKey + " to wake up";
		pipeView = add<VisualElement>(root, "pipe-view");
		teleportPrompt = add<Label>(pipeView, "teleport-prompt");
		teleportReason = add<Label>(pipeView, "teleport-reason");
		selectionSummary = add<Label>(pipeView, "selection-summary");
		show(wakeUpPrompt, false);
		show(pipeView, false);
		show(selectionSummary, false);
		UiSkins.SetRoot(UiSurface.Hud, root);
	}

	static T add<T>(VisualElement parent, string name) where T : VisualElement, new()
	{
		T element = new T();
		element.name = name;
		parent.Add(element);
		return element;
	}

	static void show(VisualElement element, bool visible)
	{
		element.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
	}

	public void SetGameplayHudVisible(bool visible)
	{
		show(gameplayHud, visible);
	}

	public void ShowWakeUpPrompt()
	{
		show(wakeUpPrompt, true);
	}

	public void HideWakeUpPrompt()
	{
		show(wakeUpPrompt, false);
	}

	public void SetLocationName(string name)
	{
		location.text = name;
	}

	public void SetPipeViewActive(bool active)
	{
		show(pipeView, active);
		// Also toggles the pipe-view-active class on the root, so styles can react while the pipe
		// view is shown.
		root.EnableInClassList("pipe-view-active", active);
	}

	// whether looked-at things get tooltips, and from how far (metres)
	public void SetTooltipValues(bool enabled, float range)
	{
		tooltipsEnabled = enabled;
		tooltipRange = range;
		show(tooltips, enabled);
	}

	public void SetTooltips(List<VisualElement> elements)
	{
		// Replaces every tooltip; an empty list leaves the area empty.
		tooltips.Clear();
		foreach (VisualElement element in elements)
		{
			tooltips.Add(element);
		}
	}

	public void ChangePipeViewTeleportPrompt(string label, bool enabled, string reason)
	{
		teleportPrompt.text = label;
		teleportPrompt.EnableInClassList("disabled", !enabled);
		teleportReason.text = reason;
		// The reason line is hidden when the reason is null or empty.
		show(teleportReason, !string.IsNullOrEmpty(reason));
	}

	// null hides the summary
	public void SetPipeViewSelectionSummary(List<string> lines)
	{
		show(selectionSummary, lines != null);
		// Lines are joined with newlines; null both hides the summary and clears its text.
		selectionSummary.text = lines == null ? "" : string.Join("\n", lines);
	}
}
