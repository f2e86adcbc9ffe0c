/*
 * Describes a bullet as an inventory item, with its settings exported for the editor or filled in
 * through SetupBullet. When the item is selected in an inventory, it hands itself to the player's
 * HandleWeapon child, but only if the current weapon counts as a gun.
 */
using Godot;
using System.Collections.Generic;

[GlobalClass]
public partial class BulletResource : ItemResource
{
    [Export] public PackedScene BulletScene { get; set; }
    [Export] public string ItemId { get; set; } = "";
    [Export] public float Speed { get; set; } = 10;
    [Export] public float Size { get; set; } = 1;
    [Export] public float DamageMultiplier { get; set; } = 1;
    [Export] public float Damage { get; set; } = 1;
    [Export] public float Lifetime { get; set; } = 5;
    [Export] public float BulletSize { get; set; } = 1;
    [Export] public Color BulletColor { get; set; } = Colors.White;
    [Export] public Godot.Collections.Dictionary SpecialEffect { get; set; } = new();

    public BulletResource()
    {
        Pickupable = true;
        Stackable = false;
    }

    public void SetupBullet(string bulletName, Texture2D bulletIcon, PackedScene bulletScene,
        float speed, float size, float damageMultiplier,
        Godot.Collections.Dictionary specialEffect)
    {
        ItemName = bulletName;
        ItemIcon = bulletIcon;
        Stackable = false;
        Pickupable = true;

        BulletScene = bulletScene;
        Speed = speed;
        Size = size;
        // Size and damageMultiplier each fill two properties, so after setup BulletSize equals
        // Size and Damage equals DamageMultiplier.
        BulletSize = size;
        DamageMultiplier = damageMultiplier;
        Damage = damageMultiplier;
        // A null effect dictionary becomes an empty one.
        SpecialEffect = specialEffect ?? new();

        GD.Print($"BulletResource setup completed: {ItemName}, Icon: {ItemIcon != null}, Speed: {Speed}");
    }

    public override void OnItemSelected(Node inventoryOwner, Inventory inventory)
    {
        if (inventoryOwner is Player player)
        {
            var weaponHandler = player.GetNodeOrNull<HandleWeapon>("HandleWeapon");
            if (weaponHandler != null)
            {
                var currentWeapon = weaponHandler.GetCurrentWeapon();
                // The call is made by name and checked with HasMethod first, so a handler without
                // SetCurrentBullet is skipped quietly.
                if (currentWeapon != null && IsGunWeapon(currentWeapon) &&
                    weaponHandler.HasMethod("SetCurrentBullet"))
                {
                    weaponHandler.Call("SetCurrentBullet", this);
                }
            }
        }
    }

    private bool IsGunWeapon(Node2D weapon)
    {
        return weapon.Name.ToString().Contains("gun") || weapon.SceneFilePath.Contains("gun");
    }
}
