/// <summary>
/// Item ids, also indices into the item prototype table and Inventory counts.
/// </summary>
public enum InventoryItemPrototypeId
{
    NONE,
    Scrap,
    Alloy,
    Circuit,
    HeatCoil,
    GrowthMatrix,
}
