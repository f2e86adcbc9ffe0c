/*
 * Tracks whether a game session is running, and keeps two sets of player data: a committed
 * position and level, and a separate pause snapshot of position, health and level. It pushes that
 * data back onto the live player node. StartGame, ContinueGame, EndGame and CompleteGameEnd change
 * the session and raise GameStateChanged, while PauseGame and OnPlayerDeath change state silently;
 * music changes go through AudioManager when it exists. Pausing copies live player data into the
 * snapshot, and continuing copies it back, updating the node through a deferred call. Every player
 * lookup goes through GetPlayerNode, which searches the scene in several ways and, when all of
 * them fail, builds and registers a new player, so even a read can add a node to the tree.
 */
using Godot;

/// <summary>
/// 游戏状态管理器
/// 职责：
/// - 管理游戏开始/结束状态
/// - 保存和恢复玩家状态
/// - 提供继续游戏功能
/// - 管理游戏进度数据
/// </summary>
public partial class GameStateManager : Node
{
    // 初始玩家位置设置
    public static readonly Vector2 InitialPlayerPosition = new Vector2(143, 136);

    #region Signals
    /// <summary>
    /// GameStateChanged carries HasActiveGame; PauseGame and OnPlayerDeath change state without
    /// raising it.
    /// </summary>
    [Signal]
    public delegate void GameStateChangedEventHandler(bool hasActiveGame);
    #endregion

    #region Singleton
    /// <summary>
    /// Assigned by the first manager whose _Ready runs and never cleared here, so it keeps pointing
    /// at that node.
    /// </summary>
    public static GameStateManager Instance { get; private set; }
    #endregion

    #region Game State Properties
    /// <summary>
    /// 是否有正在进行的游戏
    /// </summary>
    public bool HasActiveGame { get; private set; } = false;

    /// <summary>
    /// 是否游戏已开始（包括暂停状态）
    /// </summary>
    public bool HasGameBeenStarted { get; private set; } = false;

    /// <summary>
    /// 保存的游戏状态数据
    /// </summary>
    public Vector2 PlayerPosition { get; private set; } = InitialPlayerPosition;
    /// <summary>
    /// Stays empty until StartGame with a new game or ResetPlayerToInitialState (both write
    /// "Level01") or SaveCurrentLevel sets it; EndGame and OnPlayerDeath empty it again.
    /// </summary>
    public string CurrentLevel { get; private set; } = "";

    // 缓冲区：存储暂停时的游戏状态
    public Vector2 PausedPlayerPosition { get; private set; } = Vector2.Zero;
    /// <summary>
    /// Part of the pause snapshot, filled only by SaveCurrentGameState and reset by
    /// ClearPausedState; 100 is also the value stored when the player has no Health component.
    /// </summary>
    public float PausedPlayerHealth { get; private set; } = 100f;
    public string PausedCurrentLevel { get; private set; } = "";
    /// <summary>
    /// Set by every PauseGame during an active session and cleared only by ClearPausedState.
    /// Restoring does not consume the snapshot, so a second ContinueGame without a new pause
    /// applies the same values again.
    /// </summary>
    public bool HasPausedState { get; private set; } = false;
    #endregion

    #region Lifecycle
    public override void _Ready()
    {
        // 单例模式
        if (Instance == null)
        {
            // The first manager to become ready is the shared Instance.
            Instance = this;
            this.ProcessMode = ProcessModeEnum.Always; // 即使游戏暂停也要处理
        }
        else
        {
            // A later duplicate frees itself at the end of the frame, leaving Instance on the
            // first one.
            QueueFree();
        }
    }
    #endregion

    #region Game State Management
    /// <summary>
    /// 开始新游戏
    /// </summary>
    public void StartGame(bool isNewGame = true)
    {
        // The two flags are set and cleared together in every method of this class, so
        // CanContinueGame sees them agree.
        HasActiveGame = true;
        HasGameBeenStarted = true;

        // With isNewGame false, position, level and any pause snapshot are kept as they are, so a
        // later ContinueGame can still restore the snapshot.
        if (isNewGame)
        {
            // 只有新游戏才重置位置和清除暂停状态
            PlayerPosition = InitialPlayerPosition;
            CurrentLevel = "Level01"; // 使用场景名称作为确保与GameDataManager一致
            // Clearing here discards a snapshot left by a previous session, so ContinueGame in the
            // new session takes the branch without a restore.
            ClearPausedState();
        }

        // 切换到游戏背景音乐
        if (AudioManager.Instance != null)
        {
            AudioManager.Instance.PlayBackgroundMusic("game_bgm", true, 2.0f); // 游戏音乐，2秒淡入
        }

        // Raised after the music call, and always with true at this point.
        EmitSignal("GameStateChanged", HasActiveGame);
    }

