/*
 * Static data for one inventory item: category, text, placed prop, recipe, display color and stack
 * modifier.
 */
using UnityEngine;

public class InventoryItemPrototype
{
    public InventoryItemPrototypeId id;
    public InventoryItemCategory category;
    public string name;
    public string description = "";
    public PropPrototypeId placedBuildingId;
    public ItemRecipePrototype recipe;
    public Color color = Color.white;
    public int stackMod = 1;
}
