/*
 * Starts a run from the signed-in main menu, then steps the scene tree frame by frame and checks
 * the player, its Health, the EnemySpawner and CombatSystem. All timing is game time advanced by
 * Tree.RunFrame and RunSeconds, not wall-clock time. StartGame records the distance of each enemy
 * spawned after its handler is attached, then runs 1.1 s so that active enemies exist. Several
 * tests index the first and second active enemies, so they rely on that warm-up having produced
 * them.
 */
using Godot;
using Xunit;

/// <summary>Battle: enemies spawn around the player, chase and hit it, take hits through CombatSystem, die and are counted.</summary>
public class BattleTests : TestGame
{
    /// <summary>
    /// StartGame's EnemySpawned handler fills this list, adding each enemy's distance from the
    /// player at the moment it spawns.
    /// </summary>
    private readonly List<float> spawnDistances = new();
    private Player Player => Node<Player>("Player");
    private Health Health => Node<Health>("Player/Health");
    private EnemySpawner Spawner => BattleSystemIntegrator.Instance.GetEnemySpawner();
    private float Distance(Enemy e) => e.GlobalPosition.DistanceTo(Player.GlobalPosition);

    private void StartGame()
    {
        SignInWithToken();
        Node<Button>("CanvasLayer/MainMenuUI/VBoxContainer/MenuButtons/StartGameButton").Click();
        // The handler is attached after the click, so any enemy spawned during the click itself is
        // not recorded.
        Spawner.EnemySpawned += e => spawnDistances.Add(Distance(e));
        Tree.RunSeconds(1.1);
    }

    // Runs frames until the condition holds, at most the given seconds of game time.
    private void RunGameUntil(Func<bool> condition, double seconds)
    {
        // The loop assumes 60 frames per second: 10 seconds allows up to 600 frames and stops
        // early once the condition holds. The final Assert checks the condition again, so running
        // out of time fails the test.
        for (int i = 0; i < seconds * 60 && !condition(); i++) Tree.RunFrame();
        Assert.True(condition());
    }

    [Fact]
    public void AfterStartGameEnemiesAppearAroundThePlayerAndComeCloser()
    {
        StartGame();
        var enemies = Spawner.GetActiveEnemies();
        Assert.NotEmpty(enemies);
        Assert.All(spawnDistances, d => Assert.True(d >= 150));
        // This snapshot is keyed by enemy instance, which lets each enemy's later distance be
        // compared with its own earlier one.
        var before = enemies.ToDictionary(e => e, Distance);
        Tree.RunSeconds(0.5);
        // At least one enemy must close more than 30 units within half a second.
        Assert.Contains(enemies, e => Distance(e) < before[e] - 30);
    }

    [Fact]
    public void AnEnemyInReachHitsThePlayerAndTheHudBarDrops()
    {
        StartGame();
        RunGameUntil(() => Health.CurrentHealth < 100, 10);
        // The 1.2 factor gives some slack, because the attacking enemy may have drifted a little
        // past its range since the hit.
        Assert.Contains(Spawner.GetActiveEnemies(), e => Distance(e) <= e.attackRange * 1.2f);
        var bar = Node<HealthBar>("CanvasLayer/GameHUD/HealthBarContainer/HealthBar");
        // The HUD bar holds a whole number, so the expected value is the player's health rounded.
        Assert.Equal(Mathf.RoundToInt(Health.CurrentHealth), bar.GetCurrentHealth());
        Tree.RunSeconds(0.3);
        Assert.NotEqual("100/100", Node<Label>("CanvasLayer/GameHUD/HealthBarContainer/HealthBar/HealthLabel").Text);
    }

    [Fact]
    public void HitsThroughCombatSystemShowDamageAndALethalOneKillsAndIsCounted()
    {
        StartGame();
        var enemy = Spawner.GetActiveEnemies()[0];
        float hp = enemy.currentHP;
        var hit = CombatSystem.Instance.CalculateAttack(Player, enemy, 1);
        CombatSystem.Instance.ApplyAttackResult(Player, enemy, hit);
        Assert.True(enemy.currentHP < hp);
        // Single throws unless exactly one Label under Main shows the rounded damage, which is the
        // floating damage number for this hit.
        var number = Main.GetChildren().OfType<Label>().Single(l => l.Text == Mathf.RoundToInt(hit.damage).ToString());

        // Passing 1000 instead of 1 as the third argument is what the test relies on to make this
        // hit lethal.
        CombatSystem.Instance.ApplyAttackResult(Player, enemy, CombatSystem.Instance.CalculateAttack(Player, enemy, 1000));
        Assert.True(enemy.IsDead());
        Tree.RunSeconds(1.1);
        Assert.False(GodotObject.IsInstanceValid(enemy));
        Assert.False(GodotObject.IsInstanceValid(number));

        // The player dies, and the stats are read from the labels of the one GameOverUI. The
        // trailing newline and trailing space keep, for example, "1" from matching "10" or "12".
        Health.TakeDamage(1000);
        var stats = LabelTexts(Main.GetChildren().OfType<GameOverUI>().Single());
        Assert.Contains(stats, t => t.Contains("Enemies Defeated: 1\n"));
        Assert.Contains(stats, t => t.Contains("Battle Bonus: 3 "));
    }

