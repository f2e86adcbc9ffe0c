/*
 * Drives a three-state flow (Authentication, MainMenu, InGame) by toggling the visibility of UI
 * controls and scene nodes found under fixed child paths. _Ready looks up the references, connects
 * the main-menu signals, shows the authentication UI and starts a half-second timer that polls
 * AuthData until a login is seen, then moves to the main menu. The menu's start and continue
 * signals prepare a run through GameStateManager, enable battle systems through
 * BattleSystemIntegrator and switch to InGame. Escape during play pauses the run and returns to
 * the menu, which disables battle systems. Player, level and pickup references are fetched again
 * whenever they are null or freed, with deferred retries and a rebuilt pickup on each new game.
 */
using Godot;
using System;
using System.Linq;

public partial class ComprehensiveTestController : Node
{
    public enum GameState
    {
        Authentication,
        MainMenu,
        InGame
    }

    private Control authUI;
    private Control shopUI;
    private Control inventoryUI;
    private Control mainMenuUI;
    private HUD gameHUD;
    private CanvasItem level01;
    private CanvasItem player;
    private CanvasItem pickup;
    private GameState currentState;

    public override void _Ready()
    {
        // Registers the node in the "test_controller" group, so GetNodesInGroup with that name
        // returns it.
        base.AddToGroup("test_controller");
        GD.Print("ComprehensiveTestController: Initializing...");
        // The order matters: signals can only be connected once mainMenuUI is resolved, and
        // SetInitialState needs every reference so it can hide all but the authentication UI.
        GetUIReferences();
        ConnectSignals();
        SetInitialState();
        
        // Set up timer to regularly check authentication status
        Timer timer = new Timer();
        // A Timer's OneShot defaults to false, so CheckAuthenticationStatus runs every half second
        // until it frees this timer itself.
        timer.WaitTime = 0.5; // Check every 0.5 seconds
        timer.Timeout += CheckAuthenticationStatus;
        AddChild(timer);
        timer.Start();
        
        GD.Print("ComprehensiveTestController: Initialization complete");
    }

    public override void _Input(InputEvent @event)
    {
        // Handle input event in _Input method
        if (@event is InputEventKey keyEvent && keyEvent.Pressed)
        {
            // Keycode is the layout-mapped key. Only presses reach this point; releases fail the
            // Pressed test and are ignored.
            if (keyEvent.Keycode == Key.Escape)
            {
                // Outside InGame, Escape only logs and is left unhandled, so it still propagates,
                // for example to the main menu or the authentication UI.
                if (currentState == GameState.InGame)
                {
                    GD.Print($"ESC pressed in game state, switching to main menu. Current state: {currentState}");
                    // Pause game state
                    GameStateManager.Instance?.PauseGame();
                    // Directly switch to main menu
                    SwitchToMainMenu();
                    // Mark input as handled, prevent further processing
                    GetViewport().SetInputAsHandled();
                }
                else
                {
                    GD.Print($"ESC pressed but not in game state. Current state: {currentState}");
                }
            }
        }
    }

    /// <summary>
    /// _Input runs first and marks the same Escape-in-game event as handled. So this path only acts
    /// when the event reaches unhandled input without _Input having consumed it, and it repeats the
    /// same pause-then-menu steps.
    /// </summary>
    public override void _UnhandledInput(InputEvent @event)
    {
        // Backup handling ESC key, if _Input doesn't handle
        if (@event is InputEventKey keyEvent && keyEvent.Pressed)
        {
            if (keyEvent.Keycode == Key.Escape && currentState == GameState.InGame)
            {
                GD.Print("Handling ESC in _UnhandledInput");
                // Pause game state
                GameStateManager.Instance?.PauseGame();
                SwitchToMainMenu();
                GetViewport().SetInputAsHandled();
            }
        }
    }

