/*
 * Builds the row once in the constructor; SetItem and SetStatus then only change text and classes,
 * so one row can be reused for different items and states.
 */
using UnityEngine.UIElements;

// One cost row: item icon, "<count>x <name>", and a status coloured by .item-need-met / .item-need-unmet.
public class ItemNeedElement : VisualElement
{
    readonly IconElement _icon = new IconElement();
    readonly Label _itemLabel = new Label { name = "item-need-item" };
    readonly Label _statusLabel = new Label { name = "item-need-status" };

    public ItemNeedElement()
    {
        AddToClassList("item-need");
        _itemLabel.AddToClassList("hudtext");
        _statusLabel.AddToClassList("hudtext");
        Add(_icon);
        Add(_itemLabel);
        Add(_statusLabel);
    }

    public void SetItem(InventoryItemPrototypeId itemId, int count)
    {
        _icon.SetItem(itemId);
        // E.g. SetItem(Alloy, 10) shows "10x Alloy".
        _itemLabel.text = $"{count}x {InventoryItemPrototypes.instance[itemId].name}";
    }

    public void SetStatus(string text, bool met)
    {
        _statusLabel.text = text;
        // Exactly one of the two classes is on after each call.
        EnableInClassList("item-need-met", met);
        EnableInClassList("item-need-unmet", !met);
    }
}
