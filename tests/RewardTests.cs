/*
 * Exercises the reward loop in a booted game. Each test starts a run under a fresh account, then
 * runs frames while killing nearby enemies through the combat system so that pickups drop. Fight
 * keeps a running total in `collected` of the value of every coin that turned invisible during a
 * frame. Later assertions compare the HUD counter, its label and the game-over stats with that
 * total. WalkInto chains Fight calls: wait for a drop, hold keys toward it, release them and wait
 * for the pickup.
 */
using Godot;
using Xunit;

/// <summary>Rewards: killed enemies drop coins and potions that the player collects for the HUD, its health and the game-over stats.</summary>
public class RewardTests : TestGame
{
    /// <summary>
    /// Starts at zero in each test, because xUnit builds a new instance per test; only Fight adds
    /// to it.
    /// </summary>
    private int collected; // the values of the coins seen leaving play
    private Player Player => Node<Player>("Player");
    private Health Health => Node<Health>("Player/Health");
    private CoinCounter Coins => Node<CoinCounter>("CanvasLayer/GameHUD/CoinCounterContainer/CoinCounter");
    private IEnumerable<Enemy> Enemies => BattleSystemIntegrator.Instance.GetEnemySpawner().GetActiveEnemies().Where(e => !e.IsDead());
    private IEnumerable<PickupItem> Items(RewardSystem.PickupType type) => Main.GetChildren().OfType<PickupItem>().Where(i => i.pickupType == type && i.Visible);
    private float Distance(Node2D node) => node.GlobalPosition.DistanceTo(Player.GlobalPosition);

    private void StartRun()
    {
        // Each run registers a new account, named "r" plus the first 10 hex digits of a GUID.
        StartRun("r" + Guid.NewGuid().ToString("N")[..10]);
        Tree.RunSeconds(1.1);
    }

    // A lethal hit through CombatSystem, the path the player's attacks take.
    private void Kill(Enemy enemy) => CombatSystem.Instance.ApplyAttackResult(Player, enemy, CombatSystem.Instance.CalculateAttack(Player, enemy, 1000));

    // Runs game frames until the condition holds, killing each enemy before it can strike (up to 83 away).
    private void Fight(Func<bool> condition, double seconds = 120)
    {
        // The default limit is 120 × 60 = 7200 frames, and the loop stops early once the condition
        // holds; the assertion below fails the test if it never did.
        for (int i = 0; i < seconds * 60 && !condition(); i++)
        {
            // The list is copied first because Kill changes which enemies the lazy Enemies query
            // yields.
            foreach (var enemy in Enemies.Where(e => Distance(e) < 90).ToList()) Kill(enemy);
            // Only coins visible before the frame are snapshotted, so a coin that vanishes is
            // added to `collected` exactly once.
            var coins = Items(RewardSystem.PickupType.Coin).ToList();
            Tree.RunFrame();
            collected += coins.Where(c => !c.Visible).Sum(c => c.GetValue());
        }
        Assert.True(condition());
    }

    // Fights until an item of the type lies on the ground, then walks up to it and waits until it is collected.
    private PickupItem WalkInto(RewardSystem.PickupType type)
    {
        Fight(() => Items(type).Any());
        var item = Items(type).MinBy(Distance);
        var d = item.GlobalPosition - Player.GlobalPosition;
        // An axis is kept only if its offset exceeds 0.4 of the distance; for d = (30, −5), the
        // length is ≈30.4 and the cut is ≈12.2, so only move_right is pressed, while d = (10, 10)
        // keeps both keys and moves diagonally.
        var keys = new[] { d.X > 0 ? "move_right" : "move_left", d.Y > 0 ? "move_down" : "move_up" }
            .Where((_, axis) => Math.Abs(axis == 0 ? d.X : d.Y) > 0.4f * d.Length()).ToList();
        keys.ForEach(k => Input.ActionPress(k));
        // Keys are held until the item is gone or within 60 units, then released; the last Fight
        // waits for the pickup itself.
        Fight(() => !item.Visible || Distance(item) < 60, 10);
        keys.ForEach(k => Input.ActionRelease(k));
        Fight(() => !item.Visible, 10);
        return item;
    }

    [Fact]
    public void KillingAnEnemyDropsCoinsWhereItDied()
    {
        StartRun();
        // The farthest enemy is used, presumably keeping its drops away from the player.
        var enemy = Enemies.MaxBy(Distance);
        Kill(enemy);
        var place = enemy.GlobalPosition;
        Tree.RunSeconds(0.6);
        Assert.NotEmpty(Items(RewardSystem.PickupType.Coin));
        // Every pickup in the scene must still be visible and lie within 23 units of the death
        // spot.
        Assert.All(Main.GetChildren().OfType<PickupItem>(), i => Assert.True(i.Visible && i.GlobalPosition.DistanceTo(place) <= 23));
    }

    [Fact]
    public void WalkingIntoACoinRaisesTheHudCoinCounterByItsValueAndPlaysTheCoinSound()
    {
        StartRun();
        WalkInto(RewardSystem.PickupType.Coin);
        Assert.Contains(AudioManager.Instance.GetChildren().OfType<AudioStreamPlayer2D>(), p => p.Playing && p.Stream?.ResourcePath == "res://assets/misc/coin.wav");
        Assert.Equal(collected, Coins.GetCurrentCoins());
        var label = Node<Label>("CanvasLayer/GameHUD/CoinCounterContainer/CoinCounter/CoinLabel");
        // The label may update later than the counter, so it gets up to 2 seconds to show the
        // total.
        Fight(() => label.Text == collected.ToString(), 2);
    }

    [Fact]
    public void ADroppedPotionHealsTheDamagedPlayer()
    {
        StartRun();
        // Damage first, so that a heal can show up as a rise in health.
        Health.TakeDamage(50);
        var rises = new List<float>();
        float last = Health.CurrentHealth;
        // Records every increase in health; the potion must produce one rise of 25.
        Health.HealthChanged += (now, _) => { if (now > last) rises.Add(now - last); last = now; };
        WalkInto(RewardSystem.PickupType.HealthPotion);
        Assert.Contains(rises, r => Math.Abs(r - 25) < 0.01f);
    }

    [Fact]
    public void ACollectedCoinIsGoneAndCannotBeCollectedTwice()
    {
        StartRun();
        var coin = WalkInto(RewardSystem.PickupType.Coin);
        Tree.RunFrame();
        Assert.False(coin.Visible);
        Assert.Equal(Godot.Node.ProcessModeEnum.Disabled, coin.ProcessMode);
        int coins = Coins.GetCurrentCoins();
        // A direct second collection call must leave the coin count unchanged.
        RewardSystem.Instance.CollectPickupItem(coin, Player);
        Assert.Equal(coins, Coins.GetCurrentCoins());
    }

    [Fact]
    public void TheGameOverScreenShowsTheCoinsCollectedInTheRun()
    {
        StartRun();
        Fight(() => Coins.GetCurrentCoins() > 0);
        // Lethal damage is meant to bring up the single GameOverUI that is read below.
        Health.TakeDamage(1000);
        var stats = Labels(Main.GetChildren().OfType<GameOverUI>().Single()).Select(l => l.Text);
        Assert.Contains(stats, t => t.EndsWith($"Coins Collected: {collected}"));
    }

    /// <summary>
    /// Depth-first: each node comes before its descendants, and non-labels become null and are
    /// dropped by OfType.
    /// </summary>
    private static IEnumerable<Label> Labels(Node node) => node.GetChildren().SelectMany(c => Labels(c).Prepend(c as Label)).OfType<Label>();
}