    /// <summary>
    /// Each lookup has its own try block, so one failure leaves the other fields resolved. A failed
    /// lookup leaves its field null, and every later use of these fields checks for null first.
    /// </summary>
    private void GetUIReferences()
    {
        try
        {
            authUI = GetNode<Control>("CanvasLayer/AuthUI");
        }
        catch (Exception)
        {
            authUI = null;
            GD.PrintErr("Failed to get AuthUI reference");
        }

        try
        {
            shopUI = GetNode<Control>("CanvasLayer/ShopUI");
        }
        catch (Exception)
        {
            shopUI = null;
            GD.PrintErr("Failed to get ShopUI reference");
        }

        try
        {
            inventoryUI = GetNode<Control>("CanvasLayer/InventoryUI");
        }
        catch (Exception)
        {
            inventoryUI = null;
            GD.PrintErr("Failed to get InventoryUI reference");
        }

        try
        {
            mainMenuUI = GetNode<Control>("CanvasLayer/MainMenuUI");
        }
        catch (Exception)
        {
            mainMenuUI = null;
            GD.PrintErr("Failed to get MainMenuUI reference");
        }

        try
        {
            gameHUD = GetNode<HUD>("CanvasLayer/GameHUD");
        }
        catch (Exception)
        {
            gameHUD = null;
            GD.PrintErr("Failed to get GameHUD reference");
        }

        try
        {
            // The `as` cast yields null, not an exception, when the node exists but is not a
            // CanvasItem.
            level01 = GetNode("Level01") as CanvasItem;
        }
        catch (Exception)
        {
            level01 = null;
            GD.PrintErr("Failed to get Level01 reference");
        }

        try
        {
            player = GetNode("Player") as CanvasItem;
        }
        catch (Exception)
        {
            player = null;
            GD.PrintErr("Failed to get Player reference");
        }

        try
        {
            // Pickup node might not exist after being recreated
            if (HasNode("Pickup"))
            {
                pickup = GetNode("Pickup") as CanvasItem;
                GD.Print("Initial Pickup reference found");
            }
            else
            {
                pickup = null;
                GD.Print("Initial Pickup node not found in scene");
            }
        }
        catch (Exception e)
        {
            pickup = null;
            GD.PrintErr("Failed to get initial Pickup reference: " + e.Message);
        }
    }

    /// <summary>
    /// HasSignal guards each connection, so a menu lacking one of these signals leaves that action
    /// unconnected instead of raising an error.
    /// </summary>
    private void ConnectSignals()
    {
        // Connect UI signals
        if (mainMenuUI != null && mainMenuUI.HasSignal("StartGame"))
        {
            mainMenuUI.Connect("StartGame", new Callable(this, nameof(OnStartGame)));
        }
        if (mainMenuUI != null && mainMenuUI.HasSignal("ContinueGame"))
        {
            mainMenuUI.Connect("ContinueGame", new Callable(this, nameof(OnContinueGame)));
        }
        if (mainMenuUI != null && mainMenuUI.HasSignal("ExitGame"))
        {
            mainMenuUI.Connect("ExitGame", new Callable(this, nameof(OnExitGame)));
        }
    }

    /// <summary>
    /// Startup always begins at Authentication, and nothing leaves that state until
    /// CheckAuthenticationStatus sees a login.
    /// </summary>
    private void SetInitialState()
    {
        currentState = GameState.Authentication;
        UpdateUIVisibility();
    }