    [Fact]
    public void TheMenuStopsSpawningAndEnemyMovementContinueResumesThemAndStartNewGameClearsThem()
    {
        StartGame();
        Input.ParseInputEvent(new InputEventKey { Keycode = Key.Escape, Pressed = true });
        // The menu is opened with the same Escape event a real key press produces, and one frame
        // lets it take effect.
        Tree.RunFrame();
        var enemies = Spawner.GetActiveEnemies();
        var positions = enemies.Select(e => e.GlobalPosition).ToList();
        Tree.RunSeconds(5);
        Assert.Equal(enemies, Spawner.GetActiveEnemies());
        // Unchanged enemies and positions after 5 s show that spawning and enemy movement were
        // both paused.
        Assert.Equal(positions, enemies.Select(e => e.GlobalPosition));

        Node<Button>("CanvasLayer/MainMenuUI/VBoxContainer/MenuButtons/ContinueGameButton").Click();
        Tree.RunSeconds(0.5);
        Assert.NotEqual(positions, enemies.Select(e => e.GlobalPosition));
        RunGameUntil(() => Spawner.GetActiveEnemyCount() > enemies.Count, 5);

        Boot.PressKey(Key.Escape);
        // The enemies are captured just before Start Game is pressed, and all of them must be
        // freed within the following frame.
        enemies = Spawner.GetActiveEnemies();
        Node<Button>("CanvasLayer/MainMenuUI/VBoxContainer/MenuButtons/StartGameButton").Click();
        Tree.RunFrame();
        Assert.DoesNotContain(enemies, GodotObject.IsInstanceValid);
        RunGameUntil(() => Spawner.GetActiveEnemyCount() > 0, 5);
    }

    [Fact]
    public void AKilledEnemyDiesOnceLeavesTheSpawnerAndNeverComesBackFromThePool()
    {
        StartGame();
        var enemy = Spawner.GetActiveEnemies()[0];
        int died = 0;
        enemy.EnemyDied += _ => died++;
        enemy.TakeDamage(10000);
        Tree.RunSeconds(1.5);
        // The handler must fire exactly once, even though 1.5 s pass after the lethal hit.
        Assert.Equal(1, died);
        Assert.False(GodotObject.IsInstanceValid(enemy));
        Assert.DoesNotContain(enemy, Spawner.GetActiveEnemies());

        var spawned = new List<Enemy>();
        Spawner.EnemySpawned += spawned.Add;
        // x and y each run from -800 to 800 in steps of 200, which gives 9 × 9 = 81 forced spawns.
        for (int x = -800; x <= 800; x += 200)
            for (int y = -800; y <= 800; y += 200) Spawner.ForceSpawnEnemy(new Vector2(x, y));
        Assert.True(spawned.Count > 20); // more than the pool held
        // None of the new enemies may be freed or dead, so the killed enemy was not handed out
        // again.
        Assert.All(spawned, e => Assert.True(GodotObject.IsInstanceValid(e) && !e.IsDead()));
    }

    [Fact]
    public void AnEnemyHurtTwiceReturnsToItsEarlierState()
    {
        StartGame();
        // Only an enemy currently chasing is picked, so Chase is the state it should return to.
        // The farthest one is chosen to keep it away from the player.
        var enemy = Spawner.GetActiveEnemies().Where(e => e.GetCurrentState() == Enemy.EnemyState.Chase).MaxBy(Distance);
        enemy.TakeDamage(1);
        Tree.RunFrame();
        enemy.TakeDamage(1);
        // The second hit arrives while the enemy is still in Hurt, and after 0.5 s the test
        // expects it back in Chase, not stuck in Hurt.
        Assert.Equal(Enemy.EnemyState.Hurt, enemy.GetCurrentState());
        Tree.RunSeconds(0.5);
        Assert.Equal(Enemy.EnemyState.Chase, enemy.GetCurrentState());
    }

