/*
 * Makes a weapon inventory item. Selecting it instantiates its weapon scene, puts the item icon on
 * the instance's "Sprite2D" child, and hands the instance to the owner's "HandleWeapon" node,
 * which frees any weapon it already holds. A missing scene or failed instantiation is logged and
 * stops the equip, and any exception is caught and logged.
 */
using Godot;
using System;

[GlobalClass]
public partial class WeaponResource : ItemResource
{
    [Export] public PackedScene WeaponScene { get; set; }

    /// <summary>
    /// Weapons start non-stackable and non-pickupable.
    /// </summary>
    public WeaponResource() : base()
    {
        Pickupable = false;
        Stackable = false;
    }

    /// <summary>
    /// Sets both flags again, so the item keeps them whatever was set before this call.
    /// </summary>
    public void SetupWeapon(string itemName, Texture2D itemIcon, PackedScene weaponScene)
    {
        ItemName = itemName;
        ItemIcon = itemIcon;
        Stackable = false;
        Pickupable = false;
        WeaponScene = weaponScene;

        // Debug print
        GD.Print($"WeaponResource setup completed: {ItemName}, Icon: {ItemIcon != null}");
    }

    public override void OnItemSelected(Node inventoryOwner, Inventory inventory)
    {
        try 
        {
            var handleWeapon = inventoryOwner.GetNode<HandleWeapon>("HandleWeapon");
            if (handleWeapon == null) 
            {
                GD.PrintErr($"❌ HandleWeapon component not found on {inventoryOwner.Name}");
                return;
            }

            if (WeaponScene == null)
            {
                GD.PrintErr($"❌ WeaponScene is null for {ItemName}");
                return;
            }

            // Instantiate weapon scene
            var weaponInstance = WeaponScene.Instantiate<Node2D>();
            if (weaponInstance == null)
            {
                GD.PrintErr($"❌ Failed to instantiate weapon scene for {ItemName}");
                return;
            }

            // Set weapon visuals for the weapon node
            SetupWeaponVisuals(weaponInstance);

            // Every selection builds a fresh instance. EquipWeapon looks up its backpack data by
            // this node's name, which comes from the scene root's name.
            handleWeapon.EquipWeapon(weaponInstance);
        }
        catch (Exception e)
        {
            GD.PrintErr($"❌ Error equipping weapon {ItemName}: {e.Message}");
        }
    }

    private void SetupWeaponVisuals(Node2D weaponNode)
    {
        if (weaponNode == null) return;

        try
        {
            // Look for Sprite2D in the weapon node
            var sprite = weaponNode.GetNode<Sprite2D>("Sprite2D");
            // With no icon, the sprite keeps the texture from the scene.
            if (sprite != null && ItemIcon != null)
            {
                sprite.Texture = ItemIcon;
            }
            else
            {
                GD.PrintErr($"❌ Could not set weapon texture - Sprite2D: {sprite != null}, ItemIcon: {ItemIcon != null}");
            }
        }
        catch (Exception e)
        {
            GD.PrintErr($"❌ Error setting weapon visuals: {e.Message}");
        }
    }
}
