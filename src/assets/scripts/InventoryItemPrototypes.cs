/// <summary>
/// Builds the item prototype table once and looks prototypes up by id. The constructor lists one
/// prototype per id and stores each at its enum value, so the indexer is a plain array read. Items
/// with no recipe leave it unset, and items with no category stay Material.
/// </summary>
public class InventoryItemPrototypes
{
    public static InventoryItemPrototypes instance;

    private readonly InventoryItemPrototype[] items;

    public InventoryItemPrototypes()
    {
        InventoryItemPrototype[] list =
        {
            new InventoryItemPrototype { id = InventoryItemPrototypeId.NONE, name = "Nothing" },
            new InventoryItemPrototype { id = InventoryItemPrototypeId.Scrap, name = "Scrap" },
            new InventoryItemPrototype { id = InventoryItemPrototypeId.Alloy, name = "Alloy" },
            new InventoryItemPrototype { id = InventoryItemPrototypeId.Circuit, name = "Circuit", recipe = new ItemRecipePrototype { cost = 2 } },
            new InventoryItemPrototype { id = InventoryItemPrototypeId.HeatCoil, name = "Heat Coil", category = InventoryItemCategory.UpgradeModule, recipe = new ItemRecipePrototype { cost = 5, requiredResearch = ResearchId.Alchemy } },
            new InventoryItemPrototype { id = InventoryItemPrototypeId.GrowthMatrix, name = "Growth Matrix", category = InventoryItemCategory.UpgradeModule, recipe = new ItemRecipePrototype { cost = 5, requiredResearch = ResearchId.Biology } },
        };
        // The array is sized by the list, so each id must appear exactly once: a missing id leaves
        // a null slot, and an id at or past the list length throws.
        items = new InventoryItemPrototype[list.Length];
        foreach (InventoryItemPrototype item in list) items[(int)item.id] = item;
    }

    public InventoryItemPrototype this[InventoryItemPrototypeId id]
    {
        // An id outside the array's range throws IndexOutOfRangeException.
        get { return items[(int)id]; }
    }
}