    [Fact]
    public void HoldingAMoveKeyMovesThePlayerAtItsSpeed()
    {
        StartGame();
        float from = Player.GlobalPosition.X;
        Input.ActionPress("move_left");
        Tree.RunSeconds(0.1);
        Input.ActionRelease("move_left");
        // At a speed of 200 the expected movement is 20 units with a tolerance of ±4, which allows
        // for the frame rounding in 0.1 s of frames.
        Assert.Equal(Player.CurrentSpeed * 0.1f, from - Player.GlobalPosition.X, Player.CurrentSpeed * 0.02f);
    }

    [Fact]
    public void AnInvulnerableEnemyLosesNoHealthAndAPushLeavesAVulnerableOneVulnerable()
    {
        StartGame();
        var (shielded, exposed) = (Spawner.GetActiveEnemies()[0], Spawner.GetActiveEnemies()[1]);
        CombatSystem.Instance.ApplyStatusEffect(shielded, CombatSystem.StatusEffect.Invulnerable, 1f);
        float hp = shielded.currentHP;
        var hit = CombatSystem.Instance.CalculateAttack(Player, shielded, 5);
        CombatSystem.Instance.ApplyAttackResult(Player, shielded, hit);
        // With Invulnerable applied, CalculateAttack must already yield zero damage, and applying
        // the result must leave HP unchanged.
        Assert.Equal(0, hit.damage);
        Assert.Equal(hp, shielded.currentHP);

        CombatSystem.Instance.ApplyStatusEffect(exposed, CombatSystem.StatusEffect.Vulnerable, 5f);
        CombatSystem.Instance.ApplyAttackResult(Player, exposed, new CombatSystem.AttackResult { damage = 8, knockbackForce = new Vector2(16, 0) });
        // Knockback from this hand-built AttackResult must not remove the Vulnerable effect
        // applied just before.
        Assert.True(CombatSystem.Instance.HasStatusEffect(exposed, CombatSystem.StatusEffect.Vulnerable));
    }

    [Fact]
    public void TheSpawnIntervalShortensAfterTheFirstMinute()
    {
        StartGame();
        Health.MaxHealth = 1e9f; // the player outlives the minute
        Health.CurrentHealth = 1e9f;
        // spawnInterval is read by its Godot property name through Get.
        float first = Spawner.Get("spawnInterval").AsSingle();
        Tree.RunSeconds(61);
        Assert.True(Spawner.Get("spawnInterval").AsSingle() < first);
    }

    [Fact]
    public void ASkeletonNextToThePlayerSwingsAgainAfterEachSwingAndClosesInWhenJustOutOfReach()
    {
        var skeleton = GD.Load<PackedScene>(MainScenes.SkeletonScene).Instantiate<Enemy>();
        Main.AddChild(skeleton);
        // The skeleton is added to Main directly, without StartGame, and placed 30 units to the
        // right of the player.
        skeleton.GlobalPosition = Player.GlobalPosition + new Vector2(30, 0);
        int swings = 0;
        skeleton.EnemyAttacked += (_, _) => swings++;
        Tree.RunSeconds(2); // a swing lasts 0.6 s
        // At 0.6 s per swing, 2 s leaves room for at least three swings.
        Assert.True(swings >= 3, $"{swings} swings");
        int before = swings;
        // The player is moved to 1.3 times the skeleton's attack range on its left, just out of
        // reach, so the next swing requires the skeleton to close in first.
        Player.GlobalPosition = skeleton.GlobalPosition - new Vector2(skeleton.attackRange * 1.3f, 0);
        RunGameUntil(() => swings > before, 3);
    }

    [Fact]
    public void ALightAttackPressedDuringTheSwingChainsACombo()
    {
        StartGame();
        Node<HandleWeapon>("Player/HandleWeapon").EquipWeapon(GD.Load<PackedScene>(MainScenes.SwordScene).Instantiate<Node2D>());
        for (int press = 0; press < 2; press++)
        {
            Input.ActionPress("attack");
            Tree.RunFrame();
            Input.ActionRelease("attack");
            Tree.RunSeconds(0.25); // the light swing runs from 0.1 s to 0.3 s
        }
        // The second press lands while the first swing is still running, so the combo count
        // reaches 2.
        Assert.Equal(2, Player.GetCombatStateMachine().GetComboCount());
    }

    [Fact]
    public void TheRunsNewPotionPickupIsShown()
    {
        StartGame();
        // Single requires exactly one Pickup child of Main, and that pickup must be visible.
        Assert.True(Main.GetChildren().OfType<Pickup>().Single().Visible);
    }
}
