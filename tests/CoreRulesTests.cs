/*
 * Checks the rules under a run against the booted game. These are lethal damage ending the
 * session, pause and continue restoring a snapshot, and gem-spending purchases and attribute
 * upgrades on game data loaded from inline JSON. It also checks inventory capacity by raising the
 * pickup area's signal, and attribute loading after the player has been freed.
 */
using Godot;
using Xunit;

/// <summary>Rules the jobs rest on: health and the session, pause and continue, purchases, upgrades, capacity.</summary>
public class CoreRulesTests : TestGame
{
    /// <summary>
    /// Parses a JSON literal into the Godot dictionary form that SetGameData takes.
    /// </summary>
    private static Godot.Collections.Dictionary Data(string json) => Json.ParseString(json).AsGodotDictionary();

    [Fact]
    public void LethalDamageEmitsPlayerDiedAndEndsTheSession()
    {
        GameStateManager.Instance.StartGame(true);
        var health = Node<Health>("Player/Health");
        bool died = false;
        health.PlayerDied += () => died = true;
        health.TakeDamage(1000);
        Assert.True(died);
        Assert.Equal(0, health.CurrentHealth);
        Assert.False(GameStateManager.Instance.HasActiveGame);
    }

    [Fact]
    public void ContinueRestoresThePausedPositionAndHealth()
    {
        var player = Node<Player>("Player");
        var health = Node<Health>("Player/Health");
        GameStateManager.Instance.StartGame(true);
        player.GlobalPosition = new Vector2(300, 200);
        health.CurrentHealth = 40;
        // PauseGame records position (300, 200) and health 40, and ContinueGame must undo the
        // changes made after it.
        GameStateManager.Instance.PauseGame();
        player.GlobalPosition = new Vector2(10, 10);
        health.CurrentHealth = 90;
        GameStateManager.Instance.ContinueGame();
        Tree.RunFrame();
        Assert.Equal(new Vector2(300, 200), player.GlobalPosition);
        Assert.Equal(40, health.CurrentHealth);
    }

    [Fact]
    public void PurchasingAGunMarksItAndItsBulletOwnedAndSpendsGems()
    {
        var data = GameDataManager.Instance;
        data.SetGameData(Data("""
            {"gem_cnt": 120, "backpack": {"weapons": {
              "guns": [{"id": "gun_advanced", "name": "Advanced Gun", "own": false, "bullet_type": "bullet_fire"}],
              "swords": [], "bullets": [{"id": "bullet_fire", "name": "Fire", "own": false}]}}}
            """));
        string added = null;
        data.WeaponShouldBeAddedToInventory += (id, type) => added = $"{type}/{id}";

        // The gun's bullet_type names the bullet entry, so buying the gun also marks bullet_fire
        // as owned. With 120 gems, a price of 500 is refused and nothing is spent or signalled,
        // while a price of 100 leaves 20.
        Assert.False(data.PurchaseWeapon("gun_advanced", "guns", 500));
        Assert.Equal(120, data.GetGemCount());
        Assert.Null(added);

        Assert.True(data.PurchaseWeapon("gun_advanced", "guns", 100));
        var weapons = data.GetBackpack()["weapons"].AsGodotDictionary();
        Assert.True(weapons["guns"].AsGodotArray()[0].AsGodotDictionary()["own"].AsBool());
        Assert.True(weapons["bullets"].AsGodotArray()[0].AsGodotDictionary()["own"].AsBool());
        Assert.Equal(20, data.GetGemCount());
        Assert.Equal("guns/gun_advanced", added);
        Assert.True(data.IsWeaponOwned("gun_advanced"));
    }

