/// <summary>
/// Holds game-wide limits and the access server tuning: accessServerLevelConfigs has one row per
/// SectorId, each built by levels with seven configs in which only the third argument grows with
/// the sector's time factor.
/// </summary>
public static class Constants
{
    public const int MAX_PLAYERS = 32;
    // owner of the map's own props
    public const int SPECTATOR_PLAYER_INDEX = 255;
    /// <summary>
    /// Matches the seven entries levels builds per sector; PropLogic treats a sector at this level
    /// as fully open.
    /// </summary>
    public const int ACCESS_LEVELS = 7;

    // indexed by (sbyte)SectorId
    public static readonly string[] sectorNames = { "Hub", "Foundry", "Greenhouse", "Archive" };

    // [sector][level 0..6]; later sectors take longer
    public static readonly AccessServerLevelConfig[][] accessServerLevelConfigs =
    {
        levels(1f), levels(1.5f), levels(2f), levels(3f),
    };

    /// <summary>
    /// E.g. Greenhouse uses timeScale 2, so its level 0 gets 1200 and its level 6 gets 18000.
    /// </summary>
    static AccessServerLevelConfig[] levels(float timeScale)
    {
        return new[]
        {
            new AccessServerLevelConfig(10, 30, 600 * timeScale),
            new AccessServerLevelConfig(20, 50, 1200 * timeScale),
            new AccessServerLevelConfig(30, 70, 2400 * timeScale),
            new AccessServerLevelConfig(40, 90, 3600 * timeScale),
            new AccessServerLevelConfig(60, 110, 5400 * timeScale),
            new AccessServerLevelConfig(80, 130, 7200 * timeScale),
            new AccessServerLevelConfig(100, 150, 9000 * timeScale),
        };
    }
}
