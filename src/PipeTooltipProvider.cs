/*
 * Builds a tooltip for a pipe between two connection points. createTooltips makes the title, fluid
 * and length elements, and updateTooltips fills them and can be called again to refresh. Nothing
 * is shown unless the Pipe tag is requested.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// A pipe: "Pipe", the fluid in it (the current item of its ends) and its length.
public class PipeTooltipProvider : TooltipProvider {
	readonly ConnectionPair pair;
	FluidNameElement fluidName;
	Label lengthLabel;

	public PipeTooltipProvider(ConnectionPair pair) {
		this.pair = pair;
	}

	public List<VisualElement> createTooltips(TooltipRequestTags requestedTags) {
		if((requestedTags & TooltipRequestTags.Pipe) == 0) return new List<VisualElement>();
		TooltipElement root = new TooltipElement();
		Label title = new Label { text = "Pipe" };
		title.AddToClassList("hudtext-large");
		root.Add(title);
		fluidName = new FluidNameElement { name = "pipe-fluid" };
		fluidName.AddToClassList("hudtext");
		root.Add(fluidName);
		lengthLabel = new Label { name = "pipe-length" };
		lengthLabel.AddToClassList("hudtext");
		root.Add(lengthLabel);
		updateTooltips(requestedTags);
		return new List<VisualElement> { root };
	}

	public unsafe void updateTooltips(TooltipRequestTags requestedTags) {
		// fluidName is null until createTooltips has run, so an earlier update does nothing.
		if((requestedTags & TooltipRequestTags.Pipe) == 0 || fluidName == null) return;
		World world = PiperMain.p.game.world;
		ConnectionPoint* a = world.tryGet(pair.a);
		ConnectionPoint* b = world.tryGet(pair.b);
		if(a == null || b == null) return;
		// End a's current item shows unless it is None; otherwise end b's shows.
		fluidName.SetFluid(a->currentItemType != FluidPrototypeId.None ? a->currentItemType : b->currentItemType);
		// This is the straight distance between the ends to one decimal: 3.456 gives 3.5m.
		lengthLabel.text = $"{Vector3.Distance(a->getPosition(world), b->getPosition(world)):F1}m";
	}
}
