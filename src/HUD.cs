/*
 * Shows the player's health, run time and coins during a run, and turns the first player death
 * into a game-over screen with a diamond reward tally. _Ready fetches the three child widgets,
 * defers creating the game-over overlay, hooks the attribute manager (retrying until its singleton
 * exists) and starts a session. SetPlayer then wires the player's Health and enemy_defeated
 * signals. While isGameActive is set, _Process sums the player's movement and ticks the timer. On
 * death it clears enemies, freezes the player, shows the overlay with stats and ends the session;
 * returning to the menu frees players and the overlay, resets the widgets and calls the node in
 * the test_controller group.
 */
using Godot;
using System;

public partial class HUD : Control
{
    /// <summary>
    /// _Ready reassigns these three from fixed child paths, so values set in the inspector are
    /// replaced.
    /// </summary>
    [Export] public HealthBar healthBar;
    [Export] public SessionTimer sessionTimer;
    [Export] public CoinCounter coinCounter;

    /// <summary>
    /// Assign through SetPlayer so its signals get connected and the distance baseline is set;
    /// while null, _Process does nothing.
    /// </summary>
    public Node2D player;
    /// <summary>
    /// Gates _Process and OnPlayerDied; only StartGameSession sets it to true.
    /// </summary>
    private bool isGameActive = false;
    /// <summary>
    /// Unix wall-clock seconds at session start; feeds the time reward and the fallback time
    /// string.
    /// </summary>
    private double sessionStartTime = 0;
    private int enemiesDefeated = 0;
    private float totalDistanceMoved = 0f;
    /// <summary>
    /// Position seen on the previous frame; each frame's movement is measured from here.
    /// </summary>
    private Vector2 lastPlayerPosition;

    private GameOverUI gameOverUI;

    public override void _Ready()
    {
        AddToGroup("hud");

        // These child paths must exist under the HUD.
        healthBar = GetNode<HealthBar>("HealthBarContainer/HealthBar");
        sessionTimer = GetNode<SessionTimer>("SessionTimerContainer/SessionTimer");
        coinCounter = GetNode<CoinCounter>("CoinCounterContainer/CoinCounter");

        // Deferred so the scene tree finishes setting up before a node is added to the current
        // scene; CreateGameOverUI's null check keeps a later direct call from adding a second
        // overlay.
        CallDeferred(nameof(CreateGameOverUI));
        // The player is usually still null here, so player signals are normally connected later by
        // SetPlayer.
        ConnectSignals();
        // Starts a session immediately, so the timer runs from HUD load rather than from
        // SetPlayer.
        StartGameSession();

        GD.Print("HUD initialized and added to 'hud' group");
    }

    public override void _ExitTree()
    {
        // Each disconnect is checked with IsConnected first, since Godot reports an error when
        // disconnecting a signal that isn't connected.
        DisconnectAllSignals();
        base._ExitTree();
    }

    private void CreateGameOverUI()
    {
        // 检查是否已经创建了GameOverUI
        if (gameOverUI != null)
        {
            GD.Print("Game Over UI already exists");
            return;
        }

        try
        {
            // The overlay goes into the current scene, not under the HUD, so it is freed on its
            // own in OnReturnToMainMenu.
            gameOverUI = new GameOverUI();

            // 将GameOverUI添加到当前场景（CanvasLayer会自己处理UI）
            GetTree().CurrentScene.AddChild(gameOverUI);

            // 连接信号
            gameOverUI.ReturnToMainMenu += OnReturnToMainMenu;

            GD.Print("Game Over UI (CanvasLayer) created and added to scene successfully");
            GD.Print("Game Over UI signals connected - ReturnToMainMenu");
        }
        catch (Exception ex)
        {
            GD.PrintErr("Failed to create Game Over UI: " + ex.Message);
            // Leaves the field null so ShowGameOverScreen will try to create the overlay again.
            gameOverUI = null;
        }
    }

    private void DisconnectAllSignals()
    {
        if (player != null && GodotObject.IsInstanceValid(player)) DisconnectPlayerSignals();

        if (PlayerAttributeManager.Instance != null)
        {
            if (PlayerAttributeManager.Instance.IsConnected("MaxHealthChanged", new Callable(this, nameof(OnMaxHealthChanged))))
                PlayerAttributeManager.Instance.Disconnect("MaxHealthChanged", new Callable(this, nameof(OnMaxHealthChanged)));
            if (PlayerAttributeManager.Instance.IsConnected("HealthChanged", new Callable(this, nameof(OnHealthChanged))))
                PlayerAttributeManager.Instance.Disconnect("HealthChanged", new Callable(this, nameof(OnHealthChanged)));
        }
    }

