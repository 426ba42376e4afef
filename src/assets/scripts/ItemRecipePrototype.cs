/// <summary>
/// Recipe data for an item: a cost and required research, defaulting to ResearchId.Base.
/// </summary>
public class ItemRecipePrototype
{
    public int cost;
    public ResearchId requiredResearch = ResearchId.Base;
}