    /// <summary>
    /// 暂停游戏 - 将当前游戏状态保存到缓冲区
    /// </summary>
    public void PauseGame()
    {
        // Without an active session nothing is stored. While a session is active, each call
        // overwrites the previous snapshot, and the player lookup inside may create a player if
        // none is found.
        if (HasActiveGame)
        {
            SaveCurrentGameState();
        }
    }

    /// <summary>
    /// 继续游戏 - 从缓冲区恢复游戏状态
    /// </summary>
    public void ContinueGame()
    {
        // When no session is active, ContinueGame does nothing at all, not even raising the
        // signal.
        if (HasActiveGame)
        {
            // Both branches restart the game music with a 1 second fade and raise
            // GameStateChanged. Only this one also writes the snapshot back to the committed
            // fields and, after a deferred call, to the player node.
            if (HasPausedState)
            {
                // 从暂停状态恢复游戏（游戏已经被保存到缓冲区）
                RestoreFromPausedState();

                // 游戏恢复时恢复背景音乐音量
                if (AudioManager.Instance != null)
                {
                    AudioManager.Instance.PlayBackgroundMusic("game_bgm", true, 1.0f); // 恢复游戏背景音乐
                }

                EmitSignal("GameStateChanged", HasActiveGame);
            }
            else
            {
                // 暂停界面直接点击继续的情况

                // 游戏恢复时恢复背景音乐音量
                if (AudioManager.Instance != null)
                {
                    AudioManager.Instance.PlayBackgroundMusic("game_bgm", true, 1.0f); // 恢复游戏背景音乐
                }

                EmitSignal("GameStateChanged", HasActiveGame);
            }
        }
    }

    /// <summary>
    /// 结束游戏
    /// </summary>
    public void EndGame()
    {
        // Unlike OnPlayerDeath, EndGame leaves the pause snapshot and the music untouched, and
        // sets the position to zero rather than InitialPlayerPosition. A later StartGame with a
        // new game resets both.
        HasActiveGame = false;
        HasGameBeenStarted = false;
        PlayerPosition = Vector2.Zero;
        CurrentLevel = "";

        EmitSignal("GameStateChanged", HasActiveGame);
    }

    /// <summary>
    /// 玩家死亡时的特殊处理 - 只清理游戏状态，不跳转场景
    /// </summary>
    public void OnPlayerDeath()
    {
        // 淡出背景音乐
        if (AudioManager.Instance != null)
        {
            // No signal is raised on this path; CompleteGameEnd raises GameStateChanged, with
            // false, when the caller is ready. Clearing the snapshot also means a pending deferred
            // ApplyPlayerState finds HasPausedState false and applies nothing.
            AudioManager.Instance.StopBackgroundMusic(1.0f); // 1秒淡出
        }

        // 清除暂停状态
        ClearPausedState();

        // 标记游戏会话结束
        HasActiveGame = false;
        HasGameBeenStarted = false;

        // 清除游戏进度
        PlayerPosition = Vector2.Zero;
        CurrentLevel = "";

        // 不跳转场景，让TestController或HUD处理主菜单显示
    }

    /// <summary>
    /// 完成死亡游戏结束处理
    /// </summary>
    public void CompleteGameEnd()
    {
        // 发出游戏状态变化信号，通知所有监听器
        EmitSignal("GameStateChanged", HasActiveGame);
    }

    /// <summary>
    /// 延迟返回主菜单
    /// </summary>
    private void DelayedReturnToMainMenu()
    {
        var timer = new Godot.Timer();
        timer.WaitTime = 2.0f; // 2秒后跳转
        timer.OneShot = true;
        timer.Timeout += () =>
        {
            // 确保GameStateManager还有效
            if (IsInstanceValid(this) && !IsQueuedForDeletion())
            {
                ReturnToMainMenu();
            }

            timer.QueueFree();
        };

        // 将定时器添加到场景树，确保它能正常工作
        GetTree().Root.AddChild(timer);
        timer.Start();
    }

