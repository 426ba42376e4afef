/*
 * Owns the slab stores for props, nodes and connection points plus the world data, and links them
 * by handles: a prop lists its nodes, a node its points, each child holds its owner's handle, and
 * a pipe is two points whose connectedTo name each other. createProp allocates that whole tree
 * from a prototype, connect and disconnect keep both ends of a pipe in step, and destroyProp frees
 * the tree from the points up. Pipe order puts an Output end first, so directedConnections and
 * ConnectionPair name each pipe the same way from either end.
 */
using System.Collections.Generic;
using UnityEngine;

public unsafe class World
{
    public readonly SlabStore<Prop> props = new SlabStore<Prop>();
    public readonly SlabStore<Node> nodes = new SlabStore<Node>();
    public readonly SlabStore<ConnectionPoint> connectionPoints = new SlabStore<ConnectionPoint>();
    public readonly WorldData data = new WorldData();

    public Prop* tryGet(PropHandle handle) => props.tryGet(handle.real);
    public Node* tryGet(NodeHandle handle) => nodes.tryGet(handle.real);
    public ConnectionPoint* tryGet(ConnectionPointHandle handle) => connectionPoints.tryGet(handle.real);

    /// <summary>
    /// Like tryGet, but a stale handle fails the assertion instead of returning null.
    /// </summary>
    public Node* get(NodeHandle handle)
    {
        Node* node = tryGet(handle);
        SUtil.ReleaseAssert(node != null, "stale node handle");
        return node;
    }

    public int getSectorAccessLevel(SectorId sector) => data.sectorAccessLevels[(sbyte)sector];

    // Every pipe once, from the end that comes first in pipe order.
    public IEnumerable<ConnectionPair> directedConnections
    {
        get
        {
            List<ConnectionPair> pairs = new List<ConnectionPair>();
            for (int i = 0; i < connectionPoints.slabs.size; i++)
            {
                ConnectionPoint* point = connectionPoints.slabs.get(i);
                // Skips free slots and points with no live partner.
                if (!point->slabHeader.allocated || tryGet(point->connectedTo) == null) continue;
                ConnectionPointHandle self = point->getHandleToSelf();
                // Each pipe is met from both ends; keeping only the end that comes first in pipe
                // order adds it once.
                if (inPipeOrder(self, point->connectedTo)) pairs.Add(new ConnectionPair(this, self, point->connectedTo));
            }
            return pairs;
        }
    }

    // A pipe's ends in flow order: the Output end first; otherwise the lower slot first.
    public bool inPipeOrder(ConnectionPointHandle a, ConnectionPointHandle b)
    {
        ConnectionPoint* pa = tryGet(a), pb = tryGet(b);
        bool aOut = pa != null && pa->connectionType == ConnectionPointType.Output;
        bool bOut = pb != null && pb->connectionType == ConnectionPointType.Output;
        // E.g. Output a and Input b gives true, swapped gives false; two non-Output ends fall to
        // slot order.
        if (aOut != bOut) return aOut;
        // Equal slots compare the generation and player key with <=, so a handle paired with
        // itself counts as in order.
        return a.real.v != b.real.v ? a.real.v < b.real.v : a.real._playerIndexAndGeneration <= b.real._playerIndexAndGeneration;
    }

    // A prop with its prototype's nodes and points.
    public PropHandle createProp(PropPrototypeId id, Vector3 position, Vector3 eulerRotation, int playerIndex = 0)
    {
        // allocate zeroes the slot, so connectedTo starts Null and upgradeMask, storedOutput and
        // data start at zero.
        Prop* prop = props.allocate(playerIndex);
        prop->prototypeId = id;
        prop->position = position;
        prop->eulerRotation = eulerRotation;
        PropHandle handle = prop->getHandleToSelf();
        foreach (NodePrototype np in PropPrototypes.instance[id].nodes)
        {
            Node* node = nodes.allocate(playerIndex);
            node->owner = handle;
            foreach (ConnectionPointPrototype pp in np.connections)
            {
                ConnectionPoint* point = connectionPoints.allocate(playerIndex);
                point->owner = node->getHandleToSelf();
                point->connectionType = pp.connectionType;
                point->pipeType = pp.pipeType;
                point->staticItemType = pp.staticItemType;
                // The current fluid starts as the point's fixed fluid.
                point->currentItemType = pp.staticItemType;
                point->localPosition = pp.position;
                // A ninth point in one node, like a ninth node below, fails SlabRefList's
                // assertion.
                node->addConnectionPoint(point->getHandleToSelf());
            }
            prop->addNode(node->getHandleToSelf());
        }
        return handle;
    }

    // Pipes a to b, unhooking their old pipes.
    public void connect(ConnectionPointHandle a, ConnectionPointHandle b)
    {
        ConnectionPoint* pa = tryGet(a), pb = tryGet(b);
        SUtil.ReleaseAssert(pa != null && pb != null && pa != pb, "connect needs two live points");
        // Clearing both old pipes first leaves no third point still naming a or b; connecting a
        // point to its own partner simply relinks them.
        disconnect(pa);
        disconnect(pb);
        pa->connectedTo = b;
        pb->connectedTo = a;
    }

    // Frees a prop, its nodes and points, unhooking its pipes.
    public void destroyProp(PropHandle handle)
    {
        Prop* prop = tryGet(handle);
        // A Null or stale handle does nothing, so a second destroy is ignored.
        if (prop == null) return;
        for (int i = 0; i < prop->nodeCount; i++)
        {
            Node* node = get(prop->getNode(i));
            for (int j = 0; j < node->connectionPointCount; j++)
            {
                ConnectionPoint* point = tryGet(node->getConnectionPoint(j));
                disconnect(point);
                // Each point is unhooked before it is freed, so its partner's connectedTo is reset
                // to Null.
                connectionPoints.free(point);
            }
            nodes.free(node);
        }
        props.free(prop);
    }

    /// <summary>
    /// Clears both ends; with no live partner only the point's own link is reset.
    /// </summary>
    void disconnect(ConnectionPoint* point)
    {
        ConnectionPoint* other = tryGet(point->connectedTo);
        if (other != null) other->connectedTo = ConnectionPointHandle.Null;
        point->connectedTo = ConnectionPointHandle.Null;
    }
}
