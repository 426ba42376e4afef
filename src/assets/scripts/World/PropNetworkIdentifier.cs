// Names a prop in a player action.
public struct PropNetworkIdentifier
{
    public PropHandle handle;

    public unsafe PropNetworkIdentifier(Prop* prop)
    {
        handle = prop->getHandleToSelf();
    }
}
