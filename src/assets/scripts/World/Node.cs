/// <summary>
/// A slab-stored group of connection points owned by a prop, kept as SlabRefs in a fixed list of at
/// most eight and added in prototype order by World.createProp.
/// </summary>
public struct Node
{
    public SlabHeader slabHeader;
    public PropHandle owner;
    // its inputs are fed
    public bool satisfied;
    SlabRefList points;

    public int connectionPointCount => points.count;

    public ConnectionPointHandle getConnectionPoint(int j) => new ConnectionPointHandle { real = points.get(j) };

    public void addConnectionPoint(ConnectionPointHandle point) => points.add(point.real);

    public NodeHandle getHandleToSelf() => new NodeHandle { real = slabHeader.self };
}
