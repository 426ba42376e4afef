using UnityEngine.UIElements;

// The box every tooltip body sits in, styled by .tooltip.
public class TooltipElement : VisualElement {
	public TooltipElement() {
		AddToClassList("tooltip");
	}
}
