/// <summary>
/// Prop kinds; each value indexes the PropPrototypes table.
/// </summary>
public enum PropPrototypeId : byte
{
    TeleportPad,
    Cryopod,
    IntermediatePipeSphere,
    Cauldron,
    BioVat,
    BigPipeSplitter,
    ResearchNode,
    Consolidator,
    AccessServer,
}
