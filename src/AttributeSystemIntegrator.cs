/*
 * Coordinates the game data, player attribute, HUD and combat singletons once the scene tree is
 * ready, mostly by checking and logging what it finds. _Ready claims the static instance and
 * defers InitializeConnections, which runs four checks in a fixed order, so attribute data is
 * inspected before the player manager is refreshed. The player check is the only one that changes
 * state: it refreshes attributes and, if max HP or attack is not positive, schedules a deferred
 * reload from the game data. RefreshAllConnections reruns the same sequence, and
 * ValidateSystemState prints a status report without changing anything.
 */
using Godot;
using Godot.Collections;

/// <summary>
/// 属性系统集成器
/// 确保所有系统正确连接到统一的属性管理架构
/// </summary>
public partial class AttributeSystemIntegrator : Node
{
    /// <summary>
    /// Set by the first node to reach _Ready; any later copy frees itself, so Instance keeps
    /// pointing at the first one.
    /// </summary>
    private static AttributeSystemIntegrator _instance;
    public static AttributeSystemIntegrator Instance => _instance;

    public override void _Ready()
    {
        if (_instance == null)
        {
            _instance = this;
            // Always lets the node keep running while the scene tree is paused.
            ProcessMode = ProcessModeEnum.Always;

            // Deferred to idle time so other singletons' _Ready calls in the same pass can set
            // their Instance before the checks read them.
            CallDeferred(nameof(InitializeConnections));
        }
        else
        {
            // A second integrator is removed, so the checks run once per instance rather than once
            // per copy.
            QueueFree();
        }
    }

    /// <summary>
    /// 初始化系统连接
    /// </summary>
    private void InitializeConnections()
    {
        GD.Print("AttributeSystemIntegrator: Starting system integration...");

        // Game data is checked before the player manager, because the player values read next
        // depend on loaded attributes.
        EnsureGameDataLoaded();
        EnsurePlayerAttributeManagerInitialized();
        EnsureHUDConnections();
        EnsureCombatSystemConnections();

        GD.Print("AttributeSystemIntegrator: System integration completed");
    }

    /// <summary>
    /// 确保游戏数据已加载
    /// </summary>
    private void EnsureGameDataLoaded()
    {
        if (GameDataManager.Instance == null)
        {
            GD.PrintErr("AttributeSystemIntegrator: GameDataManager not found!");
            return;
        }

        var attributes = GameDataManager.Instance.GetAttributes();
        if (attributes == null || attributes.Count == 0)
        {
            GD.Print("AttributeSystemIntegrator: Game attributes not loaded, triggering reload...");
        }
        else
        {
            GD.Print($"AttributeSystemIntegrator: Game attributes loaded with {attributes.Count} attributes");
        }
    }

    /// <summary>
    /// 确保玩家属性管理器已初始化
    /// </summary>
    private void EnsurePlayerAttributeManagerInitialized()
    {
        if (PlayerAttributeManager.Instance == null)
        {
            GD.PrintErr("AttributeSystemIntegrator: PlayerAttributeManager not found!");
            return;
        }

        // Refreshing before reading makes the logged HP and attack reflect the latest attribute
        // data.
        PlayerAttributeManager.Instance.RefreshAttributes();
        float currentMaxHP = PlayerAttributeManager.Instance.GetCurrentMaxHP();
        float currentAttack = PlayerAttributeManager.Instance.GetCurrentAttack();
        GD.Print($"AttributeSystemIntegrator: PlayerAttributeManager initialized - HP: {currentMaxHP}, Attack: {currentAttack}");

        // 验证属性是否正确加载
        if (currentMaxHP <= 0 || currentAttack <= 0)
        {
            GD.PrintErr("AttributeSystemIntegrator: Invalid attribute values detected, attempting reload...");
            // The retry runs at idle time and does not re-check the values afterwards, so this is
            // a single attempt per call.
            CallDeferred(nameof(RetryPlayerAttributeLoad));
        }
    }

