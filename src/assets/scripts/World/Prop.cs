using UnityEngine;

public unsafe struct Prop
{
    public const int MAX_NODES = 8;

    public SlabHeader slabHeader;
    public PropPrototypeId prototypeId;
    public Vector3 position;
    public Vector3 eulerRotation;
    // bit i: upgrades[i] installed
    public byte upgradeMask;
    // collectable output, up to outputCapacity
    public int storedOutput;
    public PropData data;
    public int nodeCount;
    fixed int nodeSlots[MAX_NODES];
    fixed uint nodeKeys[MAX_NODES];

    public NodeHandle getNode(int i)
    {
        SUtil.ReleaseAssert((uint)i < (uint)nodeCount, "node index out of range");
        return new NodeHandle { real = new SlabRef { v = nodeSlots[i], _playerIndexAndGeneration = nodeKeys[i] } };
    }

    public void addNode(NodeHandle node)
    {
        SUtil.ReleaseAssert(nodeCount < MAX_NODES, "too many nodes");
        nodeSlots[nodeCount] = node.real.v;
        nodeKeys[nodeCount] = node.real._playerIndexAndGeneration;
        nodeCount++;
    }

    public PropHandle getHandleToSelf() => new PropHandle { real = slabHeader.self };

    public bool getUpgraded(int i) => (upgradeMask >> i & 1) != 0;
}
