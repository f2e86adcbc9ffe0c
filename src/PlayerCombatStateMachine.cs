/*
 * Runs a player's weapon attacks as a timed state machine that a Godot node drives once per frame
 * from its parent Player. Each frame the current state's timer advances and may move the cycle
 * from PreparingAttack through Attacking, Recovery and Cooldown back to Idle. The weapon sprite is
 * then posed, input is read, and an expired combo is cleared. Attacks start only through
 * RequestAttack, which chains up to three hits into a combo while a wall-clock window is open.
 * Melee weapons deal damage through an Area2D shape enabled during Attacking, while weapons whose
 * name or scene path contains "gun" fire one bullet per cycle instead.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class PlayerCombatStateMachine : Node
{
    // 攻击状态枚举
    public enum CombatState
    {
        /// <summary>
        /// The normal cycle runs PreparingAttack, Attacking, Recovery and Cooldown, then returns to
        /// Idle. Each state ends when stateTimer reaches that state's duration for the current
        /// attack type. A combo request during Attacking or Recovery jumps straight back to
        /// PreparingAttack.
        /// </summary>
        Idle,           // 空闲状态
        PreparingAttack, // 准备攻击
        Attacking,      // 攻击中
        Recovery,       // 恢复
        Cooldown        // 冷却
    }

    // 攻击类型枚举
    public enum AttackType
    {
        /// <summary>
        /// HandleInput only requests the first two types. RequestAttack substitutes ComboAttack
        /// when a request lands during Attacking or Recovery inside the combo window.
        /// </summary>
        LightAttack,    // 轻攻击
        HeavyAttack,    // 重攻击
        ComboAttack     // 连击
    }

    // 信号定义
    [Signal]
    public delegate void AttackStartedEventHandler(AttackType attackType);
    /// <summary>
    /// The damage sent is the figure in CombatSystem's attack result, not the raw value passed to
    /// it. Only melee hits through the attack area emit this.
    /// </summary>
    [Signal]
    public delegate void AttackHitEventHandler(Node target, float damage);
    /// <summary>
    /// Emitted on each entry into Idle, which ends every full cycle. The SetState(Idle) call in
    /// _Ready does not emit it, because the state is already Idle.
    /// </summary>
    [Signal]
    public delegate void AttackFinishedEventHandler();
    /// <summary>
    /// Emitted whenever comboCount is assigned, so listeners may see the same value twice. For
    /// example, 0 can come from UpdateComboSystem and again from Cooldown.
    /// </summary>
    [Signal]
    public delegate void ComboUpdatedEventHandler(int comboCount);

    // 当前状态
    private CombatState currentState = CombatState.Idle;
    /// <summary>
    /// Selects the durations, swing angle and damage multiplier for the whole cycle, so changing it
    /// mid-cycle changes every later timing check.
    /// </summary>
    private AttackType currentAttackType = AttackType.LightAttack;
    
    // 状态时间管理
    private float stateTimer = 0f;
    /// <summary>
    /// Cached by SetState on entry and used only by UpdateWeaponVisuals to turn stateTimer into a
    /// 0–1 progress value.
    /// </summary>
    private float stateDuration = 0f;
    
    // 攻击参数
    private float attackCooldown = 0.2f;        // 攻击冷却时间
    /// <summary>
    /// Wall-clock seconds from Time.GetTicksMsec, unlike stateTimer, which sums frame deltas.
    /// RequestAttack rejects any request made less than attackCooldown after this.
    /// </summary>
    private float lastAttackTime = 0f;          // 上次攻击时间
    /// <summary>
    /// 0 when no sequence is live and 1 on a fresh attack. Combo requests raise it, to at most
    /// maxComboCount.
    /// </summary>
    private int comboCount = 0;                 // 连击计数
    private const int maxComboCount = 3;        // 最大连击数
    /// <summary>
    /// Compared against lastComboTime in seconds. Once more than this has passed since the last
    /// counted hit, UpdateComboSystem clears the count.
    /// </summary>
    private float comboWindow = 1.5f;           // 连击窗口时间
    private float lastComboTime = 0f;           // 上次连击时间

    // 引用
    private Player player;
    /// <summary>
    /// Polled every frame by UpdateWeaponStatus. When it is null the player counts as unarmed and
    /// no attack can start.
    /// </summary>
    private HandleWeapon weaponHandler;
    private AnimatedSprite2D playerSprite;
    private Area2D attackArea;
    private CollisionShape2D attackShape;
    /// <summary>
    /// The last weapon node returned by weaponHandler, compared by reference each frame to detect a
    /// swap.
    /// </summary>
    private Node2D currentWeapon;
    /// <summary>
    /// The first Sprite2D found under currentWeapon. All posing code moves this node, and
    /// weaponBasePosition is read from it when the weapon changes.
    /// </summary>
    private Sprite2D weaponSprite;
    
    // 武器动画参数
    private Vector2 weaponBasePosition;
    private float weaponBaseRotation;
    
    // 攻击状态
    private float attackRange = 80f;           // 攻击范围
    private float attackDamage = 15f;           // 攻击伤害
    /// <summary>
    /// Normalized facing, captured when preparation starts and refreshed when damage detection
    /// starts. It places the attack area and sets the direction of recoil and swing offsets.
    /// </summary>
    private Vector2 attackDirection = Vector2.Zero; // 攻击方向
    /// <summary>
    /// True from StartDamageDetection until StopDamageDetection. OnAttackAreaEntered ignores bodies
    /// while it is false.
    /// </summary>
    private bool isAttacking = false;          // 是否正在攻击
    private bool canAttack = true;             // 是否可以攻击
    private bool weaponEquipped = false;       // 是否已装备武器
    /// <summary>
    /// Cleared on entry to PreparingAttack and set before a shot is attempted, so a cycle fires at
    /// most one bullet even when the shot throws.
    /// </summary>
    private bool rangedAttackExecuted = false; // 最近一次状态机周期是否已经执行过远程攻击

    public override void _Ready()
    {
        // The node must be a direct child of a Player. Otherwise it stops here with no references
        // set, HandleInput finds no weapon, and no attack ever starts.
        player = GetParent() as Player;
        if (player == null)
        {
            return;
        }

        InitializeComponents();
        // currentState already starts as Idle, so this call returns at once without emitting
        // AttackFinished.
        SetState(CombatState.Idle);
    }

    /// <summary>
    /// Looks up the player's children by fixed node names. The attack area, its shape and the
    /// weapon handler are optional and stay null when missing.
    /// </summary>
    private void InitializeComponents()
    {
        playerSprite = player.GetNode<AnimatedSprite2D>("AnimatedSprite2D");
        
        // 尝试获取攻击区域（现在應該存在）
        attackArea = player.GetNodeOrNull<Area2D>("AttackArea");
        if (attackArea != null)
        {
            attackShape = attackArea.GetNodeOrNull<CollisionShape2D>("CollisionShape2D");
        }
        
        // 获取武器处理器
        weaponHandler = player.GetNodeOrNull<HandleWeapon>("HandleWeapon");
        
        // 连接信号
        if (attackArea != null)
        {
            // Subscribed once here. Hits are filtered later through isAttacking rather than by
            // unsubscribing.
            attackArea.BodyEntered += OnAttackAreaEntered;
        }
        
        // 初始化攻击区域
        if (attackShape != null)
        {
            // The shape stays off until StartDamageDetection enables it for a melee swing.
            attackShape.Disabled = true;
        }
    }

    /// <summary>
    /// The order matters. The state update poses guns during attack states, and UpdateWeaponVisuals
    /// skips them there. Input comes after, so a new request enters PreparingAttack at once, but
    /// its timer first advances next frame. The combo expiry check runs last.
    /// </summary>
    public override void _Process(double delta)
    {
        UpdateStateMachine((float)delta);
        UpdateWeaponVisuals((float)delta);
        HandleInput();
        UpdateComboSystem((float)delta);
    }

    private void UpdateStateMachine(float delta)
    {
        // Sums frame deltas, so durations follow frame time. A long frame can overshoot a
        // duration, and the state then changes only once on that frame.
        stateTimer += delta;

        switch (currentState)
        {
            case CombatState.Idle:
                UpdateIdleState(delta);
                break;
            case CombatState.PreparingAttack:
                UpdatePreparingAttackState(delta);
                break;
            case CombatState.Attacking:
                UpdateAttackingState(delta);
                break;
            case CombatState.Recovery:
                UpdateRecoveryState(delta);
                break;
            case CombatState.Cooldown:
                UpdateCooldownState(delta);
                break;
        }
    }

    /// <summary>
    /// The weapon is refreshed first, so weaponEquipped reflects a weapon swapped this frame before
    /// any press is accepted.
    /// </summary>
    private void HandleInput()
    {
        UpdateWeaponStatus();
        
        if (!weaponEquipped || !canAttack) return;

        // Any of three actions starts a light attack. Heavy is checked only when none of them was
        // pressed, so pressing both on one frame gives a light attack.
        if (Input.IsActionJustPressed("ui_accept") || 
            Input.IsActionJustPressed("attack") ||
            Input.IsActionJustPressed("ui_select"))
        {
            RequestAttack(AttackType.LightAttack);
        }
        else if (Input.IsActionJustPressed("ui_cancel"))
        {
            RequestAttack(AttackType.HeavyAttack);
        }
    }

    /// <summary>
    /// Public entry for starting or chaining an attack. It returns silently when unarmed, within
    /// the 0.2 s attack cooldown, or when a combo cannot continue. During Attacking or Recovery the
    /// requested type is ignored and a ComboAttack is chained. In any other state the requested
    /// type starts a new sequence with comboCount 1.
    /// </summary>
    public void RequestAttack(AttackType attackType)
    {
        if (!canAttack || !weaponEquipped) return;

        // For example, 12345 ms of ticks gives 12.345 s.
        float currentTime = Time.GetTicksMsec() / 1000f;
        
        // 检查攻击冷却
        if (currentTime - lastAttackTime < attackCooldown)
            return;

        // 处理连击逻辑
        if (currentState == CombatState.Attacking || currentState == CombatState.Recovery)
        {
            // 在连击窗口内可以继续攻击
            if (comboCount < maxComboCount && 
                (currentTime - lastComboTime < comboWindow))
            {
                // Example: a light attack at 10.0 s sets the count to 1. A press at 10.25 s, still
                // mid-swing, passes the 0.2 s cooldown and the 1.5 s window and becomes a
                // ComboAttack with count 2. A third hit can reach 3; after that, presses in these
                // states are dropped.
                currentAttackType = AttackType.ComboAttack;
                comboCount++;
                lastComboTime = currentTime;
                EmitSignal(SignalName.ComboUpdated, comboCount);
            }
            else
            {
                // The dropped request leaves lastAttackTime untouched, so it does not restart the
                // cooldown.
                return; // 连击中断
            }
        }
        else
        {
            // 新的攻击序列
            currentAttackType = attackType;
            // Also reached from Cooldown and PreparingAttack. From Cooldown the new sequence cuts
            // the cooldown short, because SetState moves straight to PreparingAttack.
            comboCount = 1;
            lastComboTime = currentTime;
            EmitSignal(SignalName.ComboUpdated, comboCount);
        }

        lastAttackTime = currentTime;
        // If the state is already PreparingAttack, SetState returns without resetting stateTimer.
        // Only the attack type and count change, and preparation continues on its current timer.
        SetState(CombatState.PreparingAttack);
    }

    // 状态机逻辑
    private void UpdateIdleState(float delta)
    {
        // Runs every Idle frame, re-opening attacks and holding a melee weapon in its rest pose.
        isAttacking = false;
        canAttack = true;
        
        // 确保武器在空闲位置
        if (currentWeapon != null)
        {
            ResetWeaponPosition();
        }
    }

    private void UpdatePreparingAttackState(float delta)
    {
        float preparationTime = GetPreparationTime();
        
        // Moves on once the type's preparation time has elapsed. Until then the weapon is posed by
        // the fraction elapsed.
        if (stateTimer >= preparationTime)
        {
            SetState(CombatState.Attacking);
        }
        else
        {
            // 武器预备姿势
            if (currentWeapon != null)
            {
                // Example: a heavy attack 0.15 s into its 0.3 s preparation gives progress 0.5.
                float progress = stateTimer / preparationTime;
                PrepareWeaponForAttack(progress);
            }
        }
    }

    private void UpdateAttackingState(float delta)
    {
        float attackTime = GetAttackTime();
        
        if (stateTimer >= attackTime)
        {
            // The state changes on the frame that reaches the time, so the motion is never drawn
            // at exactly progress 1.
            SetState(CombatState.Recovery);
        }
        else
        {
            // 执行攻击动作
            float progress = stateTimer / attackTime;
            PerformAttackMotion(progress);
            
            // 在攻击的关键帧启用伤害检测
            if (progress >= 0.3f && progress <= 0.7f && !isAttacking)
            {
                // EnterState(Attacking) has already started detection, so this runs only if
                // isAttacking was cleared during the middle 30–70 % of the swing. A gun still
                // cannot fire twice, because rangedAttackExecuted is already set.
                StartDamageDetection();
            }
        }
    }

    private void UpdateRecoveryState(float delta)
    {
        float recoveryTime = GetRecoveryTime();
        
        if (stateTimer >= recoveryTime)
        {
            SetState(CombatState.Cooldown);
        }
        else
        {
            // 恢复动作
            float progress = stateTimer / recoveryTime;
            RecoverWeaponPosition(progress);
            // Detection is switched off on entering Recovery and again on every Recovery frame.
            StopDamageDetection();
        }
    }

    private void UpdateCooldownState(float delta)
    {
        float cooldownTime = GetCooldownTime();
        
        if (stateTimer >= cooldownTime)
        {
            // 检查是否有连击继续
            float currentTime = Time.GetTicksMsec() / 1000f;
            // Both outcomes return to Idle. The only difference is whether a count still inside
            // the window survives for GetComboCount, to be expired later by UpdateComboSystem. A
            // later request from Idle starts over at 1 either way.
            bool hasComboContinuation = (currentTime - lastComboTime < comboWindow) && comboCount > 0;
            
            if (hasComboContinuation)
            {
                SetState(CombatState.Idle); // 回到空闲状态等待下一次攻击
            }
            else
            {
                comboCount = 0;
                EmitSignal(SignalName.ComboUpdated, comboCount);
                SetState(CombatState.Idle);
            }
        }
    }

    private void SetState(CombatState newState)
    {
        // Re-entering the current state is ignored entirely: there are no exit or entry actions
        // and no timer reset.
        if (currentState == newState) return;

        // Runs while currentState still holds the old state, before the new state's timing is set.
        ExitState(currentState);
        currentState = newState;
        stateTimer = 0f;
        // Example: entering Attacking for a heavy attack caches 0.4 s. Idle caches 0.
        stateDuration = newState switch
        {
            CombatState.PreparingAttack => GetPreparationTime(),
            CombatState.Attacking => GetAttackTime(),
            CombatState.Recovery => GetRecoveryTime(),
            CombatState.Cooldown => GetCooldownTime(),
            _ => 0f
        };
        EnterState(newState);
    }

    private void EnterState(CombatState state)
    {
        switch (state)
        {
            case CombatState.PreparingAttack:
                UpdateAttackDirection();
                rangedAttackExecuted = false;
                // The direction set just above stays fixed for the cycle unless
                // StartDamageDetection refreshes it. The attack type is sent as its integer value.
                EmitSignal(SignalName.AttackStarted, (int)currentAttackType);
                break;
            case CombatState.Attacking:
                // On the first Attacking frame this enables the melee shape or fires the gun.
                StartDamageDetection();
                break;
            case CombatState.Recovery:
                StopDamageDetection();
                break;
            case CombatState.Idle:
                EmitSignal(SignalName.AttackFinished);
                break;
        }
    }

    private void ExitState(CombatState state)
    {
        // Ensures the melee shape is off whenever Attacking ends, including when a combo jumps
        // straight to PreparingAttack.
        if (state == CombatState.Attacking)
        {
            StopDamageDetection();
        }
    }

    // 武器和视觉效果
    private void UpdateWeaponStatus()
    {
        // Called every frame from HandleInput. Only a change of weapon node reloads the sprite and
        // its base position, so an unchanged weapon keeps the pose captured when it was equipped.
        if (weaponHandler != null)
        {
            Node2D newWeapon = weaponHandler.GetCurrentWeapon();
            bool newWeaponEquipped = weaponHandler.HasWeaponEquipped();
            
            // 检查武器是否发生了变化
            if (newWeapon != currentWeapon)
            {
                // 清理旧武器的引用
                weaponSprite = null;
                currentWeapon = newWeapon;
                
                if (currentWeapon != null)
                {
                    // 在6种枪的结构中，Sprite2D是直接的子节点
                    weaponSprite = currentWeapon.GetNodeOrNull<Sprite2D>("Sprite2D");
                    
                    // A weapon whose sprite is nested deeper is found by a depth-first search.
                    if (weaponSprite == null)
                    {
                        // 如果直接子节点找不到，尝试递归查找
                        weaponSprite = FindSpriteRecursive(currentWeapon);
                    }
                    
                    if (weaponSprite != null)
                    {
                        // This position is the anchor every pose offsets from. It is read before
                        // SetupWeaponPivot, which changes Offset and Centered but not Position.
                        weaponBasePosition = weaponSprite.Position;
                        weaponBaseRotation = weaponSprite.Rotation;
                        
                        // 为枪设置正确的旋转中心
                        SetupWeaponPivot();
                    }
                }
            }
            
            weaponEquipped = newWeaponEquipped;
            
            // 只有当武器实际存在且有Sprite2D时才认为是装备状态
            bool actuallyEquipped = currentWeapon != null && weaponSprite != null;
            // After this check weaponEquipped always equals whether both a weapon node and its
            // sprite exist, whatever HasWeaponEquipped returned.
            if (weaponEquipped != actuallyEquipped)
            {
                weaponEquipped = actuallyEquipped;
            }
        }
        else
        {
            // 如果没有武器处理器，清理状态
            if (weaponEquipped)
            {
                // Without a handler the cached weapon is dropped once. Later frames skip this,
                // because weaponEquipped is already false.
                weaponEquipped = false;
                currentWeapon = null;
                weaponSprite = null;
            }
        }
    }

    /// <summary>
    /// Returns the node itself if it is a Sprite2D, otherwise the first match among its descendants
    /// in child order, or null when there is none.
    /// </summary>
    private Sprite2D FindSpriteRecursive(Node node)
    {
        if (node is Sprite2D sprite)
            return sprite;
            
        foreach (Node child in node.GetChildren())
        {
            Sprite2D found = FindSpriteRecursive(child);
            if (found != null)
                return found;
        }
        
        return null;
    }

    // 为不同类型的武器设置合适的旋转中心
    private void SetupWeaponPivot()
    {
        // 检查 weaponSprite 是否有效
        if (weaponSprite == null)
        {
            return;
        }
        
        // 如果武器是枪，不需要特殊的旋转中心
        if (IsCurrentWeaponRanged())
        {
            // Guns return here and keep the sprite's own centering.
            return;
        }
        
        Texture2D texture = weaponSprite.Texture;
        if (texture == null) 
        {
            return;
        }
        
        Vector2 texSize = texture.GetSize();
        
        // 根据当前的布局（剑从右上到左下对角放置）设置偏移
        
        Vector2 rotationPoint = new Vector2(texSize.X * 0.15f, texSize.Y * 0.85f);
        // Example: a 32 by 32 texture gives rotationPoint (4.8, 27.2). With centering off, the
        // offset (-4.8, -27.2) puts that point of the texture on the node origin, so rotation
        // pivots near the lower-left corner.
        weaponSprite.Centered = false;
        weaponSprite.Offset = -rotationPoint;
        
        GD.Print($"Set weapon pivot offset: {rotationPoint} for texture size: {texSize} (diagonal sword layout)");
    }

    /// <summary>
    /// Runs every frame after the state update. Melee poses are rebuilt from stateTimer and
    /// stateDuration, so repeating the state update's pose here gives the same result. A freed
    /// sprite is dropped, which makes the next weapon check report the player as unarmed.
    /// </summary>
    private void UpdateWeaponVisuals(float delta)
    {
        if (currentWeapon == null || weaponSprite == null || !GodotObject.IsInstanceValid(weaponSprite))
        {
            // 如果 weaponSprite 无效，清理引用
            if (weaponSprite != null && !GodotObject.IsInstanceValid(weaponSprite))
            {
                weaponSprite = null;
            }
            return;
        }
        
        // 检查是否是远程武器
        if (IsCurrentWeaponRanged())
        {
            // The aim, recoil and recovery poses of an attack are drawn by the state update.
            if (currentState is CombatState.PreparingAttack or CombatState.Attacking or CombatState.Recovery) return;
            // 远程武器始终朝向玩家面朝的方向探出
            Vector2 facingDirection = player.GetFacingDirection();
            // Outside attack states a gun points straight along the facing from its base position.
            // For example, facing (-1, 0) gives rotation π.
            float facingAngle = Mathf.Atan2(facingDirection.Y, facingDirection.X);
            weaponSprite.Rotation = facingAngle;
            weaponSprite.Position = weaponBasePosition;
            return;
        }
        
        // 近战武器的原有逻辑
        switch (currentState)
        {
            // Progress is the share of the cached duration already elapsed. Idle and Cooldown fall
            // to the rest pose, so the zero duration stored for Idle is never divided by.
            case CombatState.PreparingAttack:
                PrepareWeaponForAttack(stateTimer / stateDuration);
                break;
            case CombatState.Attacking:
                PerformAttackMotion(stateTimer / stateDuration);
                break;
            case CombatState.Recovery:
                RecoverWeaponPosition(stateTimer / stateDuration);
                break;
            default:
                ResetWeaponPosition();
                break;
        }
    }

    /// <summary>
    /// Sets the melee rest pose. For guns, OptimizeWeaponForDirection returns without changes.
    /// </summary>
    private void ResetWeaponPosition()
    {
        if (weaponSprite == null || !GodotObject.IsInstanceValid(weaponSprite))
        {
            weaponSprite = null;
            return;
        }
        
        Vector2 facingDirection = player.GetFacingDirection();
        float baseAngle = Mathf.Atan2(facingDirection.Y, facingDirection.X);
        
        OptimizeWeaponForDirection(facingDirection, baseAngle);
    }

    /// <summary>
    /// Rebuilds the whole transform from the base pose on each call, so callers can add offsets on
    /// top without them piling up across frames. Facing is classed by its larger component. Ties
    /// and a zero vector fall to the vertical branch, where Y below zero counts as up and anything
    /// else as down.
    /// </summary>
    private void OptimizeWeaponForDirection(Vector2 facingDirection, float baseAngle)
    {
        if (weaponSprite == null || IsCurrentWeaponRanged()) return;
        
        // 重置武器状态
        weaponSprite.Position = weaponBasePosition;
        weaponSprite.Rotation = baseAngle;
        weaponSprite.Scale = Vector2.One;
        weaponSprite.FlipV = false;
        weaponSprite.FlipH = false;
        
        // 根据方向优化武器显示
        if (Mathf.Abs(facingDirection.X) > Mathf.Abs(facingDirection.Y))
        {
            // 水平方向攻击：向右时保持默认姿态
            if (!(facingDirection.X > 0)) // 向左
            {
                // 左侧方向：武器稍微后倾
                Vector2 leftOffset = new Vector2(-8f, 2f);
                // Facing right keeps the base position with rotation equal to the facing angle.
                // Facing left adds this offset and 10 degrees.
                weaponSprite.Position = weaponBasePosition + leftOffset;
                weaponSprite.Rotation = baseAngle + Mathf.DegToRad(10f);
            }
        }
        else
        {
            // 垂直方向攻击
            if (facingDirection.Y < 0) // 向上
            {
                // 垂直翻转，让武器以倒置角度显示
                weaponSprite.FlipV = true;
                
                // 缩小武器
                weaponSprite.Scale = new Vector2(0.6f, 0.6f);
                
                // 调整位置和角度，垂直翻转武器
                Vector2 upOffset = new Vector2(8f, -4f);
                // Example: facing (0, -1) gives a baseAngle of -90°. The flipped sprite sits at 60
                // % scale, 8 px right and 4 px up from its base, rotated to -105°.
                weaponSprite.Position = weaponBasePosition + upOffset;
                weaponSprite.Rotation = baseAngle - Mathf.DegToRad(15f);
            }
            else // 向下
            {
                // 缩小武器
                weaponSprite.Scale = new Vector2(0.7f, 0.7f);
                
                // 武器稍微前倾，避免被身体遮挡
                Vector2 downOffset = new Vector2(-1f, 6f);
                // Example: facing (0, 1) gives a baseAngle of 90°. The sprite sits at 70 % scale,
                // 1 px left and 6 px lower, rotated to 105°.
                weaponSprite.Position = weaponBasePosition + downOffset;
                weaponSprite.Rotation = baseAngle + Mathf.DegToRad(15f);
            }
        }
    }

    /// <summary>
    /// Sends the same progress value to either the gun or the melee preparation pose.
    /// </summary>
    private void PrepareWeaponForAttack(float progress)
    {
        if (weaponSprite == null || !GodotObject.IsInstanceValid(weaponSprite))
        {
            weaponSprite = null;
            return;
        }
        
        if (IsCurrentWeaponRanged())
        {
            // 远程武器的准备动作
            PrepareGunForAttack(progress);
        }
        else
        {
            // 近战武器的准备动作
            PrepareMeleeForAttack(progress);
        }
    }
    
    private void PrepareGunForAttack(float progress)
    {
        if (weaponSprite == null || !GodotObject.IsInstanceValid(weaponSprite))
        {
            weaponSprite = null;
            return;
        }
        
        // 远程武器始终探出对着玩家面朝的方向
        Vector2 facingDirection = player.GetFacingDirection();
        float facingAngle = Mathf.Atan2(facingDirection.Y, facingDirection.X);
        
        // 稍微偏转角度用于瞄准效果
        float aimAngle = facingAngle + Mathf.DegToRad(45f);
        // Turns from the facing toward 45 degrees off it as progress goes from 0 to 1, for example
        // 22.5 degrees at 0.5. LerpAngle takes the shorter way round.
        weaponSprite.Rotation = Mathf.LerpAngle(facingAngle, aimAngle, progress);
        weaponSprite.Position = weaponBasePosition;
    }
    
    private void PrepareMeleeForAttack(float progress)
    {
        // 检查 weaponSprite 是否有效
        if (weaponSprite == null || !GodotObject.IsInstanceValid(weaponSprite))
        {
            weaponSprite = null;
            return;
        }
        
        // 近战武器的原有逻辑
        Vector2 facingDirection = player.GetFacingDirection();
        float baseAngle = Mathf.Atan2(facingDirection.Y, facingDirection.X);
        
        // 为当前方向优化
        OptimizeWeaponForDirection(facingDirection, baseAngle);
        
        // 预备动作：武器向后拉
        float prepareAngle = Mathf.DegToRad(-60f) * progress;
        // Added to the rest rotation, so progress 1 leaves the weapon 60 degrees back, the same
        // angle the melee swing starts from.
        weaponSprite.Rotation += prepareAngle;
    }

    private void PerformAttackMotion(float progress)
    {
        if (weaponSprite == null || !GodotObject.IsInstanceValid(weaponSprite))
        {
            weaponSprite = null;
            return;
        }
        
        if (IsCurrentWeaponRanged())
        {
            // 远程武器的攻击动作：后座力效果
            PerformGunAttackMotion(progress);
        }
        else
        {
            // 近战武器的攻击动作
            PerformMeleeAttackMotion(progress);
        }
    }
    
    /// <summary>
    /// Holds the gun at the 45-degree aim angle reached at the end of preparation and pushes it
    /// back against attackDirection.
    /// </summary>
    private void PerformGunAttackMotion(float progress)
    {
        if (weaponSprite == null || !GodotObject.IsInstanceValid(weaponSprite))
        {
            weaponSprite = null;
            return;
        }
        
        Vector2 facingDirection = player.GetFacingDirection();
        float baseAngle = Mathf.Atan2(facingDirection.Y, facingDirection.X);
        float aimAngle = baseAngle + Mathf.DegToRad(45f);
        
        weaponSprite.Rotation = aimAngle;
        
        // 添加后座力效果
        float recoil = Mathf.Sin(progress * Mathf.Pi) * 8f;
        // Recoil follows half a sine wave: 0 px at the start, 8 px at mid-attack and 0 again at
        // the end. At progress 0.25 it is about 5.7 px.
        Vector2 recoilOffset = attackDirection * -recoil;
        weaponSprite.Position = weaponBasePosition + recoilOffset;
    }
    
    private void PerformMeleeAttackMotion(float progress)
    {
        if (weaponSprite == null || !GodotObject.IsInstanceValid(weaponSprite))
        {
            weaponSprite = null;
            return;
        }
        
        Vector2 facingDirection = player.GetFacingDirection();
        float baseAngle = Mathf.Atan2(facingDirection.Y, facingDirection.X);
        
        // 为当前方向优化
        OptimizeWeaponForDirection(facingDirection, baseAngle);
        
        // 执行攻击动作：快速挥动
        float swingAngle = GetSwingAngle();
        // SmoothStep makes the swing start and end slowly. Progress 0.5 still maps to 0.5.
        float easedProgress = Mathf.SmoothStep(0f, 1f, progress);
        
        // 位置动画：向攻击方向移动
        Vector2 attackOffset = attackDirection.Rotated(Mathf.Pi/2) * 12f * Mathf.Sin(easedProgress * Mathf.Pi);
        // The offset runs perpendicular to attackDirection and peaks at 12 px mid-swing, on top of
        // the pose just rebuilt.
        weaponSprite.Position += attackOffset;
        
        // 角度动画
        float prepareAngle = weaponSprite.Rotation - Mathf.DegToRad(60f);
        float attackAngle = weaponSprite.Rotation + swingAngle;
        // Sweeps from 60 degrees back to the swing angle ahead. For a light attack that is a
        // 120-degree arc that crosses the rest angle at eased progress 0.5. A heavy attack covers
        // 150 degrees.
        weaponSprite.Rotation = Mathf.LerpAngle(prepareAngle, attackAngle, easedProgress);
    }

    private void RecoverWeaponPosition(float progress)
    {
        if (weaponSprite == null || !GodotObject.IsInstanceValid(weaponSprite))
        {
            weaponSprite = null;
            return;
        }
        
        if (IsCurrentWeaponRanged())
        {
            // 远程武器的恢复动作
            RecoverGunPosition(progress);
        }
        else
        {
            // 近战武器的恢复动作
            RecoverMeleePosition(progress);
        }
    }
    
    private void RecoverGunPosition(float progress)
    {
        if (weaponSprite == null || !GodotObject.IsInstanceValid(weaponSprite))
        {
            weaponSprite = null;
            return;
        }
        
        // 远程武器恢复到瞄准角度
        Vector2 currentOffset = attackDirection * -8f; // 后座力恢复
        Vector2 targetPosition = weaponBasePosition + currentOffset;
        // Slides from 8 px behind the base position back to it, while the rotation returns from
        // the aim angle to the plain facing angle.
        weaponSprite.Position = targetPosition.Lerp(weaponBasePosition, progress);
        
        // 恢复到瞄准方向
        Vector2 facingDirection = player.GetFacingDirection();
        float baseAngle = Mathf.Atan2(facingDirection.Y, facingDirection.X);
        float aimAngle = baseAngle + Mathf.DegToRad(45f);
        weaponSprite.Rotation = Mathf.LerpAngle(aimAngle, baseAngle, progress);
    }
    
    private void RecoverMeleePosition(float progress)
    {
        if (weaponSprite == null || !GodotObject.IsInstanceValid(weaponSprite))
        {
            weaponSprite = null;
            return;
        }
        
        Vector2 facingDirection = player.GetFacingDirection();
        float baseAngle = Mathf.Atan2(facingDirection.Y, facingDirection.X);
        
        OptimizeWeaponForDirection(facingDirection, baseAngle);
        
        // Captures the freshly rebuilt rest pose, so the offsets below apply to it and not to last
        // frame's pose.
        Vector2 basePosition = weaponSprite.Position;
        float baseRotation = weaponSprite.Rotation;
        
        // The sideways offset is 0 at progress 0, 12 px at 0.5 and 0 again at 1. The rotation
        // starts at the angle the swing ends on and returns to rest.
        Vector2 recoveryOffset = attackDirection.Rotated(Mathf.Pi/2) * 12f * Mathf.Sin(Mathf.Pi * (1 - progress));
        weaponSprite.Position = basePosition + recoveryOffset;
        
        float swingAngle = GetSwingAngle();
        float attackAngle = baseRotation + swingAngle;
        weaponSprite.Rotation = Mathf.LerpAngle(attackAngle, baseRotation, progress);
    }

    /// <summary>
    /// Returns the sweep past the rest angle used by a melee swing and undone during recovery.
    /// </summary>
    private float GetSwingAngle()
    {
        switch (currentAttackType)
        {
            case AttackType.LightAttack:
                return Mathf.DegToRad(60f);
            case AttackType.HeavyAttack:
                return Mathf.DegToRad(90f);
            case AttackType.ComboAttack:
                // Combo hits alternate direction by the parity of the count. RequestAttack sets
                // ComboAttack only with a count of 2 or 3, so a second hit sweeps to -45 degrees
                // and a third to +45.
                return comboCount % 2 == 1 ? Mathf.DegToRad(45f) : Mathf.DegToRad(-45f);
            default:
                return Mathf.DegToRad(60f);
        }
    }

    // 攻击处理逻辑
    private void UpdateAttackDirection()
    {
        // Normalizing keeps the offsets below in pixels whatever the length of the facing vector.
        attackDirection = player.GetFacingDirection().Normalized();
        
        if (attackArea != null)
        {
            // 将攻击区域放置在武器前方合适的距离
            Vector2 attackOffset = attackDirection * (attackRange * 0.6f);
            // Places the area 0.6 × 80 = 48 px from the player along the attack direction,
            // relative to the player node it hangs under.
            attackArea.Position = attackOffset;
        }
    }

    /// <summary>
    /// Opens the damage window for the current cycle. A gun fires at once, while a melee weapon
    /// enables its shape and waits for bodies to enter.
    /// </summary>
    private void StartDamageDetection()
    {
        // 检查是否是远程武器
        if (IsCurrentWeaponRanged())
        {
            PerformRangedAttack();
        }
        else
        {
            if (attackShape != null)
            {
                attackShape.Disabled = false;
            }
        }
        
        isAttacking = true;
        UpdateAttackDirection();
    }
    
    private bool IsCurrentWeaponRanged()
    {
        if (currentWeapon == null || !GodotObject.IsInstanceValid(currentWeapon))
            return false;
            
        // 检查武器是否包含"gun"关键词
        string weaponName = currentWeapon.Name.ToString().ToLower();
        string scenePath = currentWeapon.SceneFilePath.ToLower();
        
        // The match is case-insensitive and checks both the node name and the scene file path. Any
        // weapon with "gun" in either is treated as ranged.
        return weaponName.Contains("gun") || scenePath.Contains("gun");
    }
    
    /// <summary>
    /// Fires at most once per cycle. It returns without firing when there is no weapon handler.
    /// </summary>
    private void PerformRangedAttack()
    {
        if (weaponHandler == null)
        {
            return;
        }

        if (rangedAttackExecuted)
        {
            return;
        }

        // Set before the attempt, so an exception below still counts as this cycle's shot.
        rangedAttackExecuted = true;
        
        try
        {
            // 尝试获取当前选中的子弹，如果没有则使用默认子弹
            BulletResource currentBullet = null;
            
            if (weaponHandler.HasMethod("GetCurrentBullet"))
            {
                // The handler's bullet is fetched through a dynamic call when that method exists.
                // A result that is not a BulletResource becomes null and falls back to the
                // default.
                currentBullet = weaponHandler.Call("GetCurrentBullet").AsGodotObject() as BulletResource;
            }
            
            if (currentBullet == null)
            {
                // 创建一个默认的基础子弹
                currentBullet = CreateDefaultBullet();
                GD.Print("Using default bullet for ranged attack");
            }
            
            if (currentBullet == null)
            {
                GD.Print("No bullet available for ranged attack");
                return;
            }
            
            // 射击逻辑
            FireBullet(currentBullet);
            GD.Print($"Fired ranged attack with bullet: {currentBullet.ItemName}");
        }
        catch (System.Exception e)
        {
            GD.PrintErr($"❌ Exception in PerformRangedAttack: {e.Message}");
        }
    }
    
    // 创建默认基础子弹（用于基础武器的子弹全满情况）
    private BulletResource CreateDefaultBullet()
    {
        // Builds a new BulletResource on every call. Its texture stays null when the file is not
        // present.
        BulletResource defaultBullet = new BulletResource();
        
        // 尝试加载基础子弹素材作为默认
        Texture2D basicBulletTexture = null;
        string basePath = "res://assets/sprites/weapons/bullets/bullet_basic_00.png";
        
        if (ResourceLoader.Exists(basePath))
        {
            basicBulletTexture = ResourceLoader.Load<Texture2D>(basePath);
        }
        
        // 设置为基础子弹属性
        defaultBullet.SetupBullet(
            "Basic Round",           // 基础子弹名称
            basicBulletTexture,      // 默认素材
            null,                   // 默认场景
            300f,                   // 速度
            1f,                     // 伤害倍率
            1f,                     // 大小倍率
            new Godot.Collections.Dictionary()  // 无特殊效果
        );
        
        return defaultBullet;
    }
    
    /// <summary>
    /// Creates, places and initializes one bullet, then adds it to the current scene. Example: a
    /// base attack of 15 on a heavy attack gives 22.5, and a bullet multiplier of 1 keeps 22.5 for
    /// Initialize.
    /// </summary>
    private void FireBullet(BulletResource bulletResource)
    {
        try
        {
            // 使用子弹资源系统创建子弹实例
            Node2D bulletInstance = CreateBulletInstance(bulletResource);
            if (bulletInstance == null)
            {
                GD.PrintErr("❌ Failed to create bullet instance");
                return;
            }

            // 计算射击起点（枪口位置）
            Vector2 muzzlePosition = GetMuzzlePosition();
            bulletInstance.GlobalPosition = muzzlePosition;

            // 计算射击方向
            Vector2 shootingDirection = GetShootingDirection();

            // 计算最终伤害
            float finalDamage = GetAttackDamage() * bulletResource.DamageMultiplier;

            // 检查子弹是否有Initialize方法
            if (bulletInstance.HasMethod("Initialize"))
            {
                // 使用子弹资源的属性初始化子弹
                bulletInstance.Call("Initialize", 
                    shootingDirection, 
                    bulletResource.Speed, 
                    finalDamage, 
                    bulletResource.ItemIcon,
                    bulletResource.Size
                );
            }
            else
            {
                GD.PrintErr("❌ Bullet doesn't have Initialize method");
            }

            // 将子弹添加到场景树
            Node currentScene = GetTree().CurrentScene;
            // Initialize above runs before the bullet enters the tree. With no current scene, the
            // bullet is created but never added.
            if (currentScene != null)
            {
                currentScene.AddChild(bulletInstance);
            }
            else
            {
                GD.PrintErr("❌ CurrentScene is null, cannot add bullet");
            }
        }
        catch (System.Exception e)
        {
            GD.PrintErr($"❌ Exception in FireBullet: {e.Message}");
            GD.PrintErr($"❌ Stack trace: {e.StackTrace}");
        }
    }
    
    /// <summary>
    /// Tries three sources in order: the resource's own scene, the shared bullet scene file, then a
    /// node assembled in code. A resource scene whose root is not a Node2D returns null at once,
    /// without trying the others.
    /// </summary>
    private Node2D CreateBulletInstance(BulletResource bulletResource)
    {
        try
        {
            // 使用资源中的场景或默认场景
            if (bulletResource.BulletScene != null)
            {
                Node2D instance = bulletResource.BulletScene.Instantiate() as Node2D;
                if (instance == null)
                {
                    GD.PrintErr("❌ Failed to instantiate bullet scene");
                }
                return instance;
            }
            
            // 使用现有的bullet.tscn，它正确继承自Area2D并使用Bullet.cs脚本
            string bulletScenePath = "res://core/entitys/weapon/bullet.tscn";
            if (ResourceLoader.Exists(bulletScenePath))
            {
                PackedScene bulletPrefab = GD.Load<PackedScene>(bulletScenePath);
                if (bulletPrefab != null)
                {
                    Node2D bulletNode = bulletPrefab.Instantiate() as Node2D;
                    if (bulletNode != null)
                    {
                        
                        return bulletNode;
                    }
                    else
                    {
                        GD.PrintErr("❌ Failed to instantiate bullet scene");
                    }
                }
                else
                {
                    GD.PrintErr($"❌ Failed to load bullet scene: {bulletScenePath}");
                }
            }
            
            // 如果上述方法失败，作为后备方案，手动创建
            Area2D fallbackBullet = new Area2D();
            // Example: an item named "Basic Round" gives a node named Bullet_Basic_Round.
            fallbackBullet.Name = "Bullet_" + bulletResource.ItemName.Replace(" ", "_");
            fallbackBullet.CollisionLayer = 16; // BULLET 位
            fallbackBullet.CollisionMask = 3; // ENEMY (1) + WORLD_STATIC (2)
            
            // 添加Sprite2D
            Sprite2D sprite = new Sprite2D();
            sprite.Name = "Sprite2D";
            fallbackBullet.AddChild(sprite);
            
            // 添加CollisionShape2D
            CollisionShape2D collision = new CollisionShape2D();
            collision.Name = "CollisionShape2D";
            CircleShape2D circle = new CircleShape2D();
            circle.Radius = 6f;
            collision.Shape = circle;
            fallbackBullet.AddChild(collision);
            
            // 尝试设置脚本
            string bulletScriptPath = "res://core/entitys/weapon/Bullet.cs";
            if (ResourceLoader.Exists(bulletScriptPath))
            {
                var bulletScript = GD.Load(bulletScriptPath);
                // The script is attached after the children are added. If the file is missing, the
                // node stays a plain Area2D with a sprite and a 6 px circle.
                fallbackBullet.SetScript(bulletScript);
            }
            else
            {
                GD.PrintErr($"❌ Script not found: {bulletScriptPath}");
            }
            
            return fallbackBullet;
        }
        catch (System.Exception e)
        {
            GD.PrintErr($"❌ Exception in CreateBulletInstance: {e.Message}");
            GD.PrintErr($"❌ Stack trace: {e.StackTrace}");
            return null;
        }
    }
    
    /// <summary>
    /// Estimates the muzzle as the sprite's global position pushed along the facing by 80 % of the
    /// texture width, or of 32 px without a texture. A 40 px wide texture puts it 32 px ahead. The
    /// facing vector is used as returned here, while GetShootingDirection normalizes it.
    /// </summary>
    private Vector2 GetMuzzlePosition()
    {
        if (weaponSprite != null && GodotObject.IsInstanceValid(weaponSprite))
        {
            // 使用武器sprite的位置和朝向来计算枪口位置
            Vector2 weaponDirection = player.GetFacingDirection();
            // 估算枪口位置在武器前方一定距离
            float weaponLength = weaponSprite.Texture?.GetWidth() ?? 32;
            Vector2 muzzleOffset = weaponDirection * (weaponLength * 0.8f); // 武器长度的80%处
            return weaponSprite.GlobalPosition + muzzleOffset;
        }
        
        // 如果没有武器sprite，使用玩家位置加上朝向偏移
        Vector2 playerDirection = player.GetFacingDirection();
        // Without a valid sprite, the bullet starts 40 px ahead of the player along the facing.
        return player.GlobalPosition + (playerDirection * 40f); // 40像素前方
    }
    
    private Vector2 GetShootingDirection()
    {
        // 射击方向总是面朝向的方向
        return player.GetFacingDirection().Normalized();
    }

    /// <summary>
    /// Can run on every Recovery frame, since it only disables the shape and clears the flag.
    /// </summary>
    private void StopDamageDetection()
    {
        if (attackShape != null)
        {
            attackShape.Disabled = true;
        }
        isAttacking = false;
    }

    /// <summary>
    /// Damage is applied once per BodyEntered event, not on every frame of overlap. Bodies that are
    /// not Enemy are ignored.
    /// </summary>
    private void OnAttackAreaEntered(Node2D body)
    {
        // 只有在攻击状态下才处理碰撞
        if (!isAttacking || body == null) return;

        // 检查是否为敌人
        if (body is Enemy enemy)
        {
            // 通过战斗系统处理伤害
            if (CombatSystem.Instance != null)
            {
                float damage = GetAttackDamage();
                // CombatSystem computes and then applies the final result, and the signal reports
                // that result's damage.
                var attackResult = CombatSystem.Instance.CalculateAttack(player, enemy, damage, CombatSystem.DamageType.Physical);
                CombatSystem.Instance.ApplyAttackResult(player, enemy, attackResult);
                
                // 发送信号通知
                EmitSignal(SignalName.AttackHit, body, attackResult.damage);
            }
            else
            {
                GD.PrintErr($"   ❌ CombatSystem.Instance is null - cannot apply damage");
            }
        }
    }

    // 辅助方法
    private float GetAttackDamage()
    {
        // 从玩家属性管理器获取当前攻击力
        float baseDamage = PlayerAttributeManager.Instance?.GetCurrentAttack() ?? 15f;
        
        // Combo damage grows by 20 % for each hit beyond the first. With a base of 15, counts 2
        // and 3 give 18 and 21; a heavy attack gives 22.5.
        switch (currentAttackType)
        {
            case AttackType.LightAttack:
                return baseDamage;
            case AttackType.HeavyAttack:
                return baseDamage * 1.5f;
            case AttackType.ComboAttack:
                return baseDamage * (1f + (comboCount - 1) * 0.2f);
            default:
                return baseDamage;
        }
    }

    /// <summary>
    /// Runs every frame and clears a count once more than comboWindow seconds have passed since the
    /// last counted hit, announcing the reset.
    /// </summary>
    private void UpdateComboSystem(float delta)
    {
        // 更新连击时间窗口
        float currentTime = Time.GetTicksMsec() / 1000f;
        if (comboCount > 0 && (currentTime - lastComboTime > comboWindow))
        {
            comboCount = 0;
            EmitSignal(SignalName.ComboUpdated, comboCount);
        }
    }

    // 动作时长配置
    private float GetPreparationTime()
    {
        // Together with the three getters below, this sets the cycle length. Light is 0.1 + 0.2 +
        // 0.15 + 0.1 = 0.55 s, heavy is 1.5 s, and a combo hit is 0.35 s from preparation back to
        // Idle.
        switch (currentAttackType)
        {
            case AttackType.LightAttack:
                return 0.1f;
            case AttackType.HeavyAttack:
                return 0.3f;
            case AttackType.ComboAttack:
                return 0.05f;
            default:
                return 0.1f;
        }
    }

    private float GetAttackTime()
    {
        switch (currentAttackType)
        {
            case AttackType.LightAttack:
                return 0.2f;
            case AttackType.HeavyAttack:
                return 0.4f;
            case AttackType.ComboAttack:
                return 0.15f;
            default:
                return 0.2f;
        }
    }

    private float GetRecoveryTime()
    {
        switch (currentAttackType)
        {
            case AttackType.LightAttack:
                return 0.15f;
            case AttackType.HeavyAttack:
                return 0.3f;
            case AttackType.ComboAttack:
                return 0.1f;
            default:
                return 0.15f;
        }
    }

    private float GetCooldownTime()
    {
        switch (currentAttackType)
        {
            case AttackType.LightAttack:
                return 0.1f;
            case AttackType.HeavyAttack:
                return 0.5f;
            case AttackType.ComboAttack:
                return 0.05f;
            default:
                return 0.1f;
        }
    }

    // 公共属性和方法
    public CombatState GetCurrentState() => currentState;
    public bool IsAttacking() => isAttacking;
    /// <summary>
    /// Combines the same two flags that HandleInput and RequestAttack check before accepting an
    /// attack.
    /// </summary>
    public bool CanAttack() => canAttack && weaponEquipped;
    public int GetComboCount() => comboCount;
    public AttackType GetCurrentAttackType() => currentAttackType;
}
