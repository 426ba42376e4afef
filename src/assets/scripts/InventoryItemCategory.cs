/// <summary>
/// Kind of inventory item; prototypes that set no category get Material.
/// </summary>
public enum InventoryItemCategory
{
    Material,
    UpgradeModule,
}
