// One access level: effort counts from minEffort up to effortCap until effortRequired effort-seconds.
public struct AccessServerLevelConfig
{
    public int minEffort;
    public int effortCap;
    public float effortRequired;

    public AccessServerLevelConfig(int minEffort, int effortCap, float effortRequired)
    {
        this.minEffort = minEffort;
        this.effortCap = effortCap;
        this.effortRequired = effortRequired;
    }
}
