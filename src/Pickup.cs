/*
 * Shows a world pickup using the icon of its exported inventory item, and hides itself when no
 * item or item data is set.
 */
using Godot;

public partial class Pickup : Area2D
{
    [Export] public InventoryItemResource inventoryItemResource;

    private Sprite2D sprite2D;

    public override void _Ready()
    {
        // The scene must have a child node named Sprite2D.
        sprite2D = GetNode<Sprite2D>("Sprite2D");

        if (inventoryItemResource != null && inventoryItemResource.itemResource != null)
        {
            sprite2D.Texture = inventoryItemResource.itemResource.ItemIcon;
        }
        else
        {
            // Without an item to show, hide the pickup
            Visible = false;
        }
    }
}
