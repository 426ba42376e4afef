// Action: the local player respawns at this prop.
public struct SetSpawnPointData
{
    public PropNetworkIdentifier prop;
}
