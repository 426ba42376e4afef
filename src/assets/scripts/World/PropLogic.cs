using System.Collections.Generic;
using UnityEngine;

public static unsafe class PropLogic
{
    // Output can be collected while the prop holds any; it is full at its prototype's outputCapacity.
    public static bool hasCollectableOutput(Prop* prop, out bool outputIsFull)
    {
        int capacity = PropPrototypes.instance[prop->prototypeId].outputCapacity;
        outputIsFull = capacity > 0 && prop->storedOutput >= capacity;
        return capacity > 0 && prop->storedOutput > 0;
    }

    // Satisfied when every node that takes a fluid (a point not None) is satisfied, and there is one.
    public static bool researchNodeSatisfied(Prop* prop)
    {
        bool any = false;
        for (int i = 0; i < prop->nodeCount; i++)
        {
            Node* node = prop->getNode(i).p;
            bool takesFluid = false;
            for (int j = 0; j < node->connectionPointCount; j++)
                takesFluid |= node->getConnectionPoint(j).p->staticItemType != FluidPrototypeId.None;
            if (takesFluid && !node->satisfied) return false;
            any |= takesFluid;
        }
        return any;
    }

    // The level's progress over its effortRequired, 0..1; 1 once all levels are open.
    public static float GetAccessServerCompletion(World world, Prop* prop)
    {
        SectorId sector = prop->data.accessServer.sector;
        int level = world.getSectorAccessLevel(sector);
        if (level >= Constants.ACCESS_LEVELS) return 1f;
        return Mathf.Clamp01(prop->data.accessServer.progress / Constants.accessServerLevelConfigs[(sbyte)sector][level].effortRequired);
    }

    // The work left over the applied effort (at most effortCap); infinite below minEffort, 0 once all levels are open.
    public static float GetSecondsUntilNextAccessLevel(World world, Prop* prop)
    {
        AccessServerData server = prop->data.accessServer;
        int level = world.getSectorAccessLevel(server.sector);
        if (level >= Constants.ACCESS_LEVELS) return 0f;
        AccessServerLevelConfig config = Constants.accessServerLevelConfigs[(sbyte)server.sector][level];
        int effort = calculateDecrypterEffort(world, prop);
        if (effort < config.minEffort || effort <= 0) return float.PositiveInfinity;
        return Mathf.Max(0f, config.effortRequired - server.progress) / Mathf.Min(effort, config.effortCap);
    }

    // Each connected Data input on a satisfied node of the server adds 10 (DataA), 20 (B), 40 (C) or 80 (D).
    public static int calculateDecrypterEffort(World world, Prop* prop)
    {
        int effort = 0;
        for (int i = 0; i < prop->nodeCount; i++)
        {
            Node* node = world.get(prop->getNode(i));
            for (int j = 0; j < node->connectionPointCount && node->satisfied; j++)
            {
                ConnectionPoint* point = world.tryGet(node->getConnectionPoint(j));
                FluidPrototypeId fluid = point->staticItemType;
                if (point->connectionType == ConnectionPointType.Input && world.tryGet(point->connectedTo) != null
                    && fluid >= FluidPrototypeId.DataA && fluid <= FluidPrototypeId.DataD)
                    effort += 10 << (fluid - FluidPrototypeId.DataA);
            }
        }
        return effort;
    }

    // The craft cost (when there is one), then the cost of each upgrade whose bit is set in upgradeMask.
    public static IEnumerable<(InventoryItemPrototypeId, int)> copyCosts(PropPrototypeId id, byte upgradeMask)
    {
        PropPrototype prototype = PropPrototypes.instance[id];
        var costs = new List<(InventoryItemPrototypeId, int)>();
        if (prototype.craftCost > 0) costs.Add((prototype.craftCostItemId, prototype.craftCost));
        for (int i = 0; i < prototype.upgrades.Count; i++)
            if ((upgradeMask >> i & 1) != 0) costs.Add((prototype.upgrades[i].itemId, prototype.upgrades[i].count));
        return costs;
    }
}