    /// <summary>
    /// 返回主菜单
    /// </summary>
    private void ReturnToMainMenu()
    {
        // 检查GameStateManager是否仍然有效
        if (!IsInstanceValid(this) || IsQueuedForDeletion())
        {
            GD.PrintErr("GameStateManager is being destroyed, cannot return to main menu");
            return;
        }

        var sceneTree = GetTree();
        if (sceneTree == null)
        {
            GD.PrintErr("SceneTree is null, cannot change scene");
            return;
        }

        // 尝试查找并调用ComprehensiveTestController的主菜单方法
        var testController = sceneTree.GetFirstNodeInGroup("test_controller");
        if (testController == null)
        {
            // 如果没有在组中找到，查找场景树中的TestController
            var currentScene = sceneTree.CurrentScene;
            if (currentScene != null)
            {
                testController = FindComprehensiveTestController(currentScene);
            }
        }

        if (testController != null && testController.HasMethod("SwitchToMainMenu"))
        {
            testController.Call("SwitchToMainMenu");
        }
        else
        {
            // 如果没有找到测试控制器，尝试切换到主菜单场景
            var mainMenuPath = "res://core/ui/main_menu/MainMenuUI.tscn"; // 主菜单场景路径

            if (ResourceLoader.Exists(mainMenuPath))
            {
                sceneTree.ChangeSceneToFile(mainMenuPath);
            }
            else
            {
                GD.PrintErr("Main menu scene not found at " + mainMenuPath);
                // 尝试其他可能的路径
                var alternativePaths = new[]
                {
                    "res://scenes/MainMenu.tscn",
                    "res://ui/MainMenu.tscn",
                    "res://MainMenu.tscn",
                    "res://tests/simple_combat_test.tscn"
                };

                bool sceneFound = false;
                foreach (var path in alternativePaths)
                {
                    if (ResourceLoader.Exists(path))
                    {
                        sceneTree.ChangeSceneToFile(path);
                        sceneFound = true;
                        break;
                    }
                }

                if (!sceneFound)
                {
                    // 最后备用方案：强制重启当前场景
                    GD.PrintErr("No valid scene found, restarting game...");
                    sceneTree.ReloadCurrentScene();
                }
            }
        }
    }

    /// <summary>
    /// 查找ComprehensiveTestController
    /// </summary>
    private Node FindComprehensiveTestController(Node node)
    {
        var script = node.GetScript().AsGodotObject() as CSharpScript;
        if (script != null && script.ResourcePath.Contains("ComprehensiveTestController"))
        {
            return node;
        }

        foreach (Node child in node.GetChildren())
        {
            var result = FindComprehensiveTestController(child);
            if (result != null)
                return result;
        }

        return null;
    }

    /// <summary>
    /// 保存玩家位置
    /// </summary>
    public void SavePlayerPosition(Vector2 position)
    {
        // Writes the committed position, not the pause snapshot; RestoreFromPausedState and
        // StartGame with a new game overwrite it.
        PlayerPosition = position;
    }

    /// <summary>
    /// 保存当前关卡
    /// </summary>
    public void SaveCurrentLevel(string levelName)
    {
        // Likewise for the level; PauseGame copies this value into the snapshot.
        CurrentLevel = levelName;
    }

    /// <summary>
    /// 更新当前游戏状态（记录当前玩家位置）
    /// </summary>
    public void UpdateCurrentGameState()
    {
        // Only during an active session does the player returned by GetPlayerNode, found or newly
        // created, supply the committed position.
        if (HasActiveGame)
        {
            var player = GetPlayerNode();
            if (player != null)
            {
                PlayerPosition = player.GlobalPosition;

                FindHealthComponent(player);
            }
        }
    }

    /// <summary>
    /// 检查是否有可继续的游戏
    /// </summary>
    public bool CanContinueGame()
    {
        // Because both flags move together in every method here, this is true exactly while a
        // session is active.
        return HasActiveGame || HasGameBeenStarted;
    }

