public unsafe struct Node
{
    public const int MAX_POINTS = 8;

    public SlabHeader slabHeader;
    public PropHandle owner;
    // its inputs are fed
    public bool satisfied;
    public int connectionPointCount;
    fixed int pointSlots[MAX_POINTS];
    fixed uint pointKeys[MAX_POINTS];

    public ConnectionPointHandle getConnectionPoint(int j)
    {
        SUtil.ReleaseAssert((uint)j < (uint)connectionPointCount, "connection point index out of range");
        return new ConnectionPointHandle { real = new SlabRef { v = pointSlots[j], _playerIndexAndGeneration = pointKeys[j] } };
    }

    public void addConnectionPoint(ConnectionPointHandle point)
    {
        SUtil.ReleaseAssert(connectionPointCount < MAX_POINTS, "too many connection points");
        pointSlots[connectionPointCount] = point.real.v;
        pointKeys[connectionPointCount] = point.real._playerIndexAndGeneration;
        connectionPointCount++;
    }

    public NodeHandle getHandleToSelf() => new NodeHandle { real = slabHeader.self };
}
