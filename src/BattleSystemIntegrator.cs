using Godot;

/// <summary>
/// 战斗系统集成器
/// 创建战斗系统和敌人生成器，并在菜单和暂停时停止战斗
/// </summary>
public partial class BattleSystemIntegrator : Node
{
    private static BattleSystemIntegrator _instance;
    public static BattleSystemIntegrator Instance => _instance;

    [Signal]
    public delegate void SystemsInitializedEventHandler();

    public bool IsInitialized { get; private set; } = false;

    private EnemySpawner enemySpawner;
    private bool isBattleEnabled = false;

    public override void _Ready()
    {
        if (_instance == null)
        {
            _instance = this;

            // Created here rather than later, so CombatSystem.Instance is set before AudioManager's
            // deferred subscription to its signals runs.
            var combatSystem = new CombatSystem();
            combatSystem.Name = "CombatSystem";
            AddChild(combatSystem);

            // Deferred because the main scene, with its player, is added after the autoloads.
            CallDeferred(nameof(InitializeBattleSystems));
        }
        else
        {
            QueueFree();
        }
    }

    /// <summary>
    /// 初始化：登录界面时战斗处于停止状态
    /// </summary>
    private void InitializeBattleSystems()
    {
        if (!isBattleEnabled)
            DisableBattleSystems();
        IsInitialized = true;
        EmitSignal(SignalName.SystemsInitialized);
    }

    /// <summary>
    /// 启用战斗：第一次启用时在当前场景下创建敌人生成器
    /// </summary>
    public void EnableBattleSystems()
    {
        if (enemySpawner == null)
        {
            enemySpawner = new EnemySpawner();
            enemySpawner.Name = "EnemySpawner";
            enemySpawner.EnemySpawned += OnEnemySpawned;
            GetTree().CurrentScene.AddChild(enemySpawner);
        }
        else
        {
            // The spawner sets Always for itself in _Ready; only Disable changes it.
            enemySpawner.ProcessMode = ProcessModeEnum.Always;
        }

        // Only active enemies are resumed; pooled ones stay disabled until they are spawned.
        foreach (var enemy in enemySpawner.GetActiveEnemies())
        {
            if (IsInstanceValid(enemy))
                enemy.ProcessMode = ProcessModeEnum.Inherit;
        }
        SetPlayersProcessMode(ProcessModeEnum.Inherit);

        isBattleEnabled = true;
    }

    /// <summary>
    /// 停止战斗：生成器、敌人和玩家都不再处理，直到再次启用
    /// </summary>
    public void DisableBattleSystems()
    {
        // A disabled spawner neither spawns nor checks the session timer, so a running timer
        // cannot turn spawning back on.
        if (enemySpawner != null)
            enemySpawner.ProcessMode = ProcessModeEnum.Disabled;

        foreach (Node enemy in GetTree().GetNodesInGroup("enemies"))
        {
            enemy.ProcessMode = ProcessModeEnum.Disabled;
        }
        SetPlayersProcessMode(ProcessModeEnum.Disabled);

        isBattleEnabled = false;
    }

    private void SetPlayersProcessMode(ProcessModeEnum mode)
    {
        foreach (Node player in GetTree().GetNodesInGroup("players"))
        {
            player.ProcessMode = mode;
        }
    }

    public EnemySpawner GetEnemySpawner()
    {
        return enemySpawner;
    }

    public string GetSystemStatus()
    {
        string spawnerStatus = enemySpawner != null ? $"{enemySpawner.GetActiveEnemyCount()} active enemies" : "not created";
        return $"BattleSystemIntegrator - Initialized: {IsInitialized}, Battle enabled: {isBattleEnabled}, " +
               $"CombatSystem: {(CombatSystem.Instance != null ? "ready" : "missing")}, EnemySpawner: {spawnerStatus}";
    }

    private void OnEnemySpawned(Enemy enemy)
    {
        // A pooled enemy is spawned again later, so its death is connected only once.
        var onDied = new Callable(this, MethodName.OnEnemyDied);
        if (!enemy.IsConnected(Enemy.SignalName.EnemyDied, onDied))
            enemy.Connect(Enemy.SignalName.EnemyDied, onDied);
    }

    /// <summary>
    /// 敌人死亡：计入玩家的击杀数（HUD监听enemy_defeated）并掉落奖励
    /// </summary>
    private void OnEnemyDied(Enemy enemy)
    {
        foreach (Node player in GetTree().GetNodesInGroup("players"))
        {
            player.EmitSignal(Player.SignalName.enemy_defeated);
        }

        RewardSystem.Instance?.DropRewards(enemy.GlobalPosition);
    }
}
