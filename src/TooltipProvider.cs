using System.Collections.Generic;
using UnityEngine.UIElements;

// Builds the tooltips for one looked-at thing (empty unless its tag is requested), then refreshes them each frame.
public interface TooltipProvider {
	/// <summary>
	/// May return an empty list when none of its tags is requested.
	/// </summary>
	List<VisualElement> createTooltips(TooltipRequestTags requestedTags);
	/// <summary>
	/// Refreshes the elements that createTooltips built, in place.
	/// </summary>
	void updateTooltips(TooltipRequestTags requestedTags);
}