    private void DisconnectPlayerSignals()
    {
        if (player == null || !GodotObject.IsInstanceValid(player))
            return;

        // Looks up the same Health child that ConnectPlayerSignals used.
        var health = player.GetNode<Health>("Health");
        if (health != null && GodotObject.IsInstanceValid(health))
        {
            if (health.HasSignal("HealthChanged") && health.IsConnected("HealthChanged", new Callable(this, nameof(OnPlayerHealthChanged))))
                health.Disconnect("HealthChanged", new Callable(this, nameof(OnPlayerHealthChanged)));
            if (health.HasSignal("PlayerDied") && health.IsConnected("PlayerDied", new Callable(this, nameof(OnPlayerDied))))
                health.Disconnect("PlayerDied", new Callable(this, nameof(OnPlayerDied)));
        }

        if (player.HasSignal("enemy_defeated") && player.IsConnected("enemy_defeated", new Callable(this, nameof(OnEnemyDefeated))))
            player.Disconnect("enemy_defeated", new Callable(this, nameof(OnEnemyDefeated)));
    }

    private void ConnectSignals()
    {
        ConnectAttributeManagerSignals();

        if (player != null)
        {
            ConnectPlayerSignals();
        }
    }

    private void ConnectAttributeManagerSignals()
    {
        // Deferred so the manager's singleton has a chance to be set up before the first lookup.
        CallDeferred(nameof(DelayedConnectAttributeManagerSignals));
    }

    private void DelayedConnectAttributeManagerSignals()
    {
        if (PlayerAttributeManager.Instance != null)
        {
            var manager = PlayerAttributeManager.Instance;
            if (!manager.IsConnected("MaxHealthChanged", new Callable(this, nameof(OnMaxHealthChanged))))
                manager.Connect("MaxHealthChanged", new Callable(this, nameof(OnMaxHealthChanged)));
            if (!manager.IsConnected("HealthChanged", new Callable(this, nameof(OnHealthChanged))))
                manager.Connect("HealthChanged", new Callable(this, nameof(OnHealthChanged)));

            // Values are rounded to whole numbers for the bar, e.g. 87.4 shows as 87.
            int maxHealth = Mathf.RoundToInt(manager.GetCurrentMaxHP());
            int currentHealth = Mathf.RoundToInt(manager.GetCurrentHP());
            // The bar gets its maximum first, then the current value from the manager.
            healthBar.Initialize(maxHealth);
            healthBar.UpdateHealth(currentHealth);

            GD.Print($"HUD connected to PlayerAttributeManager - Max HP: {maxHealth}, Current HP: {currentHealth}");
        }
        else
        {
            // Retries every 0.5 s on a one-shot timer, with no limit, until the singleton exists.
            GetTree().CreateTimer(0.5).Timeout += DelayedConnectAttributeManagerSignals;
        }
    }

    public void SetPlayer(Node2D playerNode)
    {
        if (player != null)
        {
            // Unhooks the old player so its death or kills no longer reach this HUD.
            DisconnectPlayerSignals();
        }

        player = playerNode;

        if (player != null)
        {
            // Starting from the new player's position keeps the first frame from counting the jump
            // from the old position as movement.
            lastPlayerPosition = player.GlobalPosition;
            ConnectPlayerSignals();
        }
        else
        {
            GD.PrintErr("HUD: SetPlayer called with null player");
        }
    }

    private void ConnectPlayerSignals()
    {
        // Health changes arrive both from this node and from the attribute manager; both update
        // the same bar.
        var health = player.GetNode<Health>("Health");
        if (health != null)
        {
            if (health.HasSignal("HealthChanged") && !health.IsConnected("HealthChanged", new Callable(this, nameof(OnPlayerHealthChanged))))
                health.Connect("HealthChanged", new Callable(this, nameof(OnPlayerHealthChanged)));
            if (health.HasSignal("PlayerDied") && !health.IsConnected("PlayerDied", new Callable(this, nameof(OnPlayerDied))))
                health.Connect("PlayerDied", new Callable(this, nameof(OnPlayerDied)));
        }

        if (player.HasSignal("enemy_defeated") && !player.IsConnected("enemy_defeated", new Callable(this, nameof(OnEnemyDefeated))))
            player.Connect("enemy_defeated", new Callable(this, nameof(OnEnemyDefeated)));
    }

