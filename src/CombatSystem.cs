/*
 * Turns one hit into an AttackResult and then applies it. CalculateAttack reads the attacker's and
 * target's stats, then rolls critical, defense, status and random variation. From the final damage
 * it derives knockback and a possible stun or stagger. ApplyAttackResult takes that struct and
 * applies damage, knockback and status, shows a floating number, emits DamageDealt and checks for
 * death. Each entity holds at most one status, stored in a dictionary keyed by node. Those
 * statuses are counted down every frame in _Process and their entries dropped once the node is
 * freed.
 */
using Godot;
using System;
using System.Collections.Generic;

/// <summary>
/// 战斗系统管理器
/// 负责攻击判定、伤害计算、击退系统等战斗机制
/// </summary>
public partial class CombatSystem : Node
{
    // 单例模式
    private static CombatSystem _instance;
    /// <summary>
    /// Stays null until the first CombatSystem node runs _Ready. Later copies free themselves, so
    /// this keeps pointing at the first one.
    /// </summary>
    public static CombatSystem Instance => _instance;
    
    // 战斗相关枚举
    public enum StatusEffect
    {
        Normal,         // 正常状态
        Stunned,        // 眩晕状态
        Knockback,      // 击退状态
        Vulnerable,     // 脆弱状态
        Defending,      // 防御状态
        Invulnerable,   // 无敌状态
        Feared,         // 畏惧状态
        Frozen,         // 冰冻状态
        Staggered       // 硬直状态
    }
    
    public enum DamageType
    {
        Physical,       // 物理伤害
        Magic,          // 魔法伤害
        Fire,          // 火焰伤害
        Ice,           // 冰霜伤害
        Poison         // 毒素伤害
    }
    
    // 伤害结果结构
    public struct AttackResult
    {
        /// <summary>
        /// Final damage after every modifier. It is 0 for an Invulnerable target and otherwise at
        /// least 1.
        /// </summary>
        public float damage;
        public bool isCritical;
        public bool isBlocked;
        public Vector2 knockbackForce;
        /// <summary>
        /// CalculateAttack only ever sets Normal, Stunned or Staggered here. statusDuration comes
        /// from GetStatusDuration for that value.
        /// </summary>
        public StatusEffect statusEffect;
        public float statusDuration;
    }
    
    // 实体战斗状态字典
    private Dictionary<Node, EntityCombatState> entityStates = new Dictionary<Node, EntityCombatState>();
    
    // 伤害数字显示场景
    private PackedScene damageNumberScene;

    public override void _Ready()
    {
        // The first node to reach _Ready claims the singleton. Any later instance queues itself
        // for freeing instead of loading anything.
        if (_instance == null)
        {
            _instance = this;
            // Always mode keeps _Process running while the tree is paused, so status timers still
            // count down.
            ProcessMode = ProcessModeEnum.Always;
            
            // 加载伤害数字显示场景
            LoadDamageNumberScene();
        }
        else
        {
            QueueFree();
        }
    }

    // 加载伤害数字显示场景
    private void LoadDamageNumberScene()
    {
        // If loading throws, the exception is swallowed and damageNumberScene stays null.
        try
        {
            damageNumberScene = GD.Load<PackedScene>("res://core/ui/DamageNumber.tscn");
        }
        catch (Exception)
        {
            // 如果加载失败，使用动态创建
        }
    }

    #region 核心战斗计算系统

