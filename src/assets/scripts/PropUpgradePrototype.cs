// upgrades[i] of a prop is bit i of its upgradeMask.
public class PropUpgradePrototype
{
    public string name;
    public string description;
    public InventoryItemPrototypeId itemId;
    public int count;
}