    public void StartGameSession()
    {
        isGameActive = true;
        sessionStartTime = Time.GetUnixTimeFromSystem();

        // Coins, kills and distance are zeroed so the rewards only cover this session.
        coinCounter.ResetCoins();
        enemiesDefeated = 0;
        totalDistanceMoved = 0f;

        sessionTimer.StartTimer();
    }

    public void EndGameSession()
    {
        // Only the first call after StartGameSession stops the timer.
        if (!isGameActive)
            return;

        isGameActive = false;

        sessionTimer.StopTimer();

        GD.Print("Game session ended");
    }

    public override void _Process(double delta)
    {
        if (!isGameActive || player == null)
            return;

        var currentPlayerPos = player.GlobalPosition;
        // Straight-line distance between frame positions, so any sudden position jump counts in
        // full toward the exploration reward.
        float distanceMoved = lastPlayerPosition.DistanceTo(currentPlayerPos);
        totalDistanceMoved += distanceMoved;
        lastPlayerPosition = currentPlayerPos;

        // The timer is advanced from here, so it stops updating once the session ends or the
        // player is cleared.
        sessionTimer.UpdateTimer();
    }

    private void OnMaxHealthChanged(float newMaxHealth)
    {
        int maxHealth = Mathf.RoundToInt(newMaxHealth);
        healthBar.Initialize(maxHealth);
        GD.Print($"HUD: Max health updated to {maxHealth}");
    }

    private void OnHealthChanged(float newHealth)
    {
        int currentHealth = Mathf.RoundToInt(newHealth);
        healthBar.UpdateHealth(currentHealth);
        GD.Print($"HUD: Health updated to {currentHealth}");
    }

    private void OnPlayerHealthChanged(float newHealth, float maxHealth)
    {
        healthBar.UpdateHealth(Mathf.RoundToInt(newHealth));
    }

    private void OnPlayerDied()
    {
        // Health reports death again on each hit at 0; only the run's first death ends it and pays
        if (!isGameActive)
            return;

        GD.Print("HUD received player death signal");

        // Runs before ShowGameOverScreen, which still reads the running timer; EndGameSession
        // stops it afterwards.
        DestroyAllEnemies();
        DisablePlayer();

        ShowGameOverScreen();

        EndGameSession();
    }

    private void DestroyAllEnemies()
    {
        GD.Print("=== Destroying all enemies on player death ===");

        var enemySpawner = EnemySpawner.Instance;
        if (enemySpawner != null)
        {
            GD.Print("Using EnemySpawner to clear enemies");
            // The group sweep below still runs, catching enemies the spawner does not track; nodes
            // it already queued are skipped.
            enemySpawner.ClearAllEnemies();
        }

        var enemyNodes = GetTree().GetNodesInGroup("enemies");
        GD.Print($"Found {enemyNodes.Count} enemy nodes to destroy");

        foreach (var node in enemyNodes)
        {
            // GetNodesInGroup returns an array, so removing nodes from the group inside this loop
            // is fine.
            if (node != null && GodotObject.IsInstanceValid(node) && !node.IsQueuedForDeletion())
            {
                GD.Print($"Destroying enemy: {node.Name}");
                // Queued nodes stay in the tree until the end of the frame; leaving the group now
                // keeps other group queries this frame from finding them.
                if (node.IsInGroup("enemies"))
                    node.RemoveFromGroup("enemies");
                node.QueueFree();
            }
        }

        GD.Print("All enemies destroyed");
    }

    private void DisablePlayer()
    {
        if (player != null && GodotObject.IsInstanceValid(player))
        {
            // Players of other node types are only logged, not frozen.
            if (player is CharacterBody2D body)
            {
                body.SetPhysicsProcess(false);
                body.SetProcess(false);

                // Disabling the collision shape also stops anything from hitting or touching the
                // frozen body.
                if (body.GetNode<CollisionShape2D>("CollisionShape2D") != null)
                    body.GetNode<CollisionShape2D>("CollisionShape2D").Disabled = true;
            }

            GD.Print("Player disabled");
        }
    }