    /// <summary>
    /// 计算攻击结果 - 主要战斗计算函数
    /// </summary>
    /// <param name="attacker">攻击者</param>
    /// <param name="target">目标</param>
    /// <param name="baseDamage">基础伤害</param>
    /// <param name="damageType">伤害类型</param>
    /// <returns>攻击结果</returns>
    public AttackResult CalculateAttack(Node attacker, Node target, float baseDamage, DamageType damageType = DamageType.Physical)
    {
        // Fields not set below keep their defaults: false, zero and StatusEffect.Normal.
        AttackResult result = new AttackResult();
        
        // 获取攻击者属性
        float attackerAttack = GetEntityAttack(attacker);
        float attackerCriticalRate = GetEntityCriticalRate(attacker);
        float attackerCriticalDamage = GetEntityCriticalDamage(attacker);
        
        // 获取目标属性
        float targetDefense = GetEntityDefense(target);
        StatusEffect targetStatus = GetEntityStatus(target);
        
        // 基础伤害计算
        float damage = baseDamage + attackerAttack;
        
        // 暴击判定
        result.isCritical = GD.Randf() * 100 < attackerCriticalRate;
        // GD.Randf() is in [0,1), so a rate of 5 gives a 5% chance. A rate of 100 or more always
        // crits, and 0 never does.
        if (result.isCritical)
        {
            // Critical damage is a percentage multiplier. At 150, a 30-point hit becomes 45.
            damage *= (attackerCriticalDamage / 100.0f);
        }
        
        // 防御力计算 - 使用百分比减免公式
        float defenseReduction = 100.0f / (100.0f + targetDefense);
        // Worked example: baseDamage 20 plus attack 10 gives 30. Defense 5 gives a factor of
        // 100/105, so about 28.6. Defense 100 halves the damage.
        damage *= defenseReduction;
        
        // 状态效果影响
        damage = ApplyStatusModifiers(damage, targetStatus);
        
        // 随机波动 (±10%)
        float randomFactor = (float)GD.RandRange(0.9f, 1.1f);
        // Applied after the status modifier. A Vulnerable target that took 28.6 before this step
        // ends up between about 32.2 and 39.3.
        damage *= randomFactor;
        
        // 确保最小伤害 (an invulnerable target takes none)
        result.damage = targetStatus == StatusEffect.Invulnerable ? 0f : Mathf.Max(1, damage);
        
        // 计算击退力量
        result.knockbackForce = CalculateKnockback(attacker, target, result.damage);
        
        // 确定附加状态效果
        result.statusEffect = DetermineStatusEffect(result.damage, target);
        // Duration is only meaningful for the rolled status. Normal yields 0.
        result.statusDuration = GetStatusDuration(result.statusEffect);
        
        return result;
    }

    /// <summary>
    /// 执行完整攻击流程
    /// </summary>
    public void ApplyAttackResult(Node attacker, Node target, AttackResult result)
    {
        // 应用伤害 (none on an invulnerable target, whose TakeDamage would still take one)
        if (result.damage > 0)
            ApplyDamage(target, result.damage);
        
        // 应用击退
        if (result.knockbackForce.Length() > 0)
        {
            // The knockback is zero when damage is 0 or when either node is not a Node2D, which
            // makes its length 0 and skips this.
            ApplyKnockback(target, result.knockbackForce);
        }
        
        // 应用状态效果
        if (result.statusEffect != StatusEffect.Normal)
        {
            // Runs after ApplyKnockback, so a rolled Stunned or Staggered replaces the Knockback
            // status just set.
            ApplyStatusEffect(target, result.statusEffect, result.statusDuration);
        }
        
        // 显示伤害数字
        ShowDamageNumber(target, result.damage, result.isCritical);
        
        // 发射信号
        EmitSignal(SignalName.DamageDealt, attacker, target, result.damage, result.isCritical);
        
        // 检查目标是否死亡
        CheckForDeath(attacker, target);
    }

    #endregion

    #region 属性获取方法

    /// <summary>
    /// 获取实体攻击力
    /// </summary>
    private float GetEntityAttack(Node entity)
    {
        if (entity is Player)
        {
            // 从玩家属性管理器获取属性
            return PlayerAttributeManager.Instance?.GetCurrentAttack() ?? 10f;
        }
        else if (entity is Enemy enemy)
        {
            return enemy.attackPower;
        }
        return 10f;
    }

    /// <summary>
    /// 获取实体防御力
    /// </summary>
    private float GetEntityDefense(Node entity)
    {
        if (entity is Player)
        {
            // 从玩家属性管理器获取属性
            return PlayerAttributeManager.Instance?.GetCurrentDefense() ?? 5f;
        }
        else if (entity is Enemy enemy)
        {
            return enemy.defense;
        }
        return 5f;
    }

    /// <summary>
    /// 获取实体暴击率
    /// </summary>
    private float GetEntityCriticalRate(Node entity)
    {
        if (entity is Player)
        {
            // 从玩家属性管理器获取属性
            return PlayerAttributeManager.Instance?.GetCurrentCriticalRate() ?? 5f;
        }
        // Enemies and any other node get a fixed 2% critical rate. Only players read a stat.
        return 2f; // 敌人基础暴击率
    }

    /// <summary>
    /// 获取实体暴击伤害
    /// </summary>
    private float GetEntityCriticalDamage(Node entity)
    {
        if (entity is Player)
        {
            // 从玩家属性管理器获取属性
            return PlayerAttributeManager.Instance?.GetCurrentCriticalDamage() ?? 150f;
        }
        return 150f; // 敌人基础暴击伤害
    }