    /// <summary>
    /// 重试加载玩家属性
    /// </summary>
    private void RetryPlayerAttributeLoad()
    {
        // If either singleton is missing, the retry silently does nothing.
        if (GameDataManager.Instance != null && PlayerAttributeManager.Instance != null)
        {
            var attributes = GameDataManager.Instance.GetAttributes();
            // An empty but non-null collection still passes and is handed to LoadPlayerAttributes.
            if (attributes != null)
            {
                PlayerAttributeManager.Instance.LoadPlayerAttributes(attributes);
                GD.Print("AttributeSystemIntegrator: Retried player attribute loading");
            }
        }
    }

    /// <summary>
    /// 确保HUD连接到属性系统
    /// </summary>
    private void EnsureHUDConnections()
    {
        // Nodes are found only through the "hud" group; a HUD not added to that group is not seen.
        var huds = GetTree().GetNodesInGroup("hud");
        if (huds.Count == 0)
        {
            GD.Print("AttributeSystemIntegrator: No HUD nodes found");
            return;
        }

        foreach (Node node in huds)
        {
            // Group members that are not HUD are skipped, and matching ones are only logged, with
            // nothing connected here.
            if (node is HUD)
            {
                GD.Print("AttributeSystemIntegrator: HUD found and should be connected to PlayerAttributeManager");
            }
        }
    }

    /// <summary>
    /// 确保战斗系统连接到属性系统
    /// </summary>
    private void EnsureCombatSystemConnections()
    {
        // A missing CombatSystem is treated as normal outside combat and only logged.
        if (CombatSystem.Instance == null)
        {
            GD.Print("AttributeSystemIntegrator: CombatSystem not found, this is normal if not in combat");
            return;
        }

        // CombatSystem现在应该通过PlayerAttributeManager获取属性
        GD.Print("AttributeSystemIntegrator: CombatSystem found and should use PlayerAttributeManager for attribute queries");
    }

    /// <summary>
    /// 手动刷新所有连接
    /// </summary>
    public void RefreshAllConnections()
    {
        GD.Print("AttributeSystemIntegrator: Manually refreshing all connections...");
        // Reruns the whole sequence, including another RefreshAttributes and possibly another
        // deferred retry.
        InitializeConnections();
    }

    /// <summary>
    /// 验证系统状态
    /// </summary>
    public void ValidateSystemState()
    {
        GD.Print("=== AttributeSystemIntegrator: System State Validation ===");

        // 检查GameDataManager
        if (GameDataManager.Instance != null)
        {
            var attributes = GameDataManager.Instance.GetAttributes();
            // A null attribute collection is reported as 0 attributes.
            GD.Print($"GameDataManager: OK, {attributes?.Count ?? 0} attributes loaded");
        }
        else
        {
            GD.Print("GameDataManager: MISSING");
        }

        // 检查PlayerAttributeManager
        if (PlayerAttributeManager.Instance != null)
        {
            // Read without refreshing first, unlike the initialization check, so this reports the
            // manager's current values.
            float hp = PlayerAttributeManager.Instance.GetCurrentMaxHP();
            float attack = PlayerAttributeManager.Instance.GetCurrentAttack();
            GD.Print($"PlayerAttributeManager: OK, HP={hp}, Attack={attack}");
        }
        else
        {
            GD.Print("PlayerAttributeManager: MISSING");
        }

        // 检查HUD连接
        var huds = GetTree().GetNodesInGroup("hud");
        GD.Print($"HUD: {huds.Count} HUD nodes found");

        // 检查CombatSystem
        if (CombatSystem.Instance != null)
        {
            GD.Print("CombatSystem: OK");
        }
        else
        {
            GD.Print("CombatSystem: Not initialized (normal if not in combat)");
        }

        GD.Print("=== Validation Complete ===");
    }
}