    /// <summary>
    /// Hides everything, then shows only the set that belongs to currentState. Each state switch
    /// therefore replaces the visible set rather than adding to it. IsInstanceValid skips
    /// references whose Godot object has already been freed even though the C# field still holds
    /// it.
    /// </summary>
    private void UpdateUIVisibility()
    {
        // Hide all UI by default
        if (authUI != null && GodotObject.IsInstanceValid(authUI))
            authUI.Visible = false;
        if (mainMenuUI != null && GodotObject.IsInstanceValid(mainMenuUI))
            mainMenuUI.Visible = false;
        if (shopUI != null && GodotObject.IsInstanceValid(shopUI))
            shopUI.Visible = false;
        if (inventoryUI != null && GodotObject.IsInstanceValid(inventoryUI))
            inventoryUI.Visible = false;
        if (gameHUD != null && GodotObject.IsInstanceValid(gameHUD))
            gameHUD.Visible = false;
        if (level01 != null && GodotObject.IsInstanceValid(level01))
            level01.Visible = false;
        if (player != null && GodotObject.IsInstanceValid(player))
            player.Visible = false;
        if (pickup != null && GodotObject.IsInstanceValid(pickup))
            pickup.Visible = false;

        // Show UI based on current state
        switch (currentState)
        {
            case GameState.Authentication:
                if (authUI != null && GodotObject.IsInstanceValid(authUI))
                    authUI.Visible = true;
                break;
            // ShowMainMenu is called only when the menu exposes that method. Visibility alone is
            // set in either case.
            case GameState.MainMenu:
                if (mainMenuUI != null && GodotObject.IsInstanceValid(mainMenuUI))
                {
                    mainMenuUI.Visible = true;
                    // Call ShowMainMenu method if the menu provides it
                    if (mainMenuUI.HasMethod("ShowMainMenu"))
                    {
                        mainMenuUI.Call("ShowMainMenu");
                    }
                }
                break;
            // InGame shows the level, player, pickup, inventory, shop and HUD, which are six items
            // in total. A null or freed item is skipped and logged, and the others are still
            // shown.
            case GameState.InGame:
                if (level01 != null && GodotObject.IsInstanceValid(level01))
                {
                    level01.Visible = true;
                    GD.Print("Level01 visible");
                }
                if (player != null && GodotObject.IsInstanceValid(player))
                {
                    player.Visible = true;
                    GD.Print("Player visible");
                }
                else
                {
                    GD.Print("Warning: Player node not available");
                }
                if (pickup != null && GodotObject.IsInstanceValid(pickup))
                {
                    pickup.Visible = true;
                    GD.Print("Pickup visible");
                }
                else
                {
                    GD.Print("Info: Pickup node not available (may have been collected or destroyed)");
                }
                
                // Always show InventoryUI and ShopUI in InGame
                if (inventoryUI != null && GodotObject.IsInstanceValid(inventoryUI))
                    inventoryUI.Visible = true;
                if (shopUI != null && GodotObject.IsInstanceValid(shopUI))
                    shopUI.Visible = true;
                
                if (gameHUD != null && GodotObject.IsInstanceValid(gameHUD))
                {
                    gameHUD.Visible = true;
                    // Set player reference for HUD
                    if (player != null && GodotObject.IsInstanceValid(player))
                    {
                        // The `as` cast gives null when the player is not a Node2D, and that null
                        // is what reaches SetPlayer in that case.
                        gameHUD.SetPlayer(player as Node2D);
                    }
                }
                break;
        }
        
        GD.Print($"Game state changed to: {currentState}");
    }

    /// <summary>
    /// The steps run in a fixed order. The run is reset first, then the player, then the HUD
    /// session. The pickup rebuild is queued and runs only after this method and the InGame switch
    /// finish. Enemies are cleared before battle systems start, so the initial spawn is not added
    /// to leftover enemies.
    /// </summary>
    public void OnStartGame()
    {
        GD.Print("TestController: Starting new game");
        
        // Complete reset for new game
        GameStateManager.Instance?.StartGame(true);
        
        // Reset player state
        GameStateManager.Instance?.ResetPlayerToInitialState();
        // The HUD's time, kills and coins start with the run, also when the player is not recreated
        gameHUD?.StartGameSession();
        
        // Recreate pickup items
        RecreatePickupItems();
        
        // A paused run's enemies go with it; a death clears them in HUD
        EnemySpawner.Instance?.ClearAllEnemies();
        EnableBattleSystems();
        SwitchToInGame();
    }

    /// <summary>
    /// Unlike a new game, this keeps the existing player, pickup and enemies. It only resumes
    /// through GameStateManager before enabling battle systems and showing the game.
    /// </summary>
    private void OnContinueGame()
    {
        GD.Print("Continuing game");
        GameStateManager.Instance?.ContinueGame();
        EnableBattleSystems();
        SwitchToInGame();
    }

    private void OnExitGame()
    {
        GD.Print("Exiting game");
        // Quit asks the scene tree to end the application.
        GetTree().Quit();
    }

    /// <summary>
    /// Only logs. The state stays InGame, so the views do not change when a run ends; any move away
    /// from the game comes from another call.
    /// </summary>
    private void OnGameStateManagerChanged(bool hasActiveGame)
    {
        // When game state was set to no active game (usually Game Over), wait for the user's choice
        if (!hasActiveGame && currentState == GameState.InGame)
        {
            GD.Print("Game ended detected by GameStateManager");
            // Don't switch immediately, wait for Game Over UI user choice
            GD.Print("Waiting for Game Over UI user choice...");
        }
    }

