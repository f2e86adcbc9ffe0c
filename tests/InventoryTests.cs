/*
 * Plays runs of fresh accounts through input, slot clicks and spawned goblins. It checks the
 * seeded inventory, picking up and using a potion, and attacking with the owned sword and gun.
 * Slots follow inventory order: the gun, sword and bullet take Slot1 to Slot3, and a picked-up
 * potion takes Slot4. A last test calls HandleWeapon directly to check which weapon entry an
 * equipped node gets.
 */
using Godot;
using Xunit;

/// <summary>Inventory, pickups and weapons of a new account (seed: it owns gun_basic, sword_0 and bullet_basic).</summary>
public class InventoryTests : TestGame
{
    private const string Slots = "CanvasLayer/InventoryUI/GridContainer/";
    private Player Player => Node<Player>("Player");
    private Inventory Inventory => Node<Inventory>("Player/Inventory");
    /// <summary>
    /// The single Node2D in the weapon slot, or null when nothing is equipped.
    /// </summary>
    private Node2D Weapon => Node<Node2D>("Player/HandleWeapon/WeaponSlot").GetChildren().OfType<Node2D>().SingleOrDefault();

    private void StartRun()
    {
        // A new random user name each time gives an account holding only the seeded items.
        StartRun("i" + Guid.NewGuid().ToString("N")[..10]);
        Tree.RunSeconds(0.1);
    }

    private void Hold(string action, double seconds)
    {
        Input.ActionPress(action);
        Tree.RunSeconds(seconds);
        Input.ActionRelease(action);
    }

    // A goblin from its scene, at an offset from the player.
    private Enemy GoblinAt(Vector2 offset)
    {
        var goblin = GD.Load<PackedScene>(MainScenes.GoblinScene).Instantiate<Enemy>();
        Main.AddChild(goblin);
        goblin.GlobalPosition = Player.GlobalPosition + offset;
        return goblin;
    }

    [Fact]
    public void WalkingOntoThePotionPutsItInASlotAndClickingItAfterDamageHealsAndUsesItUp()
    {
        StartRun();
        var potion = GD.Load<PotionResource>("res://resources/potion_resource.tres");
        // Two and a half seconds of walking right must take the potion out of the level and put it
        // in Slot4 with quantity 1.
        Hold("move_right", 2.5);
        Tree.RunFrame();
        Assert.Empty(Main.GetChildren().OfType<Pickup>());
        Assert.Contains(Inventory.GetAllItems(), i => i.itemResource == potion && i.Quantity == 1);
        Assert.Same(potion.ItemIcon, Node<TextureRect>(Slots + "Slot4/Icon").Texture);

        var health = Node<Health>("Player/Health");
        health.TakeDamage(30);
        float hurt = health.CurrentHealth;
        // Using the potion must raise health by exactly RecoveryHp, remove the item and hide the
        // slot's quantity label.
        Node<Button>(Slots + "Slot4").Click();
        Assert.Equal(hurt + potion.RecoveryHp, health.CurrentHealth);
        Assert.DoesNotContain(Inventory.GetAllItems(), i => i.itemResource == potion);
        Assert.False(Node<Label>(Slots + "Slot4/QuantityLabel").Visible);
    }

    [Fact]
    public void TheOwnedSwordIsInASlotAtTheStartAndOnceClickedTheAttackHitsTheEnemyInFront()
    {
        StartRun();
        Assert.Equal(new[] { "Gun Basic", "Sword 0", "Basic Round" }, Inventory.GetAllItems().Select(i => i.itemResource.ItemName));
        Assert.Same(Inventory.GetAllItems()[1].itemResource.ItemIcon, Node<TextureRect>(Slots + "Slot2/Icon").Texture);
        // A short step right makes the player face the goblin placed 40 px ahead.
        Hold("move_right", 0.1);
        Node<Button>(Slots + "Slot2").Click();
        Assert.Equal("Sword", Weapon.Name);

        var goblin = GoblinAt(new Vector2(40, 0));
        Tree.RunFrame();
        float hp = goblin.currentHP;
        Hold("attack", 0.4);
        Assert.True(goblin.currentHP < hp);
    }

    [Fact]
    public void TheOwnedGunFiresABulletInTheFacingDirectionThatDamagesTheEnemyItReaches()
    {
        StartRun();
        Hold("move_left", 0.1);
        Node<Button>(Slots + "Slot1").Click();
        var goblin = GoblinAt(new Vector2(-60, 0));
        Tree.RunFrame();
        float hp = goblin.currentHP;
        Input.ActionPress("attack");
        var bullet = RunUntilBullet();
        var start = bullet.GlobalPosition;
        Tree.RunFrame();
        // Facing left, the shot must move toward the goblin 60 px away: X falls while Y stays put.
        // After 0.3 s the goblin is hurt and the bullet is freed.
        Assert.True(bullet.GlobalPosition.X < start.X);
        Assert.Equal(start.Y, bullet.GlobalPosition.Y);
        Tree.RunSeconds(0.3);
        Input.ActionRelease("attack");
        Assert.True(goblin.currentHP < hp);
        Assert.False(GodotObject.IsInstanceValid(bullet));
    }

    [Fact]
    public void ClickingTheOwnedBulletWithTheGunEquippedMakesTheNextShotUseIt()
    {
        StartRun();
        Node<Button>(Slots + "Slot1").Click();
        // The bullet slot is clicked after the gun is equipped, and the next bullet's sprite must
        // show that item's icon.
        Node<Button>(Slots + "Slot3").Click();
        Input.ActionPress("attack");
        var bullet = RunUntilBullet();
        Input.ActionRelease("attack");
        var owned = (BulletResource)Inventory.GetAllItems()[2].itemResource;
        Assert.Same(owned.ItemIcon, bullet.GetNode<Sprite2D>("Sprite2D").Texture);
    }

    [Fact]
    public void AMeleeNodeTakesItsOwnEntryNotAnEarlierGunsAndEquippingItAgainKeepsIt()
    {
        // gun_basic comes first in the data, and the node named sword_basic must still get the
        // sword_basic entry.
        GameDataManager.Instance.SetGameData(Json.ParseString("""
            {"backpack": {"weapons": {"guns": [{"id": "gun_basic", "own": true}], "swords": [{"id": "sword_basic", "own": true}]}}}
            """).AsGodotDictionary());
        var handle = Node<HandleWeapon>("Player/HandleWeapon");
        var sword = new Node2D { Name = "sword_basic" };
        handle.EquipWeapon(sword);
        Assert.Equal("sword_basic", handle.GetCurrentWeaponData()["id"].AsString());
        // Equipping the same node again must neither free it nor replace it. The check comes after
        // a frame, so a queued free would already have run.
        handle.EquipWeapon(sword);
        Tree.RunFrame();
        Assert.True(GodotObject.IsInstanceValid(sword));
        Assert.Same(sword, handle.GetCurrentWeapon());
    }

    private Bullet RunUntilBullet()
    {
        // Allows up to 30 frames for the first bullet, after which Single throws if there is none
        // or more than one under Main.
        for (int i = 0; i < 30 && !Main.GetChildren().OfType<Bullet>().Any(); i++) Tree.RunFrame();
        return Main.GetChildren().OfType<Bullet>().Single();
    }
}
