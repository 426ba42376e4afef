/// <summary>
/// Sectors; the value indexes sectorNames, accessServerLevelConfigs and sector access levels.
/// </summary>
public enum SectorId : sbyte
{
    Hub,
    Foundry,
    Greenhouse,
    Archive,
}
