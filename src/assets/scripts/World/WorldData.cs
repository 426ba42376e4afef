public class WorldData
{
    public readonly PlayerList players = new PlayerList();
    public readonly GoalData goalData = new GoalData();
    public readonly ResearchData researchData = new ResearchData();
    public readonly Inventory inventory = new Inventory();
    // the access level (0..7) of each sector, indexed by (sbyte)SectorId
    public readonly int[] sectorAccessLevels = new int[Constants.sectorNames.Length];
}