    private void CleanupOldPlayer()
    {
        if (player != null && GodotObject.IsInstanceValid(player) && !player.IsQueuedForDeletion())
        {
            GD.Print("Cleaning up old player node");
            player.QueueFree();
            // Clearing the reference stops _Process and keeps later calls from touching the freed
            // node.
            player = null;
        }

        // Also frees any other node in the players group, covering players this HUD never tracked.
        var playersInGroup = GetTree().GetNodesInGroup("players");
        foreach (Node playerNode in playersInGroup)
        {
            if (GodotObject.IsInstanceValid(playerNode) && !playerNode.IsQueuedForDeletion())
            {
                GD.Print($"Cleaning up additional player node: {playerNode.Name}");
                playerNode.QueueFree();
            }
        }
    }

    private void ResetHUDToInitialState()
    {
        GD.Print("Resetting HUD to initial state");

        // Stays false until StartGameSession is called again, so _Process and death handling stay
        // idle in the menu.
        isGameActive = false;
        enemiesDefeated = 0;
        totalDistanceMoved = 0f;
        lastPlayerPosition = Vector2.Zero;

        if (healthBar != null && PlayerAttributeManager.Instance != null)
        {
            int maxHealth = Mathf.RoundToInt(PlayerAttributeManager.Instance.GetCurrentMaxHP());
            healthBar.Initialize(maxHealth);
            // The bar is shown full at the manager's current maximum.
            healthBar.UpdateHealth(maxHealth);
        }

        if (sessionTimer != null)
        {
            sessionTimer.StopTimer();
            sessionTimer.ResetTimer();
        }

        if (coinCounter != null)
        {
            coinCounter.ResetCoins();
        }

        GD.Print("HUD reset complete - ready for new game");
    }

    private void ShowGameOverScreen()
    {
        GD.Print("=== Showing Game Over Screen ===");

        // Covers the deferred creation having failed, or the overlay having been freed by a return
        // to the menu.
        if (gameOverUI == null)
        {
            CreateGameOverUI();

            if (gameOverUI == null)
            {
                GD.PrintErr("Failed to create GameOverUI!");
                return;
            }
        }

        string timeString = "00:00";
        double elapsedSeconds = 0f;

        if (sessionTimer != null)
        {
            elapsedSeconds = sessionTimer.GetElapsedTimeInSeconds();
            timeString = sessionTimer.GetFormattedTime();

            GD.Print($"=== SessionTimer Debug Info ===");
            GD.Print($"SessionTimer is running: {sessionTimer.IsRunning}");
            GD.Print($"SessionTimer elapsed seconds: {elapsedSeconds}");
            GD.Print($"SessionTimer formatted time: {timeString}");

            // If the timer reports nothing but a start time exists, the wall-clock difference is
            // shown instead, e.g. 125 s becomes "02:05".
            if (elapsedSeconds <= 0 && sessionStartTime > 0)
            {
                double currentTime = Time.GetUnixTimeFromSystem();
                double calculatedSeconds = currentTime - sessionStartTime;
                timeString = FormatTimeBackup(calculatedSeconds);
                GD.Print($"Using backup time calculation: {calculatedSeconds} seconds -> {timeString}");
            }
        }
        else
        {
            GD.PrintErr("SessionTimer is null!");
            if (sessionStartTime > 0)
            {
                double currentTime = Time.GetUnixTimeFromSystem();
                double calculatedSeconds = currentTime - sessionStartTime;
                timeString = FormatTimeBackup(calculatedSeconds);
                GD.Print($"SessionTimer null, using backup calculation: {timeString}");
            }
        }

        // Read before EndGameSession, while counters still hold this run's values.
        var gameStats = new GameOverUI.GameStats
        {
            EnemiesDefeated = enemiesDefeated,
            GameTime = timeString,
            DistanceMoved = totalDistanceMoved,
            CoinsCollected = coinCounter.GetCurrentCoins(),
            BaseReward = 1,
            TimeReward = CalculateTimeReward(),
            BattleReward = CalculateBattleReward(),
            ExplorationReward = CalculateExplorationReward()
        };

        // Sum of the four parts: e.g. base 1 + time 20 + battle 30 + exploration 2 = 53.
        gameStats.TotalDiamonds = gameStats.BaseReward + gameStats.TimeReward +
                                 gameStats.BattleReward + gameStats.ExplorationReward;

        GD.Print($"Game stats - Enemies: {gameStats.EnemiesDefeated}, Time: {gameStats.GameTime}, " +
                  $"Distance: {gameStats.DistanceMoved:F0}, Coins: {gameStats.CoinsCollected}");
        GD.Print($"Rewards - Base: {gameStats.BaseReward}, Time: {gameStats.TimeReward}, " +
                  $"Battle: {gameStats.BattleReward}, Exploration: {gameStats.ExplorationReward}, Total: {gameStats.TotalDiamonds}");

        gameOverUI.ShowGameOver(gameStats);

        GD.Print("Game Over UI display requested");
    }

