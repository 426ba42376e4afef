/*
 * Builds a tooltip for one connection point. createTooltips makes a box with the owning prop's
 * prototype name and a fluid element, and updateTooltips refreshes that element later. Both look
 * the point up again by handle each time, and both do nothing when the PipeConnection tag is
 * missing or the point is gone.
 */
using System.Collections.Generic;
using UnityEngine.UIElements;

// A connection point: the name of its prop and its fluid (the fixed one, else what flows through it).
public class ConnectionPointTooltipProvider : TooltipProvider {
	readonly ConnectionPointHandle handle;
	FluidNameElement fluidName;

	public ConnectionPointTooltipProvider(ConnectionPointHandle handle) {
		this.handle = handle;
	}

	public unsafe List<VisualElement> createTooltips(TooltipRequestTags requestedTags) {
		World world = PiperMain.p.game.world;
		ConnectionPoint* point = world.tryGet(handle);
		if((requestedTags & TooltipRequestTags.PipeConnection) == 0 || point == null) return new List<VisualElement>();
		TooltipElement root = new TooltipElement();
		// Goes from the point to its node and from the node to its prop; a missing prop leaves the
		// name empty.
		Prop* prop = world.tryGet(world.get(point->owner)->owner);
		Label nameLabel = new Label { name = "connection-point-prop", text = prop == null ? "" : PropPrototypes.instance[prop->prototypeId].name };
		nameLabel.AddToClassList("hudtext-large");
		root.Add(nameLabel);
		fluidName = new FluidNameElement { name = "connection-point-fluid" };
		fluidName.AddToClassList("hudtext");
		root.Add(fluidName);
		updateTooltips(requestedTags);
		return new List<VisualElement> { root };
	}

	public unsafe void updateTooltips(TooltipRequestTags requestedTags) {
		ConnectionPoint* point = PiperMain.p.game.world.tryGet(handle);
		if((requestedTags & TooltipRequestTags.PipeConnection) == 0 || fluidName == null || point == null) return;
		// A fixed fluid wins; only a point whose staticItemType is None shows what currently
		// flows.
		fluidName.SetFluid(point->staticItemType != FluidPrototypeId.None ? point->staticItemType : point->currentItemType);
	}
}
