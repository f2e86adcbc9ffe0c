/*
 * Spawns enemies around the player as the session clock advances, taking instances from a queue of
 * hidden, pre-instantiated scenes. _Ready sets everything up once: it locates the HUD's session
 * timer (retrying later if needed) and the level's floor and wall layers, fills the pool and
 * starts three timers. Each frame, _Process copies the session timer's running state into
 * isSpawningEnabled, tracks the player, prunes dead references and rebuilds the per-cell density
 * counts. The spawn timer places an enemy when the computed interval has elapsed, while player
 * movement and two slower balance timers add or recycle enemies. Every placement is checked by
 * IsValidSpawnPosition, which reads the density grid, mapBounds and activeEnemies that the other
 * methods maintain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

/// <summary>
/// 【敌人生成控制器节点】负责根据局内游戏时间动态生成敌人
/// </summary>
public partial class EnemySpawner : Node
{
    // 生成速率参数
    [Export] public float baseSpawnRate = 40f;
    /// <summary>
    /// Added to baseSpawnRate for each elapsed game minute. Both values are spawns per minute, and
    /// UpdateSpawnInterval converts the rate to seconds with 60 / rate.
    /// </summary>
    [Export] public float growthCoefficient = 0.7f;
    /// <summary>
    /// Caps the rate after the phase multiplier is applied, so the shortest possible spawnInterval
    /// is 60 / 200 = 0.3 s.
    /// </summary>
    [Export] public float maxSpawnRate = 200f;
    /// <summary>
    /// Checked by the timer, movement and density-balance spawns before they try to place an enemy.
    /// SpawnInitialEnemies and ForceSpawnEnemy do not check it.
    /// </summary>
    [Export] public int maxEnemiesOnScreen = 50;
    
    // 单例实例
    private static EnemySpawner _instance;
    /// <summary>
    /// Set by the first EnemySpawner to reach _Ready. Any later spawner frees itself and never
    /// replaces it.
    /// </summary>
    public static EnemySpawner Instance => _instance;
    
    // 时间系统
    private HUD gameHUD;
    /// <summary>
    /// Taken from the HUD once DelayedFindHUD succeeds. While it is null, game time reads as 0 and
    /// CheckSpawningStatus leaves isSpawningEnabled unchanged.
    /// </summary>
    private SessionTimer sessionTimer;
    /// <summary>
    /// Both timestamps are in game minutes, as returned by GetGameTimeMinutes.
    /// </summary>
    private float lastSpawnTime = 0f;
    private float lastIntervalUpdateTime = 0f;
    /// <summary>
    /// Seconds between time-driven spawns, recomputed about once per game minute.
    /// </summary>
    private float spawnInterval;
    /// <summary>
    /// Once the session timer is known, this follows sessionTimer.IsRunning each frame. An
    /// EnableSpawning or DisableSpawning call therefore only lasts until CheckSpawningStatus sees a
    /// timer state that disagrees with it.
    /// </summary>
    private bool isSpawningEnabled = false;
    
    // 玩家相关
    private Player targetPlayer;
    private Vector2 lastPlayerPosition;
    /// <summary>
    /// Stored in seconds (game minutes × 60), unlike the minute-based timestamps above.
    /// </summary>
    private float lastPlayerMoveTime = 0f;
    /// <summary>
    /// Pixels the player must move from the last recorded position before a movement-triggered
    /// spawn attempt is made.
    /// </summary>
    private const float PlayerMoveThreshold = 60f;
    
    // 区域参数
    private const float NearFieldMin = 150f;
    /// <summary>
    /// Ring radii are distances from the player. NearFieldMin is also the closest any spawn may be
    /// to the player in IsValidSpawnPosition.
    /// </summary>
    private const float NearFieldMax = 300f;
    private const float MidFieldMin = 300f;
    private const float MidFieldMax = 500f;
    private const float FarFieldMin = 500f;
    private const float FarFieldMax = 800f;
    
    // 地图边界
    private Rect2 mapBounds = new Rect2(-1000, -1000, 2000, 2000);
    /// <summary>
    /// Both layers are optional. Without a floor layer every point counts as floor, and without a
    /// wall layer only the physics query guards against walls.
    /// </summary>
    private TileMapLayer floorLayer;
    private TileMapLayer wallLayer;
    /// <summary>
    /// Used by IsInsideWalls for its physics query. It stays null when no level node is found, and
    /// that check is then skipped.
    /// </summary>
    private PhysicsDirectSpaceState2D spaceState;
    
    // 对象池
    private const int InitialPoolSize = 20;
    /// <summary>
    /// Enemies placed by SpawnEnemyAtPosition. GetEnemyFromPool dequeues an enemy before it is
    /// added here, and PerformGlobalBalance removes an enemy from this list when it returns it to
    /// the pool.
    /// </summary>
    private List<Enemy> activeEnemies = new List<Enemy>();
    private List<PackedScene> enemyScenes = new List<PackedScene>();
    /// <summary>
    /// Hidden, process-disabled instances already parented to the current scene, ready to be moved
    /// into place.
    /// </summary>
    private Queue<Enemy> enemyPool = new Queue<Enemy>();

    // 定时器
    private Timer spawnTimer;
    private Timer densityCheckTimer;
    private Timer globalBalanceTimer;
    
    // 密度分布网格
    private Dictionary<Vector2, int> densityGrid = new Dictionary<Vector2, int>();
    /// <summary>
    /// Cells are 128×128 world pixels. The grid maps a cell index to the number of tracked enemies
    /// standing in that cell.
    /// </summary>
    private const float GridSize = 128f;
    /// <summary>
    /// A cell that already counts three enemies rejects new spawn positions. Enemies that walk into
    /// the cell later are not limited.
    /// </summary>
    private const int MaxEnemiesPerGrid = 3;
    
    /// <summary>
    /// Phases by game time: under 5 min, 5–15 min, 15–30 min, and 30 min onward. Each phase maps to
    /// a rate multiplier.
    /// </summary>
    private enum DifficultyPhase
    {
        Adaptation,
        Normal,
        HighIntensity,
        Extreme
    }

    // 信号
    [Signal]
    public delegate void EnemySpawnedEventHandler(Enemy enemy);
    [Signal]
    public delegate void TimeScaleUpdatedEventHandler(float timeScale);

    /// <summary>
    /// 初始化敌人生成器节点
    /// </summary>
    /// <returns></returns>
    public override void _Ready()
	{
		if (_instance == null)
		{
			// InitializeSpawner computes the first interval at game time 0 because the HUD lookup
			// is deferred. LoadEnemyScenes must run before CreateObjectPool has any scene to
			// instantiate, and SetupTimers runs last. Setting ProcessMode to Always keeps this
			// node and its timer children running while the tree is paused.
			_instance = this;
			// 设置为始终处理
			ProcessMode = ProcessModeEnum.Always;
			// 加入玩家依赖系统组
			AddToGroup("player_dependent_systems");
			
			// 查找HUD引用
			InitializeSpawner();
			// 加载敌人场景
			LoadEnemyScenes();
			// 创建对象池
			CreateObjectPool();
			// 设置定时器
			SetupTimers();
		}
		else
		{
			// A duplicate spawner removes itself, so the static Instance keeps pointing at a
			// single node.
			QueueFree();
		}
	}
    
    /// <summary>
    /// 初始化敌人生成器
    /// </summary>
    private void InitializeSpawner()
    {
        // 初始化生成时间
        lastSpawnTime = 0f;
        // 先禁用生成（等待游戏开始）
        isSpawningEnabled = false;
        
        // 查找HUD引用
        FindHUDComponents();
        // 查找地图引用
        FindMapComponents();
        
        // 初始化生成速率
        UpdateSpawnInterval();
    }
    
    /// <summary>
    /// 简化的HUD查找方法
    /// </summary>
    private void FindHUDComponents()
    {
        // 延迟执行，确保场景已经完全加载
        CallDeferred(nameof(DelayedFindHUD));
    }
    
    /// <summary>
    /// 延迟执行的HUD查找方法
    /// </summary>
    private void DelayedFindHUD()
    {
        // 通过分组查找HUD节点
        if (GetTree().GetFirstNodeInGroup("hud") is HUD hudNode)
        {
            // The HUD is found through the "hud" group. If none is found, a one-second scene-tree
            // timer calls this method again, and this repeats until a HUD appears.
            gameHUD = hudNode;
            // The session timer is read from the HUD once and cached. Until then, spawning cannot
            // be enabled by CheckSpawningStatus.
            sessionTimer = gameHUD.sessionTimer;
        }
        else
        {
            // 创建一个延迟定时器，再次尝试查找
            GetTree().CreateTimer(1.0).Timeout += () => DelayedFindHUD();;
        }
    }
    
    /// <summary>
    /// 查找地图组件
    /// </summary>
    private void FindMapComponents()
    {
        // 通过场景树查找Level01节点
        Node level01Node = GetTree().GetFirstNodeInGroup("level");
        
        // Three lookups are tried in turn: the "level" group, then a node named Level01 in the
        // "default" group, then a recursive FindChild under the current scene that also matches
        // nodes without an owner.
        if (level01Node == null)
        {
            // 尝试直接通过场景树查找
            var nodes = GetTree().GetNodesInGroup("default");
            foreach (var node in nodes)
            {
                if (node.Name == "Level01")
                {
                    level01Node = node;
                    break;
                }
            }
        }
        
        if (level01Node == null)
        {
            // 尝试通过当前场景查找
            level01Node = GetTree().CurrentScene.FindChild("Level01", true, false);
        }
        
        // Without a level node, floorLayer, wallLayer and spaceState all stay null. Position
        // checks then rely only on mapBounds, player distance, density and enemy spacing.
        if (level01Node != null)
        {
            // 获取FloorLayer TileMapLayer
            if (level01Node.GetNodeOrNull<TileMapLayer>("FloorLayer") is TileMapLayer floor)
            {
                floorLayer = floor;
            }
            else
            {
                GD.PrintErr("EnemySpawner: FloorLayer not found in Level01");
            }
            
            // 尝试获取WallLayer
            string[] wallLayerPaths = { "WallLayer" };
            // Only the path "WallLayer" is tried, and the first match is kept.
            foreach (var path in wallLayerPaths)
            {
                if (level01Node.GetNodeOrNull<TileMapLayer>(path) is TileMapLayer wall)
                {
                    wallLayer = wall;
                    break;
                }
            }
            
            // 计算地图边界
            if (floorLayer != null)
            {
                // Bounds are only recomputed when a floor layer exists. Otherwise the default
                // 2000×2000 square centred on the origin stays in place.
                CalculateMapBounds();
            }
            
            // 获取物理空间状态
            spaceState = GetViewport().GetWorld2D().DirectSpaceState;
        }
        else
        {
            GD.PrintErr("EnemySpawner: Level01 node not found");
        }
    }
    
    /// <summary>
    /// 计算地图边界
    /// </summary>
    private void CalculateMapBounds()
    {
        if (floorLayer != null)
        {
            // 获取TileMap的使用区域
            var usedRect = floorLayer.GetUsedRect();
            var tileSet = floorLayer.TileSet;
            if (tileSet != null)
            {
                var tileSize = tileSet.TileSize;
                
                // 计算地图边界（向内收缩，避开边缘区域）
                Vector2 topLeft = floorLayer.MapToLocal(usedRect.Position);
                // MapToLocal returns tile centres in the layer's local space. The rectangle
                // therefore runs from the first used tile's centre to the centre of the tile just
                // past the used area. For example, with 16 px tiles and a used rect at (0,0) of
                // size 100×80, the corners are (8,8) and (1608,1288), the margin is 80 px, and the
                // bounds are at (88,88) with size 1440×1120.
                Vector2 bottomRight = floorLayer.MapToLocal(usedRect.Position + usedRect.Size);
                
                // 收缩边界5个tile
                float marginX = tileSize.X * 5;
                float marginY = tileSize.Y * 5;
                
                mapBounds = new Rect2(
                    topLeft.X + marginX,
                    topLeft.Y + marginY,
                    (bottomRight.X - topLeft.X) - 2 * marginX,
                    (bottomRight.Y - topLeft.Y) - 2 * marginY
                );
            }
        }
    }
    
    /// <summary>
    /// 加载敌人场景
    /// </summary>
    private void LoadEnemyScenes()
    {
        // A missing scene is skipped rather than stopping the load. Any exception is logged, and
        // scenes already added before it are kept.
        try
        {
            // 加载Goblin敌人
            var goblinScene = GD.Load<PackedScene>("res://core/entitys/enermy/Goblin.tscn");
            if (goblinScene != null)
            {
                enemyScenes.Add(goblinScene);
            }
            
            // 加载骷髅敌人
            var skeletonScene = GD.Load<PackedScene>("res://core/entitys/enermy/Skeleton.tscn");
            if (skeletonScene != null)
            {
                enemyScenes.Add(skeletonScene);
            }
        }
        catch (Exception e)
        {
            GD.PrintErr("Failed to load enemy scenes: " + e.Message);
        }
    }
    
    /// <summary>
    /// 创建对象池
    /// </summary>
    private void CreateObjectPool()
    {
        // 预先创建一些敌人实例
        for (int i = 0; i < InitialPoolSize; i++)
        {
            if (enemyScenes.Count > 0)
            {
                // GD.RandRange with ints includes both ends, so each loaded scene is equally
                // likely.
                int randomIndex = GD.RandRange(0, enemyScenes.Count - 1);
                var enemyInstance = enemyScenes[randomIndex].Instantiate<Enemy>();
                enemyInstance.Visible = false;
                // Disabling is deferred, so the instance is only switched off once deferred calls
                // run.
                enemyInstance.CallDeferred("set_process_mode", (int)ProcessModeEnum.Disabled);
                // Pooled enemies are parented to the current scene rather than to the spawner.
                // ClearAllEnemies frees them explicitly.
                enemyPool.Enqueue(enemyInstance);
                
                // 将实例添加到场景树中（隐藏状态）
                GetTree().CurrentScene.AddChild(enemyInstance);
            }
            else
            {
                GD.PrintErr("No enemy scenes loaded for object pool creation");
                // With no scenes loaded the pool stays empty, so GetEnemyFromPool will return
                // null.
                break; // 如果没有场景，跳出循环
            }
        }
    }
    
    /// <summary>
    /// 设置定时器
    /// </summary>
    private void SetupTimers()
    {
        // 主生成计时器
        spawnTimer = new Timer();
        // The spawn timer first fires after one second. OnSpawnTimerTimeout then picks a new
        // random wait between 0.8 and 1.2 s.
        AddChild(spawnTimer);
        spawnTimer.WaitTime = 1.0f;
        spawnTimer.Timeout += OnSpawnTimerTimeout;
        spawnTimer.Start();
        
        // 每18-22秒检查一次密度分布
        densityCheckTimer = new Timer();
        AddChild(densityCheckTimer);
        // Each balance timer draws its own wait between 18 and 22 seconds and redraws it after
        // every timeout.
        densityCheckTimer.WaitTime = (float)GD.RandRange(18.0, 22.0);
        densityCheckTimer.Timeout += OnDensityCheckTimeout;
        densityCheckTimer.Start();
        
        // 每18-22秒执行全局平衡维护
        globalBalanceTimer = new Timer();
        AddChild(globalBalanceTimer);
        globalBalanceTimer.WaitTime = (float)GD.RandRange(18.0, 22.0);
        globalBalanceTimer.Timeout += OnGlobalBalanceTimeout;
        globalBalanceTimer.Start();
        
    }
    
    /// <summary>
    /// 每帧处理的逻辑
    /// </summary>
    /// <param name="delta">增量值</param>
	public override void _Process(double delta)
    {
        // 检查HUD状态
        CheckSpawningStatus();
        
        // Everything below runs only while spawning is enabled. The spawn timer keeps firing but
        // returns early.
        if (!isSpawningEnabled)
        {
            return;
        }
        
        // 更新玩家跟踪
        UpdatePlayerTracking();
        
        // 定期清理无效敌人
        CleanupActiveEnemies();

        // 更新密度网格
        UpdateDensityGrid();
        
        // 根据游戏时间动态调整生成策略
        if (GetGameTimeMinutes() - lastIntervalUpdateTime >= 1.0f)
        {
            // The check compares game minutes, so the interval is recomputed about once per minute
            // of session time rather than every frame.
            UpdateSpawnInterval();
            lastIntervalUpdateTime = GetGameTimeMinutes();
        }
    }
    
    /// <summary>
    /// 检测HUD生成状态
    /// </summary>
    private void CheckSpawningStatus()
    {
        // Enabling resets both timestamps to the current game time. The first time-driven spawn
        // then waits a full interval rather than counting the whole elapsed session.
        if (sessionTimer != null && sessionTimer.IsRunning && !isSpawningEnabled)
        {
            isSpawningEnabled = true;
            lastSpawnTime = GetGameTimeMinutes(); // 从当前时间开始计时
            lastIntervalUpdateTime = GetGameTimeMinutes();
            // 开始生成敌人
        }
        else if (sessionTimer != null && !sessionTimer.IsRunning && isSpawningEnabled)
        {
            // Stopping the session timer turns spawning off. If no session timer has been found,
            // this method changes nothing.
            isSpawningEnabled = false;
            // 停止生成敌人
        }
    }
    
    /// <summary>
    /// 更新生成间隔
    /// </summary>
    private void UpdateSpawnInterval()
    {
        // At 0 min the rate is 40 + 0 + sin(0)·2 = 40, multiplied by 0.7 gives 28 per minute, so
        // spawnInterval = 60 / 28 ≈ 2.14 s.
        float gameTimeMinutes = GetGameTimeMinutes();
        
        // 添加正弦波动
        float fluctuation = Mathf.Sin(gameTimeMinutes / 8.0f) * 2.0f;
        
        // 人流调节公式：基础流量随时间增长并叠加波动
        float currentSpawnRate = baseSpawnRate + gameTimeMinutes * growthCoefficient + fluctuation;

        // 根据游戏时间阶段调整生成速率
        float difficultyMultiplier = GetDifficultyMultiplier(gameTimeMinutes);
        // At 20 min: sin(2.5)·2 ≈ 1.20, so 40 + 14 + 1.20 = 55.2. Multiplied by 1.3 this gives
        // about 71.8 per minute, an interval of about 0.84 s.
        currentSpawnRate *= difficultyMultiplier;
        
        // 限制生成速率上限
        currentSpawnRate = Mathf.Min(currentSpawnRate, maxSpawnRate);
        
        // The result is in seconds because rates are per minute. With the default exports the rate
        // never falls below (40 − 2) × 0.7 = 26.6, so the interval is at most about 2.26 s.
        spawnInterval = 60f / currentSpawnRate;
    }

    private float GetDifficultyMultiplier(float gameTimeMinutes)
    {
        var phase = GetDifficultyPhase(gameTimeMinutes);

        // The default arm is never reached for the four defined phases; it only makes the switch
        // exhaustive.
        return phase switch
        {
            DifficultyPhase.Adaptation => 0.7f,
            DifficultyPhase.Normal => 1.0f,
            DifficultyPhase.HighIntensity => 1.3f,
            DifficultyPhase.Extreme => 1.5f,
            _ => 1.0f
        };
    }

    private DifficultyPhase GetDifficultyPhase(float gameTimeMinutes)
    {
        // Boundaries are exclusive: exactly 5.0 min is already Normal, 15.0 is HighIntensity, and
        // 30.0 is Extreme.
        if (gameTimeMinutes < 5.0f) return DifficultyPhase.Adaptation;
        if (gameTimeMinutes < 15.0f) return DifficultyPhase.Normal;
        if (gameTimeMinutes < 30.0f) return DifficultyPhase.HighIntensity;
        return DifficultyPhase.Extreme;
    }
    
    /// <summary>
    /// 更新玩家跟踪
    /// </summary>
    private void UpdatePlayerTracking()
    {
        // Without a player, this frame only searches for one. Tracking starts on the next frame
        // from the position FindPlayer recorded.
        if (targetPlayer == null)
        {
            FindPlayer();
            return;
        }

        // 获取当前玩家位置
        Vector2 currentPlayerPosition = targetPlayer.GlobalPosition;

        // 检查玩家是否移动超过阈值
        if (currentPlayerPosition.DistanceTo(lastPlayerPosition) >= PlayerMoveThreshold)
        {
            // The reference point only moves when the threshold is crossed. Slow movement
            // therefore adds up until the player is 60 px from the last trigger point, and then
            // fires once.
            lastPlayerPosition = currentPlayerPosition;
            lastPlayerMoveTime = GetGameTimeMinutes() * 60f;

            // 触发新的生成
            TriggerMovementSpawn();
        }
    }
    
    /// <summary>
    /// 寻找玩家
    /// </summary>
    private void FindPlayer()
    {
        // 先确保当前缓存的玩家引用是有效的
        if (targetPlayer != null)
        {
            // A cached player that has been freed or queued for deletion is dropped before
            // searching again.
            if (!IsInstanceValid(targetPlayer) || targetPlayer.IsQueuedForDeletion())
            {
                targetPlayer = null;
            }
        }
        
        // 直接通过玩家组查找，选择第一个有效的玩家
        if (targetPlayer == null)
        {
            var playerNodesInGroup = GetTree().GetNodesInGroup("players");
            if (playerNodesInGroup.Count > 0)
            {
                foreach (Node playerNode in playerNodesInGroup)
                {
                    if (playerNode is Player p && IsInstanceValid(p) && !p.IsQueuedForDeletion())
                    {
                        targetPlayer = p;
                        try
                        {
                            // Reading GlobalPosition can throw ObjectDisposedException when the
                            // native object is gone. In that case the candidate is cleared and the
                            // loop moves on to the next group member.
                            lastPlayerPosition = targetPlayer.GlobalPosition;
                            
                            // 如果没有敌人，立即生成一批初始敌人
                            if (activeEnemies.Count == 0)
                            {
                                // An empty field gets an immediate starter batch, but only when
                                // the player is found through the "players" group, not through the
                                // fallback below.
                                SpawnInitialEnemies();
                            }
                            return; // 找到有效玩家就返回
                        }
                        catch (System.ObjectDisposedException)
                        {
                            // 如果访问GlobalPosition时出现ObjectDisposedException，将targetPlayer设置为null
                            targetPlayer = null;
                            continue;
                        }
                    }
                }
            }
        }
        
        // 如果组查找失败，则尝试查找Player节点
        if (targetPlayer == null)
        {
            // The fallback looks for a child named "Player" under the current scene, or under the
            // root when there is no current scene. Any exception from the lookup is swallowed,
            // leaving targetPlayer null for the next frame's retry.
            try
            {
                // 尝试获取当前场景中的Player节点
                Player playerNode = (GetTree().CurrentScene ?? GetTree().Root).GetNode<Player>("Player");
                if (playerNode != null && IsInstanceValid(playerNode) && !playerNode.IsQueuedForDeletion())
                {
                    targetPlayer = playerNode;
                    lastPlayerPosition = targetPlayer.GlobalPosition;
                    return; // 找到有效玩家就返回
                }
            }
            catch (System.Exception)
            {
                // 忽略查找失败
            }
        }
    }

    /// <summary>
    /// 生成初始敌人
    /// </summary>
    private void SpawnInitialEnemies()
    {
        if (targetPlayer == null || !IsInstanceValid(targetPlayer) || targetPlayer.IsQueuedForDeletion())
        {
            return;
        }
        
        Vector2 playerPos;
        try
        {
            playerPos = targetPlayer.GlobalPosition;
        }
        catch (System.ObjectDisposedException)
        {
            targetPlayer = null;
            return;
        }
        
        // GD.RandRange with ints is inclusive, so the batch makes 3 to 7 attempts. Positions that
        // fail the check are skipped rather than retried, so fewer enemies may appear.
        int initialCount = GD.RandRange(3, 7); // 3-7个初始敌人
        
        for (int i = 0; i < initialCount; i++)
        {
            // Starter enemies use the far ring, 500–800 px from the player. Positions are checked
            // again here because the generator's final fallback can return an unchecked point.
            Vector2 spawnPos = GenerateRandomSpawnPosition(playerPos, FarFieldMin, FarFieldMax);
            if (IsValidSpawnPosition(spawnPos))
            {
                SpawnEnemyAtPosition(spawnPos);
            }
        }
    }
    
    /// <summary>
    /// 玩家移动触发生成
    /// </summary>
    private void TriggerMovementSpawn()
    {
        // The cap is checked once, before both attempts below.
        if (activeEnemies.Count >= maxEnemiesOnScreen)
            return;
            
        // 在玩家周围触发生成
        // 移动触发的近场生成概率提升至80%
        TrySpawnInRegion(NearFieldMin, NearFieldMax, 0.8f);
        // The near (80%) and mid (50%) rolls are independent, so a single move can place zero, one
        // or two enemies.
        TrySpawnInRegion(MidFieldMin, MidFieldMax, 0.5f);
    }
    
    /// <summary>
    /// 尝试在指定区域生成敌人
    /// </summary>
    private bool TrySpawnInRegion(float minRange, float maxRange, float probability)
    {
        // GD.Randf returns a value in [0, 1], so a probability of 1.0 always passes the roll.
        if (GD.Randf() > probability)
            return false;

        if (targetPlayer == null)
            return false;
            
        // Only null is checked here. TrySpawnNearPlayer and PerformDensityBalance check instance
        // validity before calling, but the movement path does not.
        Vector2 playerPos = targetPlayer.GlobalPosition;
        Vector2 spawnPos = GenerateRandomSpawnPosition(playerPos, minRange, maxRange);
        
        // GenerateRandomSpawnPosition may return its unchecked map-centre point, so the position
        // is validated again before spawning.
        if (IsValidSpawnPosition(spawnPos))
        {
            SpawnEnemyAtPosition(spawnPos);
            return true;
        }
        
        return false;
    }
    
    /// <summary>
    /// 生成随机出生点
    /// </summary>
    private Vector2 GenerateRandomSpawnPosition(Vector2 centerPos, float minRange, float maxRange)
    {
        // 尝试多次寻找有效位置
        for (int i = 0; i < 50; i++)
        {
            // Angle and distance are drawn uniformly, so per unit area the points are denser
            // toward the inner edge of the ring.
            float angle = GD.Randf() * Mathf.Pi * 2; // 随机角度
            float distance = (float)GD.RandRange(minRange, maxRange); // 随机距离
            
            // 计算候选位置
            Vector2 direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            Vector2 candidatePos = centerPos + direction * distance;
            
            // 检查是否在地图边界内
            if (IsValidSpawnPosition(candidatePos))
            {
                return candidatePos;
            }
        }
        
        // 如果随机尝试失败，使用系统化搜索
        Vector2 systematicPos = SearchForSafePosition(centerPos, minRange, maxRange);
        // Vector2.Zero marks failure for both searches, so a valid spot exactly at the world
        // origin is treated as not found.
        if (systematicPos != Vector2.Zero)
        {
            return systematicPos;
        }
        
        // 最后兜底方案
        Vector2 mapCenter = mapBounds.GetCenter();
        // Last resort: rings within 200 px of the map centre, ignoring the requested distance
        // range. If this also fails, the raw centre is returned without validation.
        Vector2 fallbackPos = FindNearestSafePosition(mapCenter, 200f);
        return fallbackPos != Vector2.Zero ? fallbackPos : mapCenter;
    }
    
    /// <summary>
    /// 系统化搜索安全位置
    /// </summary>
    private Vector2 SearchForSafePosition(Vector2 centerPos, float minRange, float maxRange)
    {
        // 按照从近到远的顺序搜索
        float searchStep = (maxRange - minRange) / 10;
        
        // Ten rings start at minRange, each a tenth of the span further out. The outermost ring is
        // at minRange + 0.9 × span, so maxRange itself is never sampled. For the near field
        // (150–300) the radii are 150, 165, … 285.
        for (int i = 0; i < 10; i++)
        {
            float currentRadius = minRange + (i * searchStep);
            
            // 在当前半径上均匀采样
            int samplesPerRing = Math.Max(8, i * 4);
            // Samples per ring are max(8, 4i): 8 for the first three rings, then 12, 16 … 36, for
            // 192 points in total. Points are evenly spaced in angle and tried from the innermost
            // ring outward.
            for (int j = 0; j < samplesPerRing; j++)
            {
                float angle = (2 * Mathf.Pi * j) / samplesPerRing;
                Vector2 direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                Vector2 candidatePos = centerPos + direction * currentRadius;
                
                if (IsValidSpawnPosition(candidatePos))
                {
                    return candidatePos;
                }
            }
        }
        
        // 搜索失败
        return Vector2.Zero;
    }

    /// <summary>
    /// 寻找附近最近的安全位置
    /// </summary>
    private Vector2 FindNearestSafePosition(Vector2 startPos, float searchRadius)
    {
        // Twenty rings spaced searchRadius / 20 apart. For 200 px that gives radii of 10, 20 … 200
        // px, with max(8, 2r) samples each, from 8 up to 40 on the outermost ring.
        float step = searchRadius / 20; // 搜索精度
        
        for (int radius = 1; radius <= 20; radius++)
        {
            float currentRadius = radius * step;
            int sampleCount = Math.Max(8, radius * 2);
            
            for (int i = 0; i < sampleCount; i++)
            {
                float angle = (2 * Mathf.Pi * i) / sampleCount;
                Vector2 direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                Vector2 candidatePos = startPos + direction * currentRadius;
                
                if (IsValidSpawnPosition(candidatePos))
                {
                    return candidatePos;
                }
            }
        }
        
        // 如果仍然找不到，返回零向量
        return Vector2.Zero;
    }

    /// <summary>
    /// 检查位置是否适合生成敌人
    /// </summary>
    private bool IsValidSpawnPosition(Vector2 position)
    {
        // 检查是否在地图边界内
        if (!mapBounds.HasPoint(position))
        {
            // Checks run in order and stop at the first failure: bounds, floor tile, wall tile and
            // physics, player distance, cell density, then spacing from every active enemy.
            return false;
        }
        
        // 检查是否可以站立
        if (!IsOnValidFloorTile(position))
        {
            return false;
        }

        // 检查是否在可走区域内
        if (!IsInsideWalls(position))
        {
            return false;
        }
        
        // 检查与玩家最小距离
        if (targetPlayer != null)
        {
            // Points closer than 150 px to the player are rejected even when a caller asks for a
            // nearer ring.
            float distanceToPlayer = position.DistanceTo(targetPlayer.GlobalPosition);
            if (distanceToPlayer < NearFieldMin)
            {
                return false;
            }
        }
        
        // 检查密度限制
        Vector2 gridPos = GetGridPosition(position);
        // The grid can include enemies placed earlier in the same frame, because
        // SpawnEnemyAtPosition increments it between the per-frame rebuilds.
        if (densityGrid.ContainsKey(gridPos) && densityGrid[gridPos] >= MaxEnemiesPerGrid)
        {
            return false;
        }
        
        // 检查与活跃敌人的距离
        foreach (var enemy in activeEnemies)
        {
            if (enemy != null && IsInstanceValid(enemy) && !enemy.IsQueuedForDeletion())
            {
                try
                {
                    // Enemies must be at least 100 px apart, which costs one distance check per
                    // tracked enemy for each candidate.
                    float distance = enemy.GlobalPosition.DistanceTo(position);
                    if (distance < 100) // 敌人之间的最小距离
                    {
                        return false;
                    }
                }
                catch (System.ObjectDisposedException)
                {
                    // 敌人已被释放，跳过此检查
                }
            }
        }
        
        return true;
    }

    private bool IsOnValidFloorTile(Vector2 position)
    {
        // Without a floor layer, every point passes this check.
        if (floorLayer == null) return true;

        // The position is passed directly to LocalToMap, so it is treated as a coordinate in the
        // layer's local space.
        var tileCoord = floorLayer.LocalToMap(position);
        var tileData = floorLayer.GetCellTileData(tileCoord);

        if (tileData == null)
            return false;

        Vector2I[] surroundingOffsets = {
        new Vector2I(-1, 0), new Vector2I(1, 0),    // 左右
        new Vector2I(0, -1), new Vector2I(0, 1),    // 上下
        new Vector2I(-1, -1), new Vector2I(1, -1),  // 左上、右上
        new Vector2I(-1, 1), new Vector2I(1, 1)     // 左下、右下
        };

        // The tile itself must have floor data, and at least five of its eight neighbours must
        // too. A tile on a straight outer edge has five floor neighbours and passes, while an
        // outer corner tile has only three and fails.
        int validTileCount = 0;
        foreach (var offset in surroundingOffsets)
        {
            var neighborPos = tileCoord + offset;
            if (floorLayer.GetCellTileData(neighborPos) != null)
            {
                validTileCount++;
            }
        }

        // 需要至少 5 个相邻 tile 有效，位置才认定为有效
        return validTileCount >= 5;
    }

    private bool IsInsideWalls(Vector2 position)
    {
        // 如果有专门的WallLayer，检查该位置是否有墙体
        if (wallLayer != null)
        {
            // A wall tile in the same cell rejects the point before the physics check runs.
            Vector2I tileCoord = wallLayer.LocalToMap(position);
            var wallTile = wallLayer.GetCellTileData(tileCoord);
            
            // 如果该位置有墙体瓦片，则为无效生成位置
            if (wallTile != null)
            {
                return false;
            }
        }
        
        // 使用物理查询检查该位置是否有碰撞体占据（默认层1为墙体）
        if (spaceState != null)
        {
            // The point query only tests collision layer 1 and is capped at one result, since any
            // hit is enough to reject the point.
            var query = new PhysicsPointQueryParameters2D();
            query.Position = position;
            query.CollisionMask = 1; // 只检查默认层1（墙体层）
            var result = spaceState.IntersectPoint(query, 1);
            
            // 如果有碰撞体的墙体层，则为无效生成位置
            if (result.Count > 0)
            {
                return false;
            }
        }
        
        // 如果上述都未检测到墙体，则位置有效
        return true;
    }

    /// <summary>
    /// 在指定位置生成敌人
    /// </summary>
    private Enemy SpawnEnemyAtPosition(Vector2 position)
    {
        // Null is returned only when the pool is empty and no scenes are loaded. The enemy is then
        // neither placed nor tracked.
        Enemy enemy = GetEnemyFromPool();
        if (enemy == null) return null;

        enemy.GlobalPosition = position;
        enemy.Visible = true;
        enemy.ProcessMode = ProcessModeEnum.Inherit;

        // Subscribed on every spawn. ReturnEnemyToPool unsubscribes, so a recycled enemy is not
        // subscribed twice.
        enemy.EnemyDied += OnEnemyDied;
        activeEnemies.Add(enemy);
        
        // 更新密度网格
        Vector2 gridPos = GetGridPosition(position);
        // Counting the new enemy immediately lets later spawns in the same frame respect the
        // per-cell limit before the next rebuild.
        if (densityGrid.ContainsKey(gridPos))
        {
            densityGrid[gridPos]++;
        }
        else
        {
            densityGrid[gridPos] = 1;
        }

        EmitSignal(SignalName.EnemySpawned, enemy);

        return enemy;
    }
    
    /// <summary>
    /// 从对象池获取敌人
    /// 优先从预先创建的敌人池中取出一个敌人节点，池为空时
    /// 从已加载的敌人场景中随机实例化一个新的敌人
    /// </summary>
    /// <returns>返回已经加载的敌人Node节点</returns>
    private Enemy GetEnemyFromPool()
    {
        // 优先从池中获取
        if (enemyPool.Count > 0)
        {
            // Pooled instances come out in the order they were queued, oldest first.
            return enemyPool.Dequeue();
        }
        
        // 如果池中没有，创建新实例
        if (enemyScenes.Count > 0)
        {
            int randomIndex = GD.RandRange(0, enemyScenes.Count - 1);
            var newEnemy = enemyScenes[randomIndex].Instantiate<Enemy>();
            // Once the pool is exhausted, extra instances are created on demand and parented to
            // the current scene, like pooled ones.
            GetTree().CurrentScene.AddChild(newEnemy);
            return newEnemy;
        }
        
        return null;
    }
    
    /// <summary>
    /// 回收敌人到对象池
    /// </summary>
    private void ReturnEnemyToPool(Enemy enemy)
    {
        if (enemy == null) return;

        // Matches pool creation: the enemy is hidden, processing is disabled with a deferred call,
        // and HP is reset to maxHP so the next spawn starts at full health.
        enemy.Visible = false;
        enemy.CallDeferred("set_process_mode", (int)ProcessModeEnum.Disabled);
        enemy.EnemyDied -= OnEnemyDied;
        enemy.currentHP = enemy.maxHP;

        enemyPool.Enqueue(enemy);
    }
    
    /// <summary>
    /// 清理无效敌人
    /// </summary>
    private void CleanupActiveEnemies()
    {
        // The loop runs backwards so RemoveAt does not shift entries that have not been visited
        // yet.
        for (int i = activeEnemies.Count - 1; i >= 0; i--)
        {
            if (activeEnemies[i] == null || !IsInstanceValid(activeEnemies[i]))
            {
                activeEnemies.RemoveAt(i);
            }
        }
    }
    
    /// <summary>
    /// 更新密度网格
    /// </summary>
    private void UpdateDensityGrid()
    {
        // Rebuilt from scratch every frame, so the counts follow enemies as they move and drop
        // enemies that have been freed.
        densityGrid.Clear();
        
        foreach (var enemy in activeEnemies)
        {
            if (enemy != null && IsInstanceValid(enemy))
            {
                Vector2 gridPos = GetGridPosition(enemy.GlobalPosition);
                if (densityGrid.ContainsKey(gridPos))
                {
                    densityGrid[gridPos]++;
                }
                else
                {
                    densityGrid[gridPos] = 1;
                }
            }
        }
    }
    
    /// <summary>
    /// 获取网格位置
    /// </summary>
    private Vector2 GetGridPosition(Vector2 worldPosition)
    {
        // Floor division gives a cell index. For example, (300, −10) / 128 gives (2.34, −0.08),
        // which floors to (2, −1), so small negative coordinates get their own cell instead of
        // merging into cell 0.
        return new Vector2(
            Mathf.Floor(worldPosition.X / GridSize),
            Mathf.Floor(worldPosition.Y / GridSize)
        );
    }
    
    /// <summary>
    /// 生成计时器超时回调
    /// </summary>
    private void OnSpawnTimerTimeout()
    {
        if (!isSpawningEnabled)
        {
            return;
        }
        
        // No time-driven spawn happens before a player is found, and at most one happens per tick.
        // With ticks of 0.8–1.2 s, intervals shorter than a tick still produce about one spawn per
        // tick.
        if (activeEnemies.Count < maxEnemiesOnScreen && targetPlayer != null)
        {
            float currentTime = GetGameTimeMinutes();
            // Elapsed minutes times 60 gives seconds, which are compared with spawnInterval.
            if ((currentTime - lastSpawnTime) * 60f >= spawnInterval)
            {
                // 时间驱动的生成
                TrySpawnNearPlayer();
                // lastSpawnTime is set to this tick's time rather than advanced by the interval,
                // so leftover time is not carried over.
                lastSpawnTime = currentTime;
            }
        }
        
        // 添加random wait_time生成随机活动节奏
        spawnTimer.WaitTime = (float)GD.RandRange(0.8f, 1.2f);
        // A new random wait is drawn on every enabled tick, even when nothing spawns. The early
        // return above skips this, so the previous wait is kept.
        spawnTimer.Start();
    }
    
    /// <summary>
    /// 密度检查计时器超时回调
    /// </summary>
    private void OnDensityCheckTimeout()
    {
        PerformDensityBalance();

        // 重置密度检查计时器，格式为18-22s
        densityCheckTimer.WaitTime = (float)GD.RandRange(18.0, 22.0);
        // The restart uses the newly drawn wait for the next check.
        densityCheckTimer.Start();
    }
    
    /// <summary>
    /// 全局平衡计时器超时回调
    /// </summary>
    private void OnGlobalBalanceTimeout()
    {
        PerformGlobalBalance();

        // 重置全局平衡计时器，格式为18-22s
        globalBalanceTimer.WaitTime = (float)GD.RandRange(18.0, 22.0);
        globalBalanceTimer.Start();
    }
    
    /// <summary>
    /// 尝试在玩家附近生成
    /// </summary>
    private void TrySpawnNearPlayer()
    {
        // The near ring is always attempted first. The mid ring is tried with 70% chance only if
        // the near ring fails, and the far ring with 30% chance only if mid also fails, including
        // when the mid roll itself fails.
        if (targetPlayer == null || !IsInstanceValid(targetPlayer) || targetPlayer.IsQueuedForDeletion())
            return;
            
        try
        {
            // The position is read only to detect a disposed player object; the value is not used.
            Vector2 playerPos = targetPlayer.GlobalPosition;
        }
        catch (System.ObjectDisposedException)
        {
            targetPlayer = null;
            return;
        }
            
        // 优选近场生成
        if (!TrySpawnInRegion(NearFieldMin, NearFieldMax, 1.0f)) // 近场生成优选
        {
            // 若近场失败则尝试中场
            if (!TrySpawnInRegion(MidFieldMin, MidFieldMax, 0.7f))
            {
                // 最后尝试远场
                TrySpawnInRegion(FarFieldMin, FarFieldMax, 0.3f);
            }
        }
    }
    
    /// <summary>
    /// 执行密度平衡
    /// </summary>
    private void PerformDensityBalance()
    {
        if (targetPlayer == null || !IsInstanceValid(targetPlayer) || targetPlayer.IsQueuedForDeletion())
            return;
            
        Vector2 playerPos;
        try
        {
            playerPos = targetPlayer.GlobalPosition;
        }
        catch (System.ObjectDisposedException)
        {
            // 处理玩家对象被释放的情况
            targetPlayer = null;
            return;
        }
            
        // 统计300像素范围内的敌人数量
        int nearbyCount = 0;
        foreach (var enemy in activeEnemies)
        {
            if (enemy != null && IsInstanceValid(enemy) && !enemy.IsQueuedForDeletion())
            {
                float distance = enemy.GlobalPosition.DistanceTo(playerPos);
                // MidFieldMin serves as the 300 px counting radius here.
                if (distance <= MidFieldMin) // 300像素范围
                {
                    nearbyCount++;
                }
            }
        }
            
        // 如果范围内敌人少于3个且总数未满，则补充
        if (nearbyCount < 3 && activeEnemies.Count < maxEnemiesOnScreen)
        {
            // At most one enemy is added per check, with a 60% chance.
            TrySpawnInRegion(NearFieldMin, NearFieldMax, 0.6f); // 优先生成在近场150-300
        }
    }
    
    /// <summary>
    /// 执行全局平衡
    /// </summary>
    private void PerformGlobalBalance()
    {
        // 清理距离玩家太远的敌人
        if (targetPlayer != null && IsInstanceValid(targetPlayer) && !targetPlayer.IsQueuedForDeletion())
        {
            Vector2 playerPos;
            try
            {
                playerPos = targetPlayer.GlobalPosition;
            }
            catch (System.ObjectDisposedException)
            {
                // 处理玩家对象被释放的情况
                targetPlayer = null;
                return;
            }
                
            // Backwards iteration keeps the remaining indices valid while entries are removed.
            for (int i = activeEnemies.Count - 1; i >= 0; i--)
            {
                var enemy = activeEnemies[i];
                if (enemy != null && IsInstanceValid(enemy) && !enemy.IsQueuedForDeletion())
                {
                    float distance = enemy.GlobalPosition.DistanceTo(playerPos);
                    // Enemies beyond 1600 px (twice FarFieldMax) are hidden and queued back into
                    // the pool instead of freed, so the next spawn can reuse them.
                    if (distance > FarFieldMax * 2f) // 1600像素外的敌人被回收
                    {
                        ReturnEnemyToPool(enemy);
                        activeEnemies.RemoveAt(i);
                    }
                }
                else
                {
                    // 清理无效引用
                    activeEnemies.RemoveAt(i);
                }
            }
        }
    }
    
    /// <summary>
    /// 敌人死亡回调
    /// </summary>
    private void OnEnemyDied(Enemy enemy)
    {
        // 归还敌人到对象池
        if (activeEnemies.Contains(enemy))
        {
            // Only the tracking entry is removed here. The density grid drops the enemy on the
            // next frame's rebuild.
            activeEnemies.Remove(enemy);
        }
        
        // The enemy frees itself after EnemyDied, so it is not returned to the pool.
    }
    
    // 获取局内游戏时间（分钟）
    public float GetGameTimeMinutes()
    {
        // Returns 0 whenever the session timer is missing or stopped, so any timestamp taken at
        // such a time is 0.
        if (sessionTimer != null && sessionTimer.IsRunning)
        {
            return (float)sessionTimer.GetElapsedTimeInMinutes();
        }
        return 0f;
    }
    
    // 获取当前敌人数量
    public int GetActiveEnemyCount()
    {
        return activeEnemies.Count;
    }
    
    /// <summary>
    /// 获取当前活跃的敌人列表
    /// </summary>
    /// <returns>当前活跃的敌人列表</returns>
    public List<Enemy> GetActiveEnemies()
    {
        // A new list is returned, so callers can iterate or modify it without changing the
        // spawner's tracking. The Enemy objects themselves are shared.
        return new List<Enemy>(activeEnemies);
    }
    
    // 手动生成一批敌人
    public void SpawnInitialEnemiesNow()
    {
        if (targetPlayer == null)
        {
            FindPlayer();
        }
        
        if (targetPlayer != null)
        {
            SpawnInitialEnemies();
        }
        else
        {
            // Each failed attempt schedules exactly one retry half a second later, so retries
            // continue until a player is found.
            GD.PrintErr("Cannot spawn initial enemies: Player not found");
            // Try again after a short delay
            GetTree().CreateTimer(0.5).Timeout += SpawnInitialEnemiesNow;
        }
    }
    
    // 强制生成一个敌人
    public void ForceSpawnEnemy(Vector2 position)
    {
        // Forced spawns still go through every validity check, including density and spacing, but
        // not the enemy cap.
        if (IsValidSpawnPosition(position))
        {
            SpawnEnemyAtPosition(position);
        }
    }

    /// <summary>
    /// 清除所有敌人 - 用于游戏重新开始时
    /// </summary>
    public void ClearAllEnemies()
    {
        GD.Print("=== EnemySpawner: Clearing all enemies ===");
        
        // 停止生成
        DisableSpawning();
        
        // 强制清理所有活跃敌人（从列表中移除并销毁）
        foreach (var enemy in activeEnemies.ToList()) // 使用ToList避免修改集合时出现问题
        {
            if (enemy != null && IsInstanceValid(enemy) && !enemy.IsQueuedForDeletion())
            {
                // OnGameRestart is called on every tracked enemy in a separate pass, before any
                // enemy is freed.
                enemy.OnGameRestart(); // 调用统一接口
            }
        }
        
        foreach (var enemy in activeEnemies.ToList())
        {
            if (enemy != null && IsInstanceValid(enemy) && !enemy.IsQueuedForDeletion())
            {
                if (enemy.IsInGroup("enemies"))
                {
                    enemy.RemoveFromGroup("enemies");
                }
                // Removing the enemy from the "enemies" group first stops the group sweep below
                // from visiting it again, since QueueFree only frees it at the end of the frame.
                enemy.QueueFree();
            }
        }
        
        // 清空对象池，确保所有池中的敌人都被销毁
        GD.Print($"Clearing enemy pool: {enemyPool.Count} enemies");
        // Pooled enemies are freed as well, leaving the pool empty. OnPlayerRecreated refills it
        // by calling CreateObjectPool.
        while (enemyPool.Count > 0)
        {
            var enemy = enemyPool.Dequeue();
            if (enemy != null && IsInstanceValid(enemy) && !enemy.IsQueuedForDeletion())
            {
                GD.Print($"Destroying pooled enemy: {enemy.Name}");
                enemy.QueueFree();
            }
        }
        
        // 清空列表
        activeEnemies.Clear();
        densityGrid.Clear();
        
        // 额外检查：确保所有敌人节点都被清理
        var allEnemyNodes = GetTree().GetNodesInGroup("enemies");
        // This sweeps enemies in the "enemies" group that are not tracked in either list.
        if (allEnemyNodes.Count > 0)
        {
            GD.Print($"Found {allEnemyNodes.Count} remaining enemy nodes, destroying them");
            foreach (var node in allEnemyNodes)
            {
                // This sweep catches nodes in the "enemies" group that were tracked neither in
                // activeEnemies nor in the pool.
                if (node != null && IsInstanceValid(node) && !node.IsQueuedForDeletion())
                {
                    GD.Print($"Destroying remaining enemy: {node.Name}");
                    if (node.IsInGroup("enemies"))
                    {
                        node.RemoveFromGroup("enemies");
                    }
                    node.QueueFree();
                }
            }
        }
        
        GD.Print("=== All enemies cleared successfully ===");
    }

    /// <summary>
    /// 启用敌人生成
    /// </summary>
    public void EnableSpawning()
    {
        // Resets both timestamps so intervals are measured from now. If a session timer is known
        // and stopped, CheckSpawningStatus turns the flag off again on the next frame.
        isSpawningEnabled = true;
        lastSpawnTime = GetGameTimeMinutes();
        lastIntervalUpdateTime = GetGameTimeMinutes();
    }

    /// <summary>
    /// 禁用敌人生成
    /// </summary>
    public void DisableSpawning()
    {
        // If a session timer is known and running, CheckSpawningStatus turns spawning back on
        // during the next frame.
        isSpawningEnabled = false;
    }
    
    /// <summary>
    /// 处理玩家重新创建的情况
    /// </summary>
    /// <param name="newPlayer">新生成的玩家实例</param>
    public void OnPlayerRecreated(CharacterBody2D newPlayer)
    {
        GD.Print("=== EnemySpawner: Player recreated, resetting spawner ===");
        
        // 更新目标玩家引用
        if (newPlayer is Player playerCharacter)
        {
            targetPlayer = playerCharacter;
            lastPlayerPosition = targetPlayer.GlobalPosition;
            
            // 重置移动时间
            lastPlayerMoveTime = 0f;
            
            // 清理所有现有敌人
            ClearAllEnemies();
            
            // 强制创建对象池
            GD.Print("Recreating enemy object pool");
            // ClearAllEnemies frees the pool, so CreateObjectPool must follow it to supply fresh
            // instances. EnableSpawning comes last because ClearAllEnemies disables spawning.
            CreateObjectPool();
            
            // 重新启动生成
            EnableSpawning();
            
            // 在短暂延迟后生成初始敌人
            GetTree().CreateTimer(0.5).Timeout += () => {
                // 确保玩家对象仍然有效再调用
                if (GodotObject.IsInstanceValid(this) && targetPlayer != null && GodotObject.IsInstanceValid(targetPlayer))
                {
                    // The delayed callback only spawns if both this spawner and the player still
                    // exist when the 0.5 s timer fires.
                    GD.Print("Spawning initial enemies after player recreation");
                    SpawnInitialEnemiesNow();
                }
            };
            
            GD.Print("EnemySpawner reset complete");
        }
        else
        {
            // Any other node type leaves the current player, enemies and pool unchanged.
            GD.PrintErr("EnemySpawner: New player is not of type Player");
        }
    }
}
