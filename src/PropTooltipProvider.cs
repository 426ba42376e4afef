using System.Collections.Generic;
using UnityEngine.UIElements;

// A prop: its name, whether it is satisfied, and one row per fluid connection of its nodes.
public class PropTooltipProvider : TooltipProvider {
	readonly PropHandle handle;
	Label statusLabel;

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
		statusLabel = new Label { name = "prop-status" };
		statusLabel.AddToClassList("hudtext");
		root.Add(statusLabel);
		for(int i = 0; i < prop->nodeCount; i++) {
			Node* node = prop->getNode(i).p;
			for(int j = 0; j < node->connectionPointCount; j++) {
				ConnectionPoint* point = node->getConnectionPoint(j).p;
				bool input = point->connectionType == ConnectionPointType.Input;
				if(point->staticItemType == FluidPrototypeId.None || (!input && point->connectionType != ConnectionPointType.Output)) continue;
				VisualElement row = new VisualElement();
				row.AddToClassList("tooltip-fluid-row");
				Label direction = new Label { text = input ? "Input: " : "Output: " };
				direction.AddToClassList("hudtext");
				row.Add(direction);
				FluidNameElement fluid = new FluidNameElement();
				fluid.AddToClassList("hudtext");
				fluid.SetFluid(point->staticItemType);
				row.Add(fluid);
				root.Add(row);
			}
		}
		updateTooltips(requestedTags);
		return new List<VisualElement> { root };
	}

	public unsafe void updateTooltips(TooltipRequestTags requestedTags) {
		Prop* prop = PiperMain.p.game.world.tryGet(handle);
		if((requestedTags & TooltipRequestTags.Normal) == 0 || statusLabel == null || prop == null) return;
		bool satisfied = isSatisfied(prop);
		statusLabel.text = satisfied ? "Satisfied" : "Not satisfied";
		statusLabel.EnableInClassList("tooltip-unsatisfied", !satisfied);
	}

	// The pipe-vision rule: splitters always, research nodes by their research, consolidators by any node, others by node 0.
	static unsafe bool isSatisfied(Prop* prop) {
		if(prop->prototypeId == PropPrototypeId.BigPipeSplitter) return true;
		if(prop->prototypeId == PropPrototypeId.ResearchNode) return PropLogic.researchNodeSatisfied(prop);
		if(prop->prototypeId == PropPrototypeId.Consolidator) {
			for(int i = 0; i < prop->nodeCount; i++)
				if(prop->getNode(i).p->satisfied) return true;
			return false;
		}
		return prop->nodeCount == 0 || prop->getNode(0).p->satisfied;
	}
}
