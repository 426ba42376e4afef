public struct AccessServerData
{
    public SectorId sector;
    // effort-seconds applied towards the sector's next access level
    public float progress;
}
