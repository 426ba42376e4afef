// State that only some prototypes use.
public struct PropData
{
    public AccessServerData accessServer;
}