    /// <summary>
    /// 保存当前游戏状态到暂停缓冲区
    /// </summary>
    private void SaveCurrentGameState()
    {
        // GetPlayerNode returns null only when even creating a player fails. In that case position
        // and health keep their earlier buffered values, while the level and the flag are still
        // updated.
        var player = GetPlayerNode();
        if (player != null)
        {
            // 保存玩家位置到缓冲区
            PausedPlayerPosition = player.GlobalPosition;

            // 保存玩家血量到缓冲区
            var health = FindHealthComponent(player);
            if (health != null)
            {
                PausedPlayerHealth = health.CurrentHealth;
            }
            else
            {
                // No Health component was found, so the snapshot falls back to 100.
                PausedPlayerHealth = 100f; // 设置默认血量
            }
        }

        // 保存当前关卡到缓冲区
        PausedCurrentLevel = CurrentLevel;

        // 标记有暂停状态
        HasPausedState = true;
        GD.Print("Current game state saved to pause buffer");
    }

    /// <summary>
    /// 从暂停状态恢复游戏
    /// </summary>
    private void RestoreFromPausedState()
    {
        // Guards against a call with no snapshot; after restoring, the snapshot itself stays in
        // place.
        if (!HasPausedState)
        {
            return;
        }

        // 恢复游戏状态
        PlayerPosition = PausedPlayerPosition;
        // The committed fields take the snapshot values at once, before any node is touched.
        CurrentLevel = PausedCurrentLevel;

        // 延迟应用玩家状态，确保场景已加载
        CallDeferred(nameof(ApplyPlayerState));

        GD.Print($"Restored game state - Position: {PlayerPosition}, Level: {CurrentLevel}");
    }

    /// <summary>
    /// 延迟应用玩家状态（确保场景已加载）
    /// </summary>
    private void ApplyPlayerState()
    {
        // Because this runs deferred, it looks the player up again and rechecks HasPausedState. If
        // ClearPausedState ran in between, for example through OnPlayerDeath or a new game,
        // nothing is applied.
        var player = GetPlayerNode();
        if (player != null && HasPausedState)
        {
            // 恢复玩家位置
            player.GlobalPosition = PausedPlayerPosition;
            GD.Print($"Applied player position: {PausedPlayerPosition}");

            // 恢复玩家血量
            var health = FindHealthComponent(player);
            if (health != null)
            {
                // Health is written straight from the snapshot; a player paused at 37 comes back
                // with 37 even if health changed while paused.
                health.CurrentHealth = PausedPlayerHealth;
                GD.Print($"Applied player health: {PausedPlayerHealth}");
            }
        }
    }

    /// <summary>
    /// 清除暂停状态
    /// </summary>
    private void ClearPausedState()
    {
        // Resets the buffer to the same defaults a fresh game uses: InitialPlayerPosition, 100
        // health and no level.
        HasPausedState = false;
        PausedPlayerPosition = InitialPlayerPosition;
        PausedPlayerHealth = 100f;
        PausedCurrentLevel = "";
        GD.Print("Paused state cleared");
    }
    #endregion

    #region Player State Management

    /// <summary>
    /// 获取玩家节点，支持动态查找
    /// </summary>
    private CharacterBody2D GetPlayerNode()
    {
        // 方法1: 直接从当前场景根节点查找
        try
        {
            // Search order: a direct child named Player of the current scene, then a depth-first
            // name search, then the players group, then creation. An exception in one step is
            // logged and the next step is tried.
            var currentScene = GetTree().CurrentScene;
            if (currentScene == null)
            {
                // Without a current scene, the search starts from the window root.
                currentScene = GetTree().Root;
            }

            var playerNode = currentScene.GetNodeOrNull<CharacterBody2D>("Player");
            // A node already queued for deletion is rejected, so a player being freed this frame
            // is skipped and the search goes on.
            if (playerNode != null && IsInstanceValid(playerNode) && !playerNode.IsQueuedForDeletion())
            {
                GD.Print($"Found existing Player node: {playerNode.Name}");
                return playerNode;
            }
        }
        catch (System.Exception e)
        {
            GD.Print("Exception in direct player search: " + e.Message);
        }

        // 方法2: 通过递归查找所有节点
        try
        {
            // This step finds deeper or differently cased names, such as a node called
            // "MainPlayer" under a level node.
            var playerNode = FindPlayerRecursive(GetTree().CurrentScene ?? GetTree().Root);
            if (playerNode != null && IsInstanceValid(playerNode) && !playerNode.IsQueuedForDeletion())
            {
                GD.Print($"Found Player through recursive search: {playerNode.Name}");
                return playerNode;
            }
        }
        catch (System.Exception e)
        {
            GD.Print("Exception in recursive player search: " + e.Message);
        }

        // 方法3: 从组中查找
        try
        {
            var players = GetTree().GetNodesInGroup("players");
            foreach (Node player in players)
            {
                // Group members that are not CharacterBody2D are skipped, and the first valid one
                // in group order wins.
                if (player is CharacterBody2D playerBody && IsInstanceValid(playerBody) && !playerBody.IsQueuedForDeletion())
                {
                    GD.Print($"Found Player in players group: {playerBody.Name}");
                    return playerBody;
                }
            }
        }
        catch (System.Exception e)
        {
            GD.Print("Exception in group player search: " + e.Message);
        }

        // 方法4: 动态创建新玩家
        GD.Print("Player node not found, attempting to create new player...");
        // Reached only when all searches fail, so callers that only meant to read state can add a
        // new player to the scene.
        return CreateNewPlayer();
    }

