/*
 * Builds the table of prop prototypes once, one entry per PropPrototypeId, and serves lookups by
 * id. The constructor describes each prop with the small cp, node and upgrade helpers.
 * World.createProp later turns every node and point listed here into slab-stored Nodes and
 * ConnectionPoints, and PropLogic reads outputCapacity, craft costs and upgrades from the same
 * entries. Point positions are offsets in the prop's frame.
 */
using System.Collections.Generic;
using UnityEngine;
using static FluidPrototypeId;
using static PipeType;
using Item = InventoryItemPrototypeId;

public class PropPrototypes
{
    public static PropPrototypes instance;

    /// <summary>
    /// Short aliases so the point lists read compactly; Pass is the outer hidden intermediate type,
    /// the only pass-through type this table uses.
    /// </summary>
    const ConnectionPointType In = ConnectionPointType.Input, Out = ConnectionPointType.Output, Pass = ConnectionPointType.HiddenIntermediateOuter;

    private readonly PropPrototype[] prototypes;

    public PropPrototypes()
    {
        // Order in this list doesn't matter, since entries are placed by id below. The pipe
        // sphere's node holds two Pass points at its centre, which gives
        // NodeLogic.passThroughOtherSide an other side to find; the research node's third node
        // takes None, so researchNodeSatisfied skips it.
        PropPrototype[] list =
        {
            new PropPrototype
            {
                // Each node(...) call becomes one Node holding those points in the given order;
                // upgrades are listed in bit order, so the Cauldron's Heat Coil is bit 0. An
                // access server with all four Data nodes fed and connected reaches an effort of
                // 10+20+40+80 = 150.
                id = PropPrototypeId.TeleportPad, name = "Teleport Pad", description = "Teleports you here while fed Spark.",
                bounds = new PropBounds(-1, 1, 0, 0.3f, -1, 1), craftCost = 10, craftCostItemId = Item.Alloy,
                nodes = { node(cp(In, Spark, 0, 0.15f, -1)) },
            },
            new PropPrototype { id = PropPrototypeId.Cryopod, name = "Cryopod", bounds = new PropBounds(-0.8f, 0.8f, 0, 2.2f, -0.8f, 0.8f) },
            new PropPrototype
            {
                id = PropPrototypeId.IntermediatePipeSphere, name = "Pipe Sphere", bounds = new PropBounds(-0.2f, 0.2f, -0.2f, 0.2f, -0.2f, 0.2f),
                nodes = { node(cp(Pass, None, 0, 0, 0), cp(Pass, None, 0, 0, 0)) },
            },
            new PropPrototype
            {
                id = PropPrototypeId.Cauldron, name = "Cauldron", description = "Boils Sludge and Gel into Matter.",
                bounds = new PropBounds(-1.5f, 1.5f, 0, 2, -1.5f, 1.5f), craftCost = 20, craftCostItemId = Item.Scrap, outputCapacity = 10,
                nodes = { node(cp(In, Sludge, -1.5f, 0.5f, 0), cp(In, Gel, 1.5f, 0.5f, 0), cp(Out, Matter, 0, 0.5f, 1.5f)), node(cp(In, Flux, 0, 0.5f, -1.5f)) },
                upgrades = { upgrade("Heat Coil", "Opens the Flux input.", Item.HeatCoil, 1), upgrade("Reinforced Lining", "A sturdier shell.", Item.Alloy, 5) },
            },
            new PropPrototype
            {
                id = PropPrototypeId.BioVat, name = "Bio Vat", description = "Grows Endo from Neurogel.",
                bounds = new PropBounds(-1, 1, 0, 2.5f, -1, 1), craftCost = 15, craftCostItemId = Item.Alloy, outputCapacity = 5,
                nodes = { node(cp(In, Neurogel, -1, 0.5f, 0), cp(Out, Endo, 1, 0.5f, 0)), node(cp(In, Nanites, 0, 0.5f, -1), cp(Out, Exo, 0, 0.5f, 1)) },
                upgrades = { upgrade("Growth Matrix", "Opens the Nanites line.", Item.GrowthMatrix, 1) },
            },
            new PropPrototype
            {
                id = PropPrototypeId.BigPipeSplitter, name = "Big Pipe Splitter", description = "Splits one big pipe into three.",
                bounds = new PropBounds(-0.5f, 0.5f, 0, 1, -0.5f, 0.5f), craftCost = 5, craftCostItemId = Item.Alloy,
                nodes = { node(cp(In, Matter, 0, 0.5f, -0.5f, Big), cp(Out, Matter, -0.5f, 0.5f, 0), cp(Out, Matter, 0, 0.5f, 0.5f), cp(Out, Matter, 0.5f, 0.5f, 0)) },
            },
            new PropPrototype
            {
                id = PropPrototypeId.ResearchNode, name = "Research Node", description = "Studies Glimmer and Echo.",
                bounds = new PropBounds(-1, 1, 0, 1.5f, -1, 1), craftCost = 8, craftCostItemId = Item.Circuit,
                nodes = { node(cp(In, Glimmer, -1, 0.5f, 0)), node(cp(In, Echo, 1, 0.5f, 0)), node(cp(In, None, 0, 0.5f, -1)) },
            },
            new PropPrototype
            {
                id = PropPrototypeId.Consolidator, name = "Consolidator", description = "Packs any of its inputs into items.",
                bounds = new PropBounds(-1, 1, 0, 1, -1, 1), craftCost = 12, craftCostItemId = Item.Circuit, outputCapacity = 20,
                nodes = { node(cp(In, Chunks, -1, 0.5f, 0, Small)), node(cp(In, Filament, 0, 0.5f, -1, Small)), node(cp(In, Gel, 1, 0.5f, 0, Small)) },
            },
            new PropPrototype
            {
                id = PropPrototypeId.AccessServer, name = "Access Server", description = "Decrypts the sector's access with Data.",
                bounds = new PropBounds(-1, 1, 0, 3, -1, 1),
                nodes = { node(cp(In, DataA, -1, 0.5f, -1)), node(cp(In, DataB, 1, 0.5f, -1)), node(cp(In, DataC, -1, 0.5f, 1)), node(cp(In, DataD, 1, 0.5f, 1)) },
            },
        };
        // Same rule as the item table: each id exactly once and ids contiguous from 0, else a null
        // slot or an index exception.
        prototypes = new PropPrototype[list.Length];
        foreach (PropPrototype prototype in list) prototypes[(int)prototype.id] = prototype;
    }

    public PropPrototype this[PropPrototypeId id]
    {
        // An id outside the array throws.
        get { return prototypes[(int)id]; }
    }

    /// <summary>
    /// Pipe defaults to Normal; only the big splitter and the consolidator pass another size.
    /// </summary>
    static ConnectionPointPrototype cp(ConnectionPointType type, FluidPrototypeId fluid, float x, float y, float z, PipeType pipe = Normal)
        => new ConnectionPointPrototype { connectionType = type, staticItemType = fluid, pipeType = pipe, position = new Vector3(x, y, z) };

    /// <summary>
    /// Copies the points into a new list in argument order, which becomes the point order
    /// createProp gives the Node.
    /// </summary>
    static NodePrototype node(params ConnectionPointPrototype[] points) => new NodePrototype { connections = new List<ConnectionPointPrototype>(points) };

    /// <summary>
    /// count is how many of itemId the upgrade adds in copyCosts.
    /// </summary>
    static PropUpgradePrototype upgrade(string name, string description, Item itemId, int count)
        => new PropUpgradePrototype { name = name, description = description, itemId = itemId, count = count };
}