    /// <summary>
    /// 获取实体状态效果
    /// </summary>
    private StatusEffect GetEntityStatus(Node entity)
    {
        if (entityStates.ContainsKey(entity))
        {
            // Entities with no entry, because no status was ever applied, read as Normal.
            return entityStates[entity].currentStatus;
        }
        return StatusEffect.Normal;
    }

    /// <summary>
    /// 应用状态效果对伤害的修正
    /// </summary>
    private float ApplyStatusModifiers(float damage, StatusEffect status)
    {
        switch (status)
        {
            case StatusEffect.Vulnerable:
                return damage * 1.25f; // 脆弱状态伤害增加25%
            case StatusEffect.Defending:
                return damage * 0.6f; // 防御状态伤害减少40%
            case StatusEffect.Invulnerable:
                // CalculateAttack separately forces Invulnerable damage to 0, because the later
                // Max(1, …) would otherwise lift this 0 back to 1.
                return 0f; // 无敌状态无伤害
            default:
                return damage;
        }
    }

    #endregion

    #region 击退系统

    /// <summary>
    /// 计算击退向量
    /// </summary>
    private Vector2 CalculateKnockback(Node attacker, Node target, float damage)
    {
        if (attacker is Node2D attackerNode && target is Node2D targetNode)
        {
            // Points from the attacker toward the target, so the target is pushed away.
            Vector2 direction = (targetNode.GlobalPosition - attackerNode.GlobalPosition).Normalized();
            // Worked example: 50 damage gives strength 100. Any hit of 100 or more is capped at
            // 200.
            float knockbackStrength = Mathf.Min(damage * 2f, 200f); // 击退力量基于伤害
            return direction * knockbackStrength;
        }
        return Vector2.Zero;
    }

    #endregion

    #region 状态效果系统

    /// <summary>
    /// 根据伤害值确定状态效果
    /// </summary>
    private StatusEffect DetermineStatusEffect(float damage, Node target)
    {
        float targetMaxHP = GetEntityMaxHP(target);
        // Worked example: 30 damage against 100 max HP gives a ratio of 0.3, which qualifies for
        // both rolls.
        float damageRatio = damage / targetMaxHP;
        
        // 高伤害有概率造成眩晕或硬直
        if (damageRatio > 0.25f && GD.Randf() < 0.3f)
        {
            // Each roll is only made when its ratio test passes. A ratio above 0.25 that misses
            // the 30% stun roll still gets the 20% stagger roll, about 14% overall.
            return StatusEffect.Stunned;
        }
        else if (damageRatio > 0.15f && GD.Randf() < 0.2f)
        {
            return StatusEffect.Staggered;
        }
        
        return StatusEffect.Normal;
    }

    /// <summary>
    /// 获取状态效果持续时间
    /// </summary>
    private float GetStatusDuration(StatusEffect effect)
    {
        switch (effect)
        {
            case StatusEffect.Stunned:
                // GD.RandRange returns a double, so it is cast to float. Each call rolls a new
                // duration.
                return (float)GD.RandRange(1.0f, 3.0f);
            case StatusEffect.Staggered:
                return (float)GD.RandRange(0.3f, 0.8f);
            case StatusEffect.Knockback:
                return 0.5f;
            case StatusEffect.Vulnerable:
                return 5.0f;
            case StatusEffect.Defending:
                // A zero timer is never decremented in UpdateStatusEffects. Defending therefore
                // lasts until RemoveStatusEffect or another status replaces it.
                return 0f; // 防御状态持续到下次攻击
            case StatusEffect.Invulnerable:
                return 1.0f;
            case StatusEffect.Feared:
                return (float)GD.RandRange(2.0f, 4.0f);
            case StatusEffect.Frozen:
                return (float)GD.RandRange(1.0f, 2.0f);
            default:
                return 0f;
        }
    }

    /// <summary>
    /// 获取实体最大血量
    /// </summary>
    private float GetEntityMaxHP(Node entity)
    {
        if (entity is Player)
        {
            // 从玩家属性管理器获取属性
            return PlayerAttributeManager.Instance?.GetCurrentHP() ?? 100f;
        }
        else if (entity is Enemy enemy)
        {
            return enemy.maxHP;
        }
        return 100f;
    }