    /// <summary>
    /// 递归查找Player节点
    /// </summary>
    private CharacterBody2D FindPlayerRecursive(Node node)
    {
        // Pre-order, depth-first: the node itself is tested before its children. The first
        // CharacterBody2D whose lowercased name contains "player" wins, e.g. "Player2" or
        // "player_body".
        if (node is CharacterBody2D playerBody && node.Name.ToString().ToLower().Contains("player"))
        {
            return playerBody;
        }

        foreach (Node child in node.GetChildren())
        {
            var result = FindPlayerRecursive(child);
            if (result != null)
                return result;
        }

        return null;
    }

    /// <summary>
    /// 从scene文件创建新玩家（推荐方法）
    /// </summary>
    private CharacterBody2D CreateNewPlayer()
    {
        // Any exception while loading, instancing or registering the player falls back to
        // CreateProgrammaticPlayer.
        try
        {
            // 尝试多个可能的路径
            var playerScenePaths = new string[]
            {
                "res://core/entitys/player/player.tscn",
                "res://core/entitys/player/Player.tscn"
            };

            PackedScene playerScene = null;
            string foundPath = "";

            // Paths are tried in order, so the lowercase file name wins when both files exist.
            foreach (var path in playerScenePaths)
            {
                if (ResourceLoader.Exists(path))
                {
                    playerScene = GD.Load<PackedScene>(path);
                    foundPath = path;
                    GD.Print("Found Player scene at: " + path);
                    break;
                }
            }

            if (playerScene == null)
            {
                GD.Print("Player.tscn not found at any expected path, creating programmatic player...");
                return CreateProgrammaticPlayer();
            }

            // 实例化玩家场景
            var newPlayer = playerScene.Instantiate<CharacterBody2D>();
            if (newPlayer == null)
            {
                GD.PrintErr("Failed to instantiate player from scene");
                return CreateProgrammaticPlayer();
            }

            // 配置基本属性
            newPlayer.Name = "Player";
            // Naming it Player lets the first step of GetPlayerNode find it next time.
            newPlayer.GlobalPosition = InitialPlayerPosition;
            newPlayer.Visible = true;

            // 添加到当前场景
            var sceneRoot = GetTree().CurrentScene ?? GetTree().Root;
            // Added to the current scene, or to the root when there is none, which is where
            // GetPlayerNode starts searching.
            sceneRoot.AddChild(newPlayer);

            // 确保玩家在正确的组中
            if (!newPlayer.IsInGroup("players"))
            {
                // Group membership lets the players-group search find it regardless of its name or
                // position in the tree.
                newPlayer.AddToGroup("players");
            }

            // 添加摄像机
            AddCameraToPlayer(newPlayer);

            // 通知相关系统
            NotifyPlayerRecreated(newPlayer);

            GD.Print($"New player created from scene ({foundPath}) at position: {InitialPlayerPosition}");
            return newPlayer;
        }
        catch (System.Exception e)
        {
            GD.PrintErr($"Failed to create player from scene: {e.Message}");
            return CreateProgrammaticPlayer();
        }
    }

    /// <summary>
    /// 为玩家添加摄像机
    /// </summary>
    private void AddCameraToPlayer(CharacterBody2D player)
    {
        // A camera is added only when the player has no child named FollowCamera, so repeated
        // calls still leave one camera. It follows with position smoothing at speed 5 and a zoom
        // of 2 on both axes.
        if (player.GetNodeOrNull<Camera2D>("FollowCamera") == null)
        {
            Camera2D followCamera = new Camera2D();
            followCamera.Name = "FollowCamera";
            followCamera.PositionSmoothingEnabled = true;
            followCamera.PositionSmoothingSpeed = 5.0f;
            followCamera.Enabled = true;
            followCamera.Zoom = new Vector2(2, 2);
            player.AddChild(followCamera);
            GD.Print("Added FollowCamera to new Player");
        }
        else
        {
            GD.Print("Player already has a camera");
        }
    }