    /// <summary>
    /// Battle systems are disabled before the view changes, so enemies stop working while the menu
    /// is shown.
    /// </summary>
    public void SwitchToMainMenu()
    {
        currentState = GameState.MainMenu;
        DisableBattleSystems();
        UpdateUIVisibility();
    }

    /// <summary>
    /// References are refreshed before visibility is updated, so nodes recreated since the last
    /// switch are the ones made visible.
    /// </summary>
    public void SwitchToInGame()
    {
        GD.Print("Switching to InGame state...");
        currentState = GameState.InGame;
        
        // Refresh references to ensure player and other objects are available
        GD.Print("Refreshing game object references...");
        RefreshGameObjectReferences();
        
        GD.Print("Updating UI visibility...");
        UpdateUIVisibility();
        
        GD.Print("Successfully switched to InGame state");
    }

    public void SwitchToAuthentication()
    {
        currentState = GameState.Authentication;
        UpdateUIVisibility();
    }

    public GameState GetCurrentState()
    {
        return currentState;
    }

    /// <summary>
    /// Acts only while in Authentication, and only when AuthData.Instance exists and reports a
    /// login. Otherwise each tick does nothing.
    /// </summary>
    private void CheckAuthenticationStatus()
    {
        if (currentState == GameState.Authentication && AuthData.Instance != null && AuthData.Instance.IsLoggedIn())
        {
            GD.Print("Authentication successful, switching to main menu");
            SwitchToMainMenu();
            // Clean up timers
            foreach (var timer in GetChildren().OfType<Timer>())
            {
                // Frees every Timer child, which includes the polling timer, so the check stops
                // after the first successful login. QueueFree defers the removal to the end of the
                // frame. SceneTreeTimers from GetTree().CreateTimer are not children and are not
                // affected.
                timer.QueueFree();
            }
        }
    }
    
    /// <summary>
    /// Only references that are null or freed are looked up again; valid ones are kept even if
    /// another node of the same name now exists. All three lookups go by fixed child names.
    /// </summary>
    private void RefreshGameObjectReferences()
    {
        // Re-acquire references to current game objects
        
        // Always try to refresh pickup reference as it might not exist after being collected
        if (pickup == null || !GodotObject.IsInstanceValid(pickup))
        {
            try
            {
                if (HasNode("Pickup"))
                {
                    pickup = GetNode("Pickup") as CanvasItem;
                    GD.Print("Successfully found Pickup node");
                }
                else
                {
                    pickup = null;
                    GD.Print("Pickup node not found in scene");
                }
            }
            catch (Exception e)
            {
                pickup = null;
                GD.Print("Failed to get Pickup node: " + e.Message);
            }
        }
        
        // Re-acquire Player reference
        if (player == null || !GodotObject.IsInstanceValid(player))
        {
            try
            {
                if (HasNode("Player"))
                {
                    player = GetNode("Player") as CanvasItem;
                    GD.Print("Successfully found Player node");
                }
                else
                {
                    // When Player is absent, the field becomes null for now and a deferred chain
                    // starts. DelayedPlayerRefresh resets the player through GameStateManager,
                    // then defers RetryPlayerReference, which looks for the node again. The
                    // same-frame UpdateUIVisibility call therefore logs the player as unavailable.
                    GD.Print("Player node not found, requesting from GameStateManager...");
                    if (GameStateManager.Instance != null)
                    {
                        CallDeferred(nameof(DelayedPlayerRefresh));
                    }
                    else
                    {
                        GD.PrintErr("GameStateManager.Instance is null, cannot create Player");
                    }
                    player = null;
                }
            }
            catch (Exception e)
            {
                player = null;
                GD.Print("Failed to get Player node: " + e.Message);
            }
        }
        
        if (level01 == null || !GodotObject.IsInstanceValid(level01))
        {
            try
            {
                if (HasNode("Level01"))
                {
                    level01 = GetNode("Level01") as CanvasItem;
                    GD.Print("Successfully found Level01 node");
                }
                else
                {
                    level01 = null;
                    GD.Print("Level01 node not found in scene");
                }
            }
            catch (Exception e)
            {
                level01 = null;
                GD.Print("Failed to get Level01 node: " + e.Message);
            }
        }
    }
    
