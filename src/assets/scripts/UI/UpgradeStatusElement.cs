using UnityEngine;
using UnityEngine.UIElements;

// Upgrade indicator styled by .upgrade-active / .upgrade-inactive.  It holds the upgrade's name
// and its description; an upgrade that requires an inventory item also shows that item's
// icon + name to the right of the upgrade name.
public class UpgradeStatusElement : VisualElement
{
    bool _active;
    /// <summary>
    /// Without this flag, a first SetActive(false) would match the default _active and no state
    /// class would ever be applied.
    /// </summary>
    bool _initialized;

    readonly IconElement _itemIcon;
    readonly Label _itemNameLabel;

    /// <summary>
    /// Looks up the label on every access, by the name given in the constructor.
    /// </summary>
    public string upgradeName
    {
        get => this.Q<Label>("upgrade-name").text;
        set => this.Q<Label>("upgrade-name").text = value;
    }

    public string upgradeDesc
    {
        get => this.Q<Label>("upgrade-desc").text;
        set => this.Q<Label>("upgrade-desc").text = value;
    }

    public UpgradeStatusElement()
    {
        // the name row: upgrade name, with the required-item icon + name following it
        VisualElement row = new VisualElement();
        row.AddToClassList("upgrade-main-row");
        Add(row);

        row.Add(new Label { name = "upgrade-name" });

        _itemIcon = new IconElement();
        _itemIcon.AddToClassList("upgrade-item-icon");
        row.Add(_itemIcon);

        _itemNameLabel = new Label { name = "upgrade-item" };
        row.Add(_itemNameLabel);

        Add(new Label { name = "upgrade-desc" });
    }

    // Display the InventoryItemPrototypeId this upgrade requires (icon + name); NONE hides
    // both — upgrades that consume nothing just show their name and description.
    public void SetItem(InventoryItemPrototypeId itemId)
    {
        bool hasItem = itemId != InventoryItemPrototypeId.NONE;
        _itemIcon.style.display = hasItem ? DisplayStyle.Flex : DisplayStyle.None;
        // The empty name label stays in the row; only the icon is hidden.
        _itemNameLabel.text = hasItem ? InventoryItemPrototypes.instance[itemId].name : "";
        if (hasItem)
            _itemIcon.SetItem(itemId);
    }

    // Swaps the active / inactive style class; a repeated call with the same state is skipped.
    public void SetActive(bool active)
    {
        if (active == _active && _initialized)
            return;

        // Removing both first leaves exactly one state class on the element.
        RemoveFromClassList("upgrade-active");
        RemoveFromClassList("upgrade-inactive");
        AddToClassList(active ? "upgrade-active" : "upgrade-inactive");
        _active = active;
        _initialized = true;
    }

    public new class UxmlFactory : UxmlFactory<UpgradeStatusElement> { }
}
