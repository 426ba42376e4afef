using UnityEngine.UIElements;

// An item's icon: a swatch in the item's colour, styled by .item-icon.
public class IconElement : VisualElement
{
    public InventoryItemPrototypeId item { get; private set; }

    public IconElement()
    {
        AddToClassList("item-icon");
    }

    public void SetItem(InventoryItemPrototypeId itemId)
    {
        item = itemId;
        style.backgroundColor = InventoryItemPrototypes.instance[itemId].color;
    }
}
