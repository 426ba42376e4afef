/*
 * A placed prop in a slab slot: prototype, transform, upgrade bits, stored output, per-prototype
 * data and up to eight node references.
 */
using UnityEngine;

public struct Prop
{
    public SlabHeader slabHeader;
    public PropPrototypeId prototypeId;
    public Vector3 position;
    public Vector3 eulerRotation;
    // bit i: upgrades[i] installed
    public byte upgradeMask;
    // collectable output, up to outputCapacity
    public int storedOutput;
    public PropData data;
    SlabRefList nodes;

    public int nodeCount => nodes.count;

    public NodeHandle getNode(int i) => new NodeHandle { real = nodes.get(i) };

    public void addNode(NodeHandle node) => nodes.add(node.real);

    public PropHandle getHandleToSelf() => new PropHandle { real = slabHeader.self };

    /// <summary>
    /// E.g. upgradeMask 3 (0b011): getUpgraded(1) is true and getUpgraded(2) is false.
    /// </summary>
    public bool getUpgraded(int i) => (upgradeMask >> i & 1) != 0;
}