    /// <summary>
    /// Runs at idle time after the frame's current processing. The second CallDeferred pushes the
    /// lookup back once more, after ResetPlayerToInitialState has had its own effect.
    /// </summary>
    private void DelayedPlayerRefresh()
    {
        // Player is being created by GameStateManager, try again after delay
        if (GameStateManager.Instance != null)
        {
            // Ensure fresh Player instance
            GameStateManager.Instance.ResetPlayerToInitialState();
            CallDeferred(nameof(RetryPlayerReference));
        }
    }
    
    // Method to handle player recreation notification
    public void OnPlayerRecreated(CharacterBody2D newPlayer)
    {
        GD.Print("ComprehensiveTestController: Player recreated, updating references");
        player = newPlayer;
        
        // Ensure new player is visible
        if (player != null)
        {
            player.Visible = true;
        }
        
        // Refresh all references after player recreation
        RefreshGameObjectReferences();
        
        // Re-enable battle systems with new player reference
        CallDeferred(nameof(DelayedEnableBattleSystems));
    }
    
    private void DelayedEnableBattleSystems()
    {
        EnableBattleSystems();
    }
    
    /// <summary>
    /// Forwards to GameStateManager only during play. In the menu or authentication states it does
    /// nothing.
    /// </summary>
    private void UpdateGameState()
    {
        // Update current game state through GameStateManager
        if (currentState == GameState.InGame && GameStateManager.Instance != null)
        {
            GameStateManager.Instance.UpdateCurrentGameState();
        }
    }
    
    /// <summary>
    /// Sets the field only when a Player node exists. If it is still absent, the field stays null
    /// and nothing is retried. The node is made visible here because the earlier UpdateUIVisibility
    /// pass could not reach it.
    /// </summary>
    private void RetryPlayerReference()
    {
        try
        {
            if (HasNode("Player"))
            {
                player = GetNode("Player") as CanvasItem;
                if (player != null)
                {
                    player.Visible = true;
                    GD.Print("Successfully found Player node after GameStateManager refresh");
                }
            }
        }
        catch (Exception e)
        {
            GD.Print("Still failed to get Player node after refresh: " + e.Message);
        }
    }
    
    /// <summary>
    /// Has three outcomes. With no integrator, it retries once after 0.5 seconds. With an
    /// uninitialized integrator, it waits for its SystemsInitialized event. With a ready
    /// integrator, it enables the systems at once. The early returns mean SwitchToInGame in the
    /// caller still runs right away in every case.
    /// </summary>
    private void EnableBattleSystems()
    {
        GD.Print("Enabling battle systems...");
        
        try {
            BattleSystemIntegrator battleIntegrator = BattleSystemIntegrator.Instance;
            if (battleIntegrator == null)
            {
                GD.Print("BattleSystemIntegrator instance not found, looking for it in scene...");
                // Try again after a delay in case BattleSystemIntegrator is initializing
                GetTree().CreateTimer(0.5).Timeout += () => {
                    TryFindAndEnableBattleSystem();
                };
                return;
            }
            
            if (!battleIntegrator.IsInitialized)
            {
                GD.Print("BattleSystemIntegrator not yet initialized, waiting...");
                // Wait for initialization
                battleIntegrator.SystemsInitialized += () => {
                    DoEnableBattleSystems(battleIntegrator);
                };
                return;
            }
            
            DoEnableBattleSystems(battleIntegrator);
        }
        catch (Exception e) {
            GD.PrintErr("Error in EnableBattleSystems: " + e.Message);
        }
    }
    
    /// <summary>
    /// This is the single delayed retry. If the integrator is still missing, the failure is only
    /// logged and battle systems stay off.
    /// </summary>
    private void TryFindAndEnableBattleSystem()
    {
        try {
            var battleIntegrator = BattleSystemIntegrator.Instance;
            if (battleIntegrator != null)
            {
                if (battleIntegrator.IsInitialized)
                {
                    DoEnableBattleSystems(battleIntegrator);
                }
                else
                {
                    GD.Print("Found BattleSystemIntegrator but not initialized, waiting...");
                    battleIntegrator.SystemsInitialized += () => {
                        DoEnableBattleSystems(battleIntegrator);
                    };
                }
            }
            else
            {
                GD.PrintErr("BattleSystemIntegrator still not found after delay!");
            }
        }
        catch (Exception e) {
            GD.PrintErr("Error in TryFindAndEnableBattleSystem: " + e.Message);
        }
    }
    