    /// <summary>
    /// 通知系统玩家已重新创建
    /// </summary>
    private void NotifyPlayerRecreated(CharacterBody2D player)
    {
        // All notifications share one try block, so an exception in an early step skips every step
        // after it.
        try
        {
            // 通知HUD
            var hud = GetTree().GetFirstNodeInGroup("hud") as HUD;
            // The first node in the hud group is used only if it is a HUD; anything else is
            // skipped.
            if (hud != null)
            {
                hud.SetPlayer(player);
                hud.StartGameSession(); // 启动新的游戏会话，显示HP条
            }

            // 重新启用敌人生成
            if (EnemySpawner.Instance != null)
            {
                EnemySpawner.Instance.EnableSpawning();
            }

            // 库存系统重连 - 异步释放后专门处理
            var inventory = FindInventoryComponent(player);
            // Reconnection is deferred so it runs after the new player has finished entering the
            // tree; EnsureInventoryReconnected checks the inventory again at that point.
            if (inventory != null)
            {
                // 使用CallDeferred确保在节点完全初始化后重连
                CallDeferred(nameof(EnsureInventoryReconnected), inventory);
            }

            // 通知UI系统刷新
            var inventoryUI = GetTree().GetFirstNodeInGroup("inventory_ui");
            // Called by name and only when the method exists, so the UI node needs no particular
            // type.
            if (inventoryUI != null && inventoryUI.HasMethod("RefreshPlayerReference"))
            {
                inventoryUI.Call("RefreshPlayerReference");
            }

            // 触发其他系统的重新连接
            NotifyOtherSystems(player);
        }
        catch (System.Exception e)
        {
            GD.PrintErr($"Error notifying systems of Player recreation: {e.Message}");
        }
    }

    /// <summary>
    /// 确保库存系统重连（GameStateManager层面）
    /// </summary>
    private void EnsureInventoryReconnected(Inventory inventory)
    {
        // The inventory may have been freed between scheduling and this deferred call, so it is
        // checked again. A failure while reconnecting is logged and not rethrown.
        if (inventory != null && IsInstanceValid(inventory) && !inventory.IsQueuedForDeletion())
        {
            try
            {
                inventory.ReconnectToGameDataManager();
                GD.Print("GameStateManager: Inventory reconnection completed");
            }
            catch (System.Exception e)
            {
                GD.PrintErr($"Error reconnecting Inventory to GameDataManager: {e.Message}");
            }
        }
    }

    /// <summary>
    /// 通知其他系统
    /// </summary>
    private void NotifyOtherSystems(CharacterBody2D player)
    {
        // 通知TestController
        var testController = GetTree().GetFirstNodeInGroup("test_controller");
        // The test controller is told only if it has the method. The group call then reaches the
        // nodes in player_dependent_systems.
        if (testController != null && testController.HasMethod("OnPlayerRecreated"))
        {
            testController.Call("OnPlayerRecreated", player);
        }

        // 通知其他玩家相关的系统
        GetTree().CallGroup("player_dependent_systems", "OnPlayerRecreated", player);
    }

