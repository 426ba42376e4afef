/*
 * Builds a prop's tooltip. createTooltips adds the prototype name, then one row for each
 * connection point of each node that has a fixed fluid and is an Input or an Output, remembering
 * each row with its point. updateTooltips fills every remembered row with what currently flows
 * through its point, skipping points that no longer exist. Only the Normal tag produces anything.
 */
using System.Collections.Generic;
using UnityEngine.UIElements;

// A prop: its name, and one row per fluid connection of its nodes with what flows there.
public class PropTooltipProvider : TooltipProvider {
	readonly PropHandle handle;
	readonly List<(ConnectionPointHandle point, FluidNameElement fluid)> rows = new List<(ConnectionPointHandle, FluidNameElement)>();

	PropTooltipProvider(PropHandle handle) {
		this.handle = handle;
	}

	// null for a Null or stale handle
	public static TooltipProvider create(PropHandle handle) {
		return handle == null ? null : new PropTooltipProvider(handle);
	}

	public unsafe List<VisualElement> createTooltips(TooltipRequestTags requestedTags) {
		Prop* prop = PiperMain.p.game.world.tryGet(handle);
		if((requestedTags & TooltipRequestTags.Normal) == 0 || prop == null) return new List<VisualElement>();
		TooltipElement root = new TooltipElement();
		Label nameLabel = new Label { name = "prop-name", text = PropPrototypes.instance[prop->prototypeId].name };
		nameLabel.AddToClassList("hudtext-large");
		root.Add(nameLabel);
		// Cleared so a second createTooltips does not keep rows from the first.
		rows.Clear();
		for(int i = 0; i < prop->nodeCount; i++) {
			Node* node = prop->getNode(i).p;
			for(int j = 0; j < node->connectionPointCount; j++) {
				ConnectionPointHandle pointHandle = node->getConnectionPoint(j);
				ConnectionPoint* point = pointHandle.p;
				bool input = point->connectionType == ConnectionPointType.Input;
				// A point without a fixed fluid, or of any type other than Input and Output, gets
				// no row.
				if(point->staticItemType == FluidPrototypeId.None || (!input && point->connectionType != ConnectionPointType.Output)) continue;
				VisualElement row = new VisualElement();
				row.AddToClassList("tooltip-fluid-row");
				Label direction = new Label { text = input ? "Input: " : "Output: " };
				direction.AddToClassList("hudtext");
				row.Add(direction);
				FluidNameElement fluid = new FluidNameElement();
				fluid.AddToClassList("hudtext");
				row.Add(fluid);
				root.Add(row);
				rows.Add((pointHandle, fluid));
			}
		}
		updateTooltips(requestedTags);
		return new List<VisualElement> { root };
	}

	public unsafe void updateTooltips(TooltipRequestTags requestedTags) {
		if((requestedTags & TooltipRequestTags.Normal) == 0) return;
		foreach((ConnectionPointHandle pointHandle, FluidNameElement fluid) in rows) {
			ConnectionPoint* point = PiperMain.p.game.world.tryGet(pointHandle);
			// Shows the current fluid, not the fixed one used to choose the row.
			if(point != null) fluid.SetFluid(point->currentItemType);
		}
	}
}
