/*
 * One count per InventoryItemPrototypeId value, sized from the enum, all starting at zero.
 */
using System;

// The shared item counts.
public class Inventory
{
    readonly int[] counts = new int[Enum.GetValues(typeof(InventoryItemPrototypeId)).Length];

    public int getCount(InventoryItemPrototypeId id) => counts[(int)id];

    public void setCount(InventoryItemPrototypeId id, int count) => counts[(int)id] = count;
}