    private int CalculateTimeReward()
    {
        // Measured by wall clock from sessionStartTime, not from the session timer.
        double minutesPlayed = (Time.GetUnixTimeFromSystem() - sessionStartTime) / 60.0;
        // Two per minute, truncated and capped at 60: 10 minutes gives 20, 45 minutes gives
        // min(90, 60) = 60.
        int reward = Mathf.Min((int)(minutesPlayed * 2), 60);

        // The cap is reached at 30 minutes, so the bonus only lifts capped values: 45 minutes
        // gives (int)(60 * 1.1) = 66; exactly 30 minutes stays 60.
        if (minutesPlayed > 30)
        {
            reward = (int)(reward * 1.1f);
        }

        return reward;
    }

    private int CalculateBattleReward()
    {
        // Three per kill: 10 kills give 30.
        int reward = enemiesDefeated * 3;

        if (enemiesDefeated > 50)
        {
            // Above 50 kills the total is raised by a quarter and truncated: 51 kills give 153 ->
            // 191, 60 kills give 180 -> 225.
            reward = (int)(reward * 1.25f);
        }

        return reward;
    }

    private int CalculateExplorationReward()
    {
        // One per 10000 units moved, truncated: 25000 units give 2, 9999 give 0.
        return (int)(totalDistanceMoved / 10000.0f);
    }

    private string FormatTimeBackup(double seconds)
    {
        // Fractions are dropped, e.g. 125.9 s counts as 125.
        int totalSeconds = Mathf.FloorToInt((float)seconds);
        int hours = totalSeconds / 3600;
        int minutes = (totalSeconds % 3600) / 60;
        int secs = totalSeconds % 60;

        // Hours appear only when present: 3725 s gives "1:02:05", 125 s gives "02:05".
        if (hours > 0)
        {
            return $"{hours}:{minutes:D2}:{secs:D2}";
        }
        else
        {
            return $"{minutes:D2}:{secs:D2}";
        }
    }

    private void OnEnemyDefeated()
    {
        // Only counted through the player's enemy_defeated signal, which SetPlayer connects.
        enemiesDefeated++;
        GD.Print($"Enemy defeated! Total: {enemiesDefeated}");
    }

    public void AddCoins(int amount)
    {
        // Public entry point so other nodes can credit coins to the counter shown here.
        coinCounter.AddCoins(amount);
    }

    private void OnReturnToMainMenu()
    {
        GD.Print("HUD: Received return to main menu signal from Game Over UI");

        // The player is freed before the reset, so the HUD holds no player until SetPlayer is
        // called again.
        CleanupOldPlayer();
        ResetHUDToInitialState();

        if (gameOverUI != null)
        {
            gameOverUI.QueueFree();
            // Nulling the field makes the next death create a fresh overlay.
            gameOverUI = null;
        }

        // SwitchToMainMenu is tried first, then ShowMainMenu; only the first node in the group is
        // used.
        var testController = GetTree().GetFirstNodeInGroup("test_controller");
        if (testController != null)
        {
            if (testController.HasMethod("SwitchToMainMenu"))
            {
                testController.Call("SwitchToMainMenu");
                GD.Print("Called SwitchToMainMenu on test controller");
            }
            else if (testController.HasMethod("ShowMainMenu"))
            {
                testController.Call("ShowMainMenu");
                GD.Print("Called ShowMainMenu on test controller");
            }
            else
            {
                GD.PrintErr("Test controller does not have SwitchToMainMenu or ShowMainMenu method");
            }
        }
        else
        {
            GD.PrintErr("Test controller not found in 'test_controller' group");
        }
    }
}