    /// <summary>
    /// Each case upgrades from level 2 to level 3 with base 10. Linear gives 10 + 5·2 = 20,
    /// square_root gives 10 + 2·√2 ≈ 12.828 and logarithmic gives 10 + 3·log2(3) ≈ 14.755.
    /// Diminishing gives 16.4, and capped_linear's 20 is cut to its cap of 12.
    /// </summary>
    [Theory]
    [InlineData("linear", """{"factor": 5}""", 20f)]
    [InlineData("square_root", """{"factor": 2}""", 12.828427f)]
    [InlineData("logarithmic", """{"base": 2, "factor": 3}""", 14.754888f)]
    [InlineData("diminishing", """{"factor": 4, "diminish_rate": 0.1}""", 16.4f)]
    [InlineData("capped_linear", """{"factor": 5, "cap": 12}""", 12f)]
    public void UpgradingAnAttributeGrowsItByItsGrowthType(string growthType, string growthParams, float expected)
    {
        var data = GameDataManager.Instance;
        data.SetGameData(Data("""
            {"gem_cnt": 50, "asprite_attr": {"attributes": {"atk": {"current_level": 2, "max_level": 3,
              "base_value": 10, "current_value": 10, "growth_type": "TYPE", "growth_params": PARAMS}}}}
            """.Replace("TYPE", growthType).Replace("PARAMS", growthParams)));
        Assert.True(data.UpgradeAttribute("atk", 20));
        var atk = data.GetAttributes()["atk"].AsGodotDictionary();
        Assert.Equal(3, atk["current_level"].AsInt32());
        Assert.Equal(expected, atk["current_value"].AsSingle(), 3);
        Assert.Equal(30, data.GetGemCount());
        // Level 3 is now max_level, so a second upgrade is refused.
        Assert.False(data.UpgradeAttribute("atk", 20));
    }

    [Fact]
    public void AnUpgradeRefusedAtMaxLevelOrForAMissingAttributeKeepsTheGems()
    {
        var data = GameDataManager.Instance;
        data.SetGameData(Data("""{"gem_cnt": 50, "asprite_attr": {"attributes": {"atk": {"current_level": 3, "max_level": 3, "base_value": 10}}}}"""));
        // Neither refusal spends gems: atk is already at max_level 3, and crit has no entry.
        Assert.False(data.UpgradeAttribute("atk", 20));
        Assert.False(data.UpgradeAttribute("crit", 20));
        Assert.Equal(50, data.GetGemCount());
    }

    [Fact]
    public void InventoryCapacityCountsAStackOnceAndEachSingleItem()
    {
        var inventory = Node<Inventory>("Player/Inventory");
        inventory.ClearInventory();
        // With three slots, sword_0 at quantity 2 takes two and the potion stack takes one, so the
        // inventory is full after the first potion.
        inventory.Set("Capacity", 3);
        var potion = new PotionResource();
        var sword = new WeaponResource { ItemName = "sword_0" };

        Assert.True(Offer(inventory, sword, 2));
        Assert.True(Offer(inventory, potion, 5));
        Assert.True(Offer(inventory, potion, 5)); // a held stack needs no new slot
        // A different weapon and a different PotionResource instance both need a new slot, so both
        // are refused. Only the same potion instance stacks, reaching 5 + 5 = 10.
        Assert.False(Offer(inventory, new WeaponResource { ItemName = "sword_1" }, 1));
        Assert.False(Offer(inventory, new PotionResource(), 1));
        Assert.Equal(2, inventory.GetAllItems().Count);
        Assert.Equal(10, inventory.GetAllItems().Single(i => i.itemResource == potion).Quantity);
    }

    [Fact]
    public void AttributesLoadedAfterThePlayerIsGoneReachNoFreedPlayer()
    {
        var attributes = PlayerAttributeManager.Instance;
        var data = Data("""{"hp": {"current_value": 120}}""");
        // The first load runs while the player exists. The second runs after QueueFree and a
        // frame, and it must still set the stored maximum HP to 120.
        attributes.LoadPlayerAttributes(data);
        Node<Player>("Player").QueueFree();
        Tree.RunFrame();
        attributes.LoadPlayerAttributes(data);
        Assert.Equal(120, attributes.GetCurrentMaxHP());
    }

    /// <summary>A pickup of the item reaches the inventory's pickup area; true when it was taken.</summary>
    private bool Offer(Inventory inventory, ItemResource item, int quantity)
    {
        item.Pickupable = true;
        var pickup = new Pickup { inventoryItemResource = new InventoryItemResource { itemResource = item, Quantity = quantity } };
        pickup.AddChild(new Sprite2D { Name = "Sprite2D" });
        Main.AddChild(pickup);
        // The pickup area is read by name through Get, and raising its AreaEntered directly takes
        // the place of a physics overlap.
        var pickupArea = (Area2D)inventory.Get("pickupArea").AsGodotObject();
        pickupArea.EmitSignal(Area2D.SignalName.AreaEntered, pickup);
        // A pickup that is taken queues itself for deletion, and that flag is the only result
        // read.
        return pickup.IsQueuedForDeletion();
    }
}
