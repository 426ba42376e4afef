using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// Tooltip body for a not-yet-built craft: its name, the research it needs, every item cost
// colored against the live inventory, and a summary of its fluid connections.
public class WorkshopTooltip : TooltipElement
{
    // Lock state classes toggled in ApplyState; kept in one place so clearing them is consistent.
    static readonly string[] StateClasses = {
        "workshop-locked", "workshop-affordable", "workshop-unaffordable", "workshop-already-built"
    };

    readonly ResearchRequiredElement _researchRequired;
    readonly Label _errorLabel;

    // The craft's own cost row plus every upgrade cost row, retained so ApplyState can recolor
    // them each time the inventory changes.
    ItemNeedElement _costNeed;
    int _costTotal;
    readonly List<(InventoryItemPrototypeId itemId, int count, ItemNeedElement element)> _upgradeNeeds = new();

    // Every detail element so a locked tooltip can be shrunk to just its research + error
    // in ApplyState.
    readonly List<VisualElement> _details = new();

    // see Create()
    readonly bool _hideDetailsWhenLocked;

    /// <summary>
    /// Private; callers go through Create.
    /// </summary>
    WorkshopTooltip(PropPrototypeId craftedId, List<ConnectionPointPrototype> fluidOverride,
            bool hideDetailsWhenLocked, byte upgradeMask)
    {
        _hideDetailsWhenLocked = hideDetailsWhenLocked;

        PropPrototype proto = PropPrototypes.instance[craftedId];

        // heading: the prop's name
        VisualElement headingRow = new VisualElement();
        headingRow.AddToClassList("workshop-heading-row");
        var heading = new Label { name = "heading", text = proto.name };
        heading.AddToClassList("hudtext-large");
        headingRow.Add(heading);
        Add(headingRow);

        // shown only while the craft is locked
        _researchRequired = new ResearchRequiredElement();
        // Stays hidden until ApplyState decides the lock state.
        _researchRequired.SetVisible(false);
        Add(_researchRequired);

        // not-affordable / already-built note, shared with the state classes below.
        _errorLabel = new Label { name = "workshop-error" };
        _errorLabel.AddToClassList("workshop-error-box");
        _errorLabel.AddToClassList("hudtext");
        Add(_errorLabel);

        // optional flavor description
        if (proto.description != null)
        {
            var desc = new Label { name = "description", text = proto.description };
            AddDetail(desc);
        }

        // One ItemNeedElement per cost: the row for the prop's own craft cost item is kept as
        // _costNeed, every other row is an upgrade need.  Every element is retained for
        // ApplyState's per-row coloring against live inventory.
        foreach ((InventoryItemPrototypeId itemId, int count) in PropLogic.copyCosts(craftedId, upgradeMask))
        {
            var need = new ItemNeedElement();
            need.AddToClassList("workshop-cost-need");
            need.SetItem(itemId, count);
            AddDetail(need);
            // The matching item counts as the craft cost only when craftCost is positive. If
            // several rows match, the last one wins. With no match, _costNeed stays null and
            // _costTotal stays 0.
            if (proto.craftCost > 0 && itemId == proto.craftCostItemId)
            {
                _costNeed = need;
                _costTotal = count;
            }
            else
            {
                _upgradeNeeds.Add((itemId, count, need));
            }
        }

        // Fluid input/output info: fluidOverride if set, else node 0's connections.
        AddFluidSection(proto, fluidOverride);
    }

    // The tooltip body for one craft.
    // hideDetailsWhenLocked shows only the name and the research-required note until the craft
    // is researched.
    // fluidOverride replaces proto.nodes[0].connections for the fluid section.  upgradeMask selects
    // the upgrades whose costs are listed.
    public static WorkshopTooltip Create(PropPrototypeId craftedId,
            List<ConnectionPointPrototype> fluidOverride = null, bool hideDetailsWhenLocked = false,
            byte upgradeMask = 0)
        => new WorkshopTooltip(craftedId, fluidOverride, hideDetailsWhenLocked, upgradeMask);

    void AddDetail(VisualElement element)
    {
        // Registering here is what lets ApplyState hide the element while locked; elements added
        // with plain Add stay visible.
        _details.Add(element);
        Add(element);
    }

    // Refresh the body against the world's current research + inventory.
    public void Update(PropPrototypeId craftedId, ResearchId enablingResearch, bool alreadyBuilt = false)
    {
        World world = PiperMain.p.game.world;
        bool researched = world.data.researchData.getUnlocked(enablingResearch);
        // Only the craft-cost item is counted here; ApplyState reads the upgrade items from the
        // world itself.
        int haveCostItem = world.data.inventory.getCount(PropPrototypes.instance[craftedId].craftCostItemId);
        ApplyState(craftedId, enablingResearch, researched, alreadyBuilt, haveCostItem);
    }