    #endregion

    #region 效果应用

    /// <summary>
    /// 应用伤害到目标
    /// </summary>
    private void ApplyDamage(Node target, float damage)
    {
        if (target is Player player)
        {
            // 获取玩家的血量组件并应用伤害
            var healthComponent = player.GetNode<Health>("Health");
            if (healthComponent != null)
            {
                healthComponent.TakeDamage(damage);
                
                // 更新玩家HUD中的血量显示
                UpdatePlayerHealthHUD(healthComponent.GetCurrentHealth(), healthComponent.GetMaxHealth());
                
                // 播放玩家受击音效
                if (AudioManager.Instance != null)
                {
                    AudioManager.Instance.PlaySFX("player_hurt", player.GlobalPosition, 1.0f);
                }
            }
            else
            {
                GD.PrintErr($"❌ Player {player.Name} has no Health component");
            }
        }
        else if (target is Enemy enemy)
        {
            // Enemies handle their own health. Only the player path also refreshes the HUD.
            enemy.TakeDamage(damage);
            
            // 播放敌人受击音效
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("monster_hurt", enemy.GlobalPosition, 1.0f);
            }
        }
    }
    
    /// <summary>
    /// 更新玩家HUD中的血量显示
    /// </summary>
    private void UpdatePlayerHealthHUD(float currentHealth, float maxHealth)
    {
        // Only the first node in the "hud" group is updated. The current health is rounded to an
        // int before being passed on.
        var hudNodes = GetTree().GetNodesInGroup("hud");
        if (hudNodes.Count > 0)
        {
            var hud = hudNodes[0] as HUD;
            if (hud?.healthBar != null)
            {
                hud.healthBar.UpdateHealth(Mathf.RoundToInt(currentHealth));
            }
        }
    }

    /// <summary>
    /// 应用击退效果
    /// </summary>
    private void ApplyKnockback(Node target, Vector2 knockbackForce)
    {
        if (target is CharacterBody2D body)
        {
            // Knockback overwrites whatever status the target had but Invulnerable and Vulnerable,
            // including a stun applied just after in ApplyAttackResult, since only one status is
            // stored per entity.
            if (GetEntityStatus(target) is not (StatusEffect.Invulnerable or StatusEffect.Vulnerable))
                ApplyStatusEffect(target, StatusEffect.Knockback, 0.5f);
            // The force is added to the existing velocity rather than replacing it. A body moving
            // at (50,0) hit with (200,0) ends at (250,0).
            body.Velocity += knockbackForce;
        }
    }

    /// <summary>
    /// 应用状态效果
    /// </summary>
    public void ApplyStatusEffect(Node target, StatusEffect effect, float duration)
    {
        // Entries are created lazily here. This is the only place an entity gets tracked.
        if (!entityStates.ContainsKey(target))
        {
            entityStates[target] = new EntityCombatState();
        }
        
        var state = entityStates[target];
        // Any earlier status and its remaining time are overwritten, because only one status is
        // kept per entity.
        state.currentStatus = effect;
        state.statusTimer = duration;
        // Wall-clock seconds are recorded. Expiry is driven by statusTimer in UpdateStatusEffects,
        // not by this value.
        state.statusStartTime = (float)Time.GetUnixTimeFromSystem();
        
        // 发射信号
        EmitSignal(SignalName.StatusEffectApplied, target, effect.ToString(), duration);
        
        // 根据状态效果进行特殊处理
        ApplyStatusSpecificEffects(target, effect);
    }

    /// <summary>
    /// 应用状态特定效果
    /// </summary>
    private void ApplyStatusSpecificEffects(Node target, StatusEffect effect)
    {
        switch (effect)
        {
            case StatusEffect.Stunned:
                break;
                
            case StatusEffect.Invulnerable:
                break;
        }
    }

    #endregion

    #region UI效果

    /// <summary>
    /// 显示伤害数字
    /// </summary>
    private void ShowDamageNumber(Node target, float damage, bool isCritical)
    {
        if (target is Node2D targetNode)
        {
            // 创建简单的伤害显示（实际项目中应使用专门的UI场景）
            var damageLabel = new Label();
            // Rounded for display, so 28.6 shows as 29. A zero-damage hit still shows "0".
            damageLabel.Text = Mathf.RoundToInt(damage).ToString();
            // The label goes under CurrentScene, so this global position is used as a position
            // relative to that scene.
            damageLabel.Position = targetNode.GlobalPosition + new Vector2(0, -50);
            
            // 设置样式
            if (isCritical)
            {
                damageLabel.Modulate = Colors.Red;
                // Critical hits are drawn red and 1.5 times larger.
                damageLabel.Scale = Vector2.One * 1.5f;
            }
            else
            {
                damageLabel.Modulate = Colors.White;
            }
            
            // 添加到场景
            GetTree().CurrentScene.AddChild(damageLabel);
            
            // 动画效果
            var tween = CreateTween();
            // The tween is owned by this node. Rise and fade run together for one second, then the
            // callback frees the label after both finish.
            tween.Parallel().TweenProperty(damageLabel, "position", 
                damageLabel.Position + new Vector2(0, -30), 1.0f);
            tween.Parallel().TweenProperty(damageLabel, "modulate:a", 0.0f, 1.0f);
            tween.TweenCallback(Callable.From(() => damageLabel.QueueFree()));
        }
    }

    /// <summary>
    /// 检查实体死亡
    /// </summary>
    private void CheckForDeath(Node attacker, Node target)
    {
        bool isDead = false;
        
        if (target is Player player)
        {
            var healthComponent = player.GetNode<Health>("Health");
            // If the Health node is null, the lifted comparison null <= 0 is false, so the player
            // is not treated as dead.
            isDead = healthComponent?.GetCurrentHealth() <= 0f;
        }
        else if (target is Enemy enemy)
        {
            isDead = enemy.IsDead();
        }
        
        if (isDead)
        {
            // Fires on every hit that finds the target already at or below zero.
            EmitSignal(SignalName.EntityKilled, attacker, target);
        }
    }

    #endregion

    #region 更新循环

    public override void _Process(double delta)
    {
        UpdateStatusEffects(delta);
    }

    /// <summary>
    /// 更新状态效果
    /// </summary>
    private void UpdateStatusEffects(double delta)
    {
        // Removal is deferred to a second loop, because changing the dictionary while enumerating
        // it throws.
        var entitiesToRemove = new List<Node>();
        
        foreach (var kvp in entityStates)
        {
            var entity = kvp.Key;
            var state = kvp.Value;
            
            // 检查实体是否还有效
            if (!GodotObject.IsInstanceValid(entity))
            {
                entitiesToRemove.Add(entity);
                continue;
            }
            
            // 更新状态计时器
            if (state.statusTimer > 0)
            {
                // Worked example: a 2-second stun at a delta of 0.016 expires after about 125
                // frames.
                state.statusTimer -= (float)delta;
                
                if (state.statusTimer <= 0)
                {
                    // 状态效果结束
                    RemoveStatusEffect(entity);
                }
            }
        }
        
        // 清理无效的实体
        foreach (var entity in entitiesToRemove)
        {
            entityStates.Remove(entity);
        }
    }

    /// <summary>
    /// 移除状态效果
    /// </summary>
    public void RemoveStatusEffect(Node target)
    {
        if (entityStates.ContainsKey(target))
        {
            // The entry is kept and reset to Normal with no timer. It is removed only once the
            // node is no longer valid.
            entityStates[target].currentStatus = StatusEffect.Normal;
            entityStates[target].statusTimer = 0f;
        }
    }

    /// <summary>
    /// 获取实体状态
    /// </summary>
    public EntityCombatState GetEntityState(Node entity)
    {
        if (entityStates.ContainsKey(entity))
        {
            return entityStates[entity];
        }
        // For untracked entities a fresh default state is returned without being stored, so
        // changes to it have no effect.
        return new EntityCombatState();
    }

    /// <summary>
    /// 检查实体是否处于特定状态
    /// </summary>
    public bool HasStatusEffect(Node entity, StatusEffect effect)
    {
        // Untracked entities count as Normal, so asking for Normal returns true for them.
        return GetEntityStatus(entity) == effect;
    }

    #endregion

    #region 信号

    /// <summary>
    /// Godot's source generator turns each delegate named ...EventHandler into a signal whose
    /// SignalName drops that suffix, for example DamageDealt.
    /// </summary>
    [Signal]
    public delegate void DamageDealtEventHandler(Node attacker, Node target, float damage, bool isCritical);

    [Signal]
    public delegate void EntityKilledEventHandler(Node killer, Node target);

    [Signal]
    public delegate void StatusEffectAppliedEventHandler(Node target, string effectName, float duration);

    #endregion
}
