/// <summary>
/// Research topics; ResearchData reports Base as unlocked regardless of its flag.
/// </summary>
public enum ResearchId
{
    Base,
    PipeVision,
    Alchemy,
    Biology,
}
