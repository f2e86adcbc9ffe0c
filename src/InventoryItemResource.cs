/*
 * Stores a quantity for one item resource as one inventory entry.
 */
using Godot;

[GlobalClass]
public partial class InventoryItemResource : Resource
{
    [Export]
    public ItemResource itemResource;

    [Export]
    public int Quantity { get; set; }
}
