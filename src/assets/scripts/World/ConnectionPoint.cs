using UnityEngine;

public struct ConnectionPoint
{
    public SlabHeader slabHeader;
    public NodeHandle owner;
    // the other end of this point's pipe, or Null
    public ConnectionPointHandle connectedTo;
    public ConnectionPointType connectionType;
    public PipeType pipeType;
    public FluidPrototypeId staticItemType;
    public FluidPrototypeId currentItemType;
    // offset in the prop's frame, from the prototype
    public Vector3 localPosition;

    public unsafe Vector3 getPosition(World world)
    {
        Prop* prop = world.tryGet(world.get(owner)->owner);
        return prop->position + Quaternion.Euler(prop->eulerRotation) * localPosition;
    }

    public ConnectionPointHandle getHandleToSelf() => new ConnectionPointHandle { real = slabHeader.self };
}