    // Paint the supplied lock / built / affordable state.
    public void ApplyState(PropPrototypeId craftedId, ResearchId enablingResearch,
            bool researched, bool alreadyBuilt, int haveCostItem)
    {
        PropPrototype proto = PropPrototypes.instance[craftedId];

        // Every cost row colors itself — the craft cost and each upgrade — and the first unmet
        // cost is the one named in the error note.
        bool affordable = haveCostItem >= _costTotal;
        // The craft cost is reported first. An upgrade replaces it only while nothing is unmet
        // yet, so the earliest unmet upgrade in list order is the one named.
        var firstUnmetItemId = proto.craftCostItemId;
        var firstUnmetCount = _costTotal;
        var firstUnmetHave = haveCostItem;
        _costNeed?.SetStatus(
            affordable ? $"Have {haveCostItem}" : $"{haveCostItem}/{_costTotal}", affordable);
        foreach ((InventoryItemPrototypeId itemId, int count, ItemNeedElement need) in _upgradeNeeds)
        {
            int have = PiperMain.p.game.world.data.inventory.getCount(itemId);
            bool met = have >= count;
            need.SetStatus(met ? $"Have {have}" : $"{have}/{count}", met);
            if (!met && affordable)
            {
                affordable = false;
                firstUnmetItemId = itemId;
                firstUnmetCount = count;
                firstUnmetHave = have;
            }
        }

        // clear every state class first, then reapply
        foreach (string stateClass in StateClasses)
            RemoveFromClassList(stateClass);

        _researchRequired.SetVisible(!researched);
        if (!researched)
            _researchRequired.SetResearch(enablingResearch);

        // Precedence: locked, then already built, then unaffordable, then affordable.
        if (!researched)
        {
            AddToClassList("workshop-locked");
            _errorLabel.text = "";     // the research-required note covers it
        }
        else if (alreadyBuilt)
        {
            AddToClassList("workshop-already-built");
            _errorLabel.text = "Already Built";
        }
        else if (!affordable)
        {
            AddToClassList("workshop-unaffordable");
            string missingItemName = InventoryItemPrototypes.instance[firstUnmetItemId].name;
            _errorLabel.text = $"Need {firstUnmetCount} {missingItemName} (have {firstUnmetHave})";
        }
        else
        {
            AddToClassList("workshop-affordable");
            _errorLabel.text = "";
        }
        // Hidden when empty, so no blank error box is drawn.
        _errorLabel.style.display = string.IsNullOrEmpty(_errorLabel.text) ? DisplayStyle.None : DisplayStyle.Flex;

        // locked tooltips show just the name, the research need, and the error — every detail row
        // (description, upgrade / cost rows, fluid section) stays hidden until the craft is researched
        DisplayStyle details = _hideDetailsWhenLocked && !researched ? DisplayStyle.None : DisplayStyle.Flex;
        foreach (VisualElement detail in _details)
            detail.style.display = details;
    }

    void AddFluidSection(PropPrototype proto, List<ConnectionPointPrototype> fluidOverride)
    {
        // A non-null override wins even when it is empty; an empty override suppresses the section
        // instead of falling back to node 0.
        List<ConnectionPointPrototype> connections = fluidOverride
            ?? (proto.nodes.Count > 0 ? proto.nodes[0].connections : null);
        if (connections == null || connections.Count == 0)
            return;

        // Aggregate connections by (fluidType, type).
        // Input and output are tracked separately so a prop with both gets both rows.
        var counts = new Dictionary<(FluidPrototypeId fluidType, ConnectionPointType type), int>();
        // Keeps rows in first-seen order, since Dictionary enumeration order is not guaranteed.
        var order = new List<(FluidPrototypeId fluidType, ConnectionPointType type)>();
        foreach (var conn in connections)
        {
            if (conn.staticItemType == FluidPrototypeId.None)
                continue;
            // Only Input and Output connections are counted.
            bool isInput = conn.connectionType == ConnectionPointType.Input;
            bool isOutput = conn.connectionType == ConnectionPointType.Output;
            if (!isInput && !isOutput)
                continue;
            var key = (conn.staticItemType, conn.connectionType);
            if (!counts.ContainsKey(key))
            {
                counts[key] = 0;
                order.Add((conn.staticItemType, conn.connectionType));
            }
            counts[key]++;
        }
        // If nothing was counted, the rule is not added either.
        if (order.Count == 0)
            return;

        // Horizontal rule, then one row per aggregated fluid.
        var rule = new VisualElement();
        rule.AddToClassList("tooltip-rule");
        AddDetail(rule);

        // Each row: count, fluid name, direction.
        foreach (var key in order)
        {
            FluidPrototypeId fluidType = key.fluidType;
            ConnectionPointType type = key.type;
            int count = counts[key];
            // Only Input and Output keys reach here, so anything that is not Input is Output.
            string noun = type == ConnectionPointType.Input ? "Input" : "Output";

            VisualElement row = new VisualElement();
            row.AddToClassList("workshop-fluid-item");
            AddDetail(row);

            // A finished row reads like "2x <fluid name> (Input)".
            var countLabel = new Label { text = $"{count}x " };
            countLabel.AddToClassList("hudtext");
            row.Add(countLabel);

            var fluidName = new FluidNameElement();
            fluidName.AddToClassList("hudtext");
            fluidName.SetFluid(fluidType);
            row.Add(fluidName);

            var directionLabel = new Label { text = $" ({noun})" };
            directionLabel.AddToClassList("hudtext");
            row.Add(directionLabel);
        }
    }
}