    /// <summary>
    /// 创建程序化玩家（fallback方案）
    /// </summary>
    private CharacterBody2D CreateProgrammaticPlayer()
    {
        // A fallback player built from the Player class alone. It is named and placed like the
        // scene version, but gets no group, camera or notifications here. It returns null on
        // failure, and GetPlayerNode then returns that null.
        try
        {
            // 使用C#脚本创建玩家
            var newPlayer = new Player(); // 不使用GD.Load加载
            newPlayer.Name = "Player";
            newPlayer.GlobalPosition = InitialPlayerPosition;

            var sceneRoot = GetTree().CurrentScene ?? GetTree().Root;
            sceneRoot.AddChild(newPlayer);

            GD.Print($"New programmatic player created at position: {InitialPlayerPosition}");
            return newPlayer;
        }
        catch (System.Exception e)
        {
            GD.PrintErr($"Failed to create programmatic player: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// 查找玩家的生命值组件
    /// </summary>
    private Health FindHealthComponent(Node playerNode)
    {
        // Tries a direct child named Health first, then a depth-first search of the subtree; an
        // exception in the first step moves on to the second, and one in the second yields null.
        if (playerNode == null)
        {
            return null;
        }

        // 直接查找
        try
        {
            var health = playerNode.GetNode<Health>("Health");
            if (health != null)
            {
                return health;
            }
        }
        catch (System.Exception)
        {
            // 忽略异常，继续其他方法
        }

        // 递归查找
        try
        {
            return FindHealthRecursive(playerNode);
        }
        catch (System.Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// 递归查找Health组件
    /// </summary>
    private Health FindHealthRecursive(Node node)
    {
        // Pre-order: the first Health met, starting with the given node itself, is returned.
        if (node is Health health)
        {
            return health;
        }

        foreach (Node child in node.GetChildren())
        {
            var result = FindHealthRecursive(child);
            if (result != null)
                return result;
        }

        return null;
    }

    /// <summary>
    /// 查找玩家的库存组件
    /// </summary>
    private Inventory FindInventoryComponent(Node playerNode)
    {
        // The same two-step lookup as FindHealthComponent: a child named Inventory, then any
        // Inventory in the subtree, with null when both fail.
        if (playerNode == null)
        {
            return null;
        }

        // 直接查找
        try
        {
            var inventory = playerNode.GetNode<Inventory>("Inventory");
            if (inventory != null)
            {
                return inventory;
            }
        }
        catch (System.Exception)
        {
            // 忽略异常，继续其他方法
        }

        // 递归查找
        try
        {
            var result = FindInventoryRecursive(playerNode);
            if (result != null)
            {
                return result;
            }
        }
        catch (System.Exception)
        {
            // 忽略异常
        }

        return null;
    }

    /// <summary>
    /// 递归查找Inventory组件
    /// </summary>
    private Inventory FindInventoryRecursive(Node node)
    {
        // Pre-order search in which the first Inventory found wins.
        if (node is Inventory inventory)
        {
            return inventory;
        }

        foreach (Node child in node.GetChildren())
        {
            var result = FindInventoryRecursive(child);
            if (result != null)
                return result;
        }

        return null;
    }
    #endregion
    #region Reset Methods
    /// <summary>
    /// 重置玩家到初始状态（用于Game Over后的重新游戏）
    /// </summary>
    public void ResetPlayerToInitialState()
    {
        // 重置位置和关卡状态
        PlayerPosition = InitialPlayerPosition;
        // Only the committed fields and the player node are reset here; the session flags and the
        // pause snapshot are left as they are.
        CurrentLevel = "Level01"; // 使用场景名称作为确保与GameDataManager一致

        // 尝试获取或创建玩家节点
        var player = GetPlayerNode();
        // GetPlayerNode may have just created this player. The initial state is applied in a
        // deferred call, which looks the player up again.
        if (player != null)
        {
            GD.Print("Player node found/created, applying initial state...");
            CallDeferred(nameof(ApplyInitialPlayerState));
        }
        else
        {
            GD.PrintErr("Failed to create/find player node for reset");
        }

        GD.Print($"Player reset to initial position: {InitialPlayerPosition}");
    }

    /// <summary>
    /// 应用初始玩家状态（延迟执行）
    /// </summary>
    private void ApplyInitialPlayerState()
    {
        // Looked up again because this runs deferred; if the earlier player was freed meanwhile,
        // this lookup may create another one.
        var player = GetPlayerNode();
        if (player != null)
        {
            // 确保玩家在初始位置
            player.GlobalPosition = InitialPlayerPosition;
            GD.Print($"Applied initial player position: {InitialPlayerPosition}");

            // 重置生命值
            var health = FindHealthComponent(player);
            if (health != null)
            {
                // Resets health, and the inventory step below empties the items and puts back the
                // account's owned ones, so a restart carries nothing else over from the previous
                // run.
                health.ResetToFull();
                GD.Print("Applied initial player health: Full");
            }

            // 清空库存
            var inventory = FindInventoryComponent(player);
            if (inventory != null)
            {
                inventory.ClearInventory();
                // Each owned item is added with a quantity of one. When GameDataManager.Instance
                // is null, the whole ForEach is skipped and the inventory stays empty.
                GameDataManager.Instance?.GetInventory().ForEach(item => inventory.AddToInventory(item, 1));
                GD.Print("Applied initial player inventory: Empty");
            }
        }
    }
    #endregion
}
