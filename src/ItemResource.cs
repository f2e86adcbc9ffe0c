using Godot;

/// <summary>
/// Base of every item an Inventory holds (weapons, bullets, potions).
/// </summary>
[GlobalClass]
public partial class ItemResource : Resource
{
    [Export] public string ItemName { get; set; }
    [Export] public Texture2D ItemIcon { get; set; }
    [Export] public bool Stackable { get; set; }
    [Export] public bool Pickupable { get; set; }

    public ItemResource()
    {
    }

    /// <summary>
    /// What choosing the item in the inventory does; the subclasses say it.
    /// </summary>
    public virtual void OnItemSelected(Node inventoryOwner, Inventory inventory)
    {
    }
}
