using UnityEngine;

public class ConnectionPointPrototype
{
    public ConnectionPointType connectionType;
    public FluidPrototypeId staticItemType;
    public PipeType pipeType;
    // offset from the prop's origin, in the prop's frame
    public Vector3 position;
}