    /// <summary>
    /// Enables the systems, schedules the initial spawn one second later on a one-shot
    /// SceneTreeTimer, then prints the integrator's status. A missing spawner skips the spawn but
    /// still reports success.
    /// </summary>
    private void DoEnableBattleSystems(BattleSystemIntegrator integrator)
    {
        try {
            GD.Print("Executing battle systems enable...");
            
            // Call the public method to enable battle systems
            integrator.EnableBattleSystems();
            
            // Force spawn initial enemies for testing
            var enemySpawner = integrator.GetEnemySpawner();
            if (enemySpawner != null)
            {
                GD.Print("Found enemy spawner, will spawn initial enemies...");
                // Delay the spawning slightly to ensure player is ready
                GetTree().CreateTimer(1.0).Timeout += () => {
                    // The lambda captures this spawner. When the timer fires,
                    // ForceSpawnInitialEnemies bails out if the player has been hidden meanwhile,
                    // for example by a return to the menu.
                    ForceSpawnInitialEnemies(enemySpawner);
                };
            }
            else
            {
                GD.PrintErr("Enemy spawner not found!");
            }
            
            GD.Print("Battle systems enabled successfully");
            
            // Print system status  
            GD.Print(integrator.GetSystemStatus());
        }
        catch (Exception e) {
            GD.PrintErr("Error in DoEnableBattleSystems: " + e.Message);
        }
    }
    
    /// <summary>
    /// The local `player` hides the field of the same name. The lookup tries the Player child path
    /// first, then the first node in the "players" group.
    /// </summary>
    private void ForceSpawnInitialEnemies(EnemySpawner spawner)
    {
        GD.Print("Force spawning initial enemies...");
        
        // Get player reference - try multiple methods
        Node2D player = null;
        
        // Method 1: Try to get direct child
        try {
            if (HasNode("Player"))
            {
                player = GetNode<Node2D>("Player");
                GD.Print("Found player via node path");
            }
        }
        catch (Exception e) {
            GD.Print("Failed to find player via node path: " + e.Message);
        }
        
        // Method 2: Try to find in groups if first method failed
        if (player == null || !GodotObject.IsInstanceValid(player))
        {
            var playerNodes = GetTree().GetNodesInGroup("players");
            if (playerNodes.Count > 0)
            {
                player = playerNodes[0] as Node2D;
                GD.Print($"Found player via 'players' group, total players: {playerNodes.Count}");
            }
        }
        
        if (player != null && GodotObject.IsInstanceValid(player))
        {
            Vector2 playerPos = player.GlobalPosition;
            GD.Print($"Player found at position: {playerPos}");
            
            // Check if player is properly initialized
            if (!player.Visible)
            {
                // A hidden player means the game view is not shown, so nothing is spawned.
                GD.PrintErr("Player node exists but is not visible!");
                return;
            }
            
            // With integer arguments, RandRange includes both ends, so three to six enemies are
            // attempted.
            int enemiesToSpawn = GD.RandRange(3, 6);
            GD.Print($"Attempting to spawn {enemiesToSpawn} enemies around player");
            
            int actuallySpawned = 0;
            for (int i = 0; i < enemiesToSpawn; i++)
            {
                // Each enemy gets a random angle in [0, 2π) and a distance of 200 to 400 units
                // from the player. For example, angle 0 and distance 300 from (100, 100) give
                // (400, 100).
                float angle = (float)(GD.Randf() * Math.PI * 2);
                float distance = (float)(GD.RandRange(200.0, 400.0));
                
                Vector2 spawnPos = playerPos + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance;
                
                GD.Print($"Attempting to spawn enemy {i + 1} at position: {spawnPos}");
                
                try {
                    // Force spawn enemy at calculated position
                    spawner.ForceSpawnEnemy(spawnPos);
                    // The count rises only when ForceSpawnEnemy returns without throwing. A failed
                    // spawn is logged and the loop moves on to the next one.
                    actuallySpawned++;
                    GD.Print($"Successfully spawned enemy {i + 1}");
                }
                catch (Exception e) {
                    GD.PrintErr($"Failed to spawn enemy {i + 1}: {e.Message}");
                }
            }
            
            GD.Print($"Successfully spawned {actuallySpawned}/{enemiesToSpawn} enemies around player");
            GD.Print($"Current active enemy count: {spawner.GetActiveEnemyCount()}");
        }
        else
        {
            GD.PrintErr("Player node not found! Cannot spawn enemies around player.");
            // List all nodes in scene for debugging
            GD.Print("Available nodes in scene:");
            // Only this node's direct children are listed, not the whole tree.
            foreach (Node child in GetChildren())
            {
                GD.Print($"  - {child.Name} ({child.GetType().Name})");
            }
        }
    }
    
