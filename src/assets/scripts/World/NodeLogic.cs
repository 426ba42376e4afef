public static unsafe class NodeLogic
{
    // Hidden intermediate points (the pipe spheres along a pipe) carry a pipe on through their node.
    public static bool isPassThrough(ConnectionPointType type)
    {
        return type == ConnectionPointType.HiddenIntermediateOuter || type == ConnectionPointType.HiddenIntermediateInner;
    }

    // The other pass-through point of the point's node: where a pipe reaching the point goes on.
    public static ConnectionPoint* passThroughOtherSide(World world, ConnectionPoint* point)
    {
        Node* node = world.get(point->owner);
        ConnectionPointHandle self = point->getHandleToSelf();
        for (int j = 0; j < node->connectionPointCount; j++)
        {
            ConnectionPointHandle handle = node->getConnectionPoint(j);
            ConnectionPoint* other = world.tryGet(handle);
            if (other != null && handle != self && isPassThrough(other->connectionType)) return other;
        }
        SUtil.ReleaseAssert(false, "pass-through point without another side");
        return null;
    }
}
