/*
 * Static description of a prop kind: bounds, craft cost, upgrades, and the nodes whose points
 * World.createProp copies onto each new prop.
 */
using System.Collections.Generic;
using UnityEngine;

public class PropPrototype
{
    public PropPrototypeId id;
    public string name;
    public string description;
    public PropBounds bounds;
    public Mesh wireframeTriangleMesh;
    /// <summary>
    /// 0 means copyCosts lists no craft cost.
    /// </summary>
    public int craftCost;
    public InventoryItemPrototypeId craftCostItemId;
    public List<NodePrototype> nodes = new List<NodePrototype>();
    public List<PropUpgradePrototype> upgrades = new List<PropUpgradePrototype>();
    // 0: no collectable output
    public int outputCapacity;
}