    /// <summary>
    /// Does nothing when no integrator instance exists.
    /// </summary>
    private void DisableBattleSystems()
    {
        GD.Print("Disabling battle systems...");
        
        var integrator = BattleSystemIntegrator.Instance;
        if (integrator != null)
        {
            integrator.DisableBattleSystems();
            GD.Print("Battle systems disabled");
        }
    }
    
    /// <summary>
    /// Clears the field at once, so nothing refers to the freed node while the new one is pending.
    /// The replacement is built by the deferred CreateNewPickup, after the current call chain,
    /// including SwitchToInGame, has finished.
    /// </summary>
    private void RecreatePickupItems()
    {
        GD.Print("Recreating pickup items for new game...");
        
        // Remove existing pickup if it exists
        if (pickup != null && GodotObject.IsInstanceValid(pickup))
        {
            pickup.QueueFree();
            pickup = null;
            GD.Print("Removed existing pickup node");
        }
        
        // Create new pickup after scene settles
        CallDeferred(nameof(CreateNewPickup));
    }
    
    /// <summary>
    /// The new scene is always added as a child. The field, position and item are set only when its
    /// root is both a Node2D and a Pickup; otherwise the node stays in the tree unreferenced and
    /// keeps its scene defaults.
    /// </summary>
    private void CreateNewPickup()
    {
        try
        {
            var pickupScene = GD.Load<PackedScene>("res://core/entitys/pickup/pickup.tscn");
            if (pickupScene != null)
            {
                var newPickup = pickupScene.Instantiate();
                AddChild(newPickup);
                
                if (newPickup is Node2D pickupNode)
                {
                    // Ensure pickup has proper item resource
                    if (newPickup is Pickup pickupComponent)
                    {
                        // Set pickup position
                        pickupNode.Position = new Godot.Vector2(209, 153);
                        
                        // Reference to the new pickup
                        pickup = pickupNode;
                        
                        // A failure while loading the potion leaves the pickup in place but
                        // without an item, and it is still referenced and shown.
                        try
                        {
                            // Create and set the inventory item resource for pickup to work properly
                            var potionResource = GD.Load<Godot.Resource>("res://resources/potion_resource.tres");
                            if (potionResource != null)
                            {
                                var inventoryResource = new InventoryItemResource();
                                // The `as` cast leaves itemResource null when the loaded resource
                                // is not an ItemResource. The quantity is still set to 1.
                                inventoryResource.itemResource = potionResource as ItemResource;
                                inventoryResource.Quantity = 1;
                                pickupComponent.inventoryItemResource = inventoryResource;
                                GD.Print("Successfully set potion resource to pickup");
                            }
                            else
                            {
                                GD.PrintErr("Failed to load potion resource");
                            }
                        }
                        catch (Exception itemEx)
                        {
                            GD.PrintErr("Failed to set pickup item resource: " + itemEx.Message);
                        }
                        
                        // As UpdateUIVisibility sets it; the switch to InGame has already run
                        pickup.Visible = currentState == GameState.InGame;
                        
                        GD.Print($"Successfully recreated pickup at position: {pickupNode.Position}");
                    }
                }
            }
        }
        catch (Exception e)
        {
            GD.PrintErr("Failed to recreate pickup: " + e.Message);
        }
    }
}
