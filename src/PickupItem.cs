using Godot;

/// <summary>
/// 拾取物品类，处理掉落的道具和宝箱
/// </summary>
public partial class PickupItem : Area2D
{
    public RewardSystem.PickupType pickupType;
    public float spawnTime;

    private int value = 1;
    private bool isMagnetized = false;
    private Vector2 magnetTarget;
    private Sprite2D sprite;
    private CollisionShape2D collisionShape;

    public override void _Ready()
    {
        // 使用CallDeferred确保Godot完全初始化后再创建组件
        CallDeferred(nameof(CreateComponents));
    }

    private void CreateComponents()
    {
        // 创建并添加子节点
        sprite = new Sprite2D();
        // The sprite is created deferred, so it is still null if Initialize runs in the same frame
        // as _Ready. The null checks then skip tinting and scaling; the tint is applied here.
        AddChild(sprite);
        UpdateAppearance();

        collisionShape = new CollisionShape2D();
        var shape = new RectangleShape2D();
        shape.Size = new Vector2(20, 20);
        collisionShape.Shape = shape;
        AddChild(collisionShape);

        // 连接信号
        BodyEntered += OnBodyEntered;
    }

    /// <summary>
    /// 初始化拾取物品
    /// </summary>
    public void Initialize(RewardSystem.PickupType type, Vector2 position)
    {
        pickupType = type;
        GlobalPosition = position;
        spawnTime = (float)Time.GetUnixTimeFromSystem();

        // 根据类型设置外观
        UpdateAppearance();

        // 确保物品可见并参与处理
        Visible = true;
        // Inherit undoes a disabled process mode left over from pooling, so physics and collision
        // run again.
        ProcessMode = ProcessModeEnum.Inherit;
    }

    /// <summary>
    /// 重置拾取物品状态（用于对象池复用）
    /// </summary>
    public void Reset(RewardSystem.PickupType type, Vector2 position)
    {
        // 重新初始化
        Initialize(type, position);

        // 清除之前的状态
        isMagnetized = false;
        // Value is reset after Initialize, and Initialize never calls SetValue, so the old sprite
        // scale is reset here too.
        value = 1;
        if (sprite != null) sprite.Scale = Vector2.One;
    }

    /// <summary>
    /// 根据类型更新外观
    /// </summary>
    private void UpdateAppearance()
    {
        // 直接修改sprite颜色
        if (sprite != null)
        {
            switch (pickupType)
            {
                case RewardSystem.PickupType.Coin:
                    sprite.Modulate = Colors.Gold;
                    break;
                case RewardSystem.PickupType.HealthPotion:
                    sprite.Modulate = Colors.Red;
                    break;
                default:
                    sprite.Modulate = Colors.White;
                    break;
            }
        }
    }

    public override void _PhysicsProcess(double delta)
    {
        if (isMagnetized)
        {
            // The target is fixed when magnetism starts and is never updated, so the item flies to
            // that stored point, not to wherever the player is now.
            var direction = (magnetTarget - GlobalPosition).Normalized();
            // Speed rises as the item nears the target: 200 at a distance of 300, 500 at 1. The
            // distance is clamped to 1 so it never divides by zero when the item sits on the
            // target.
            var speed = 200f + 300f / Mathf.Max(GlobalPosition.DistanceTo(magnetTarget), 1f);

            GlobalPosition += direction * Mathf.Min(speed * (float)delta, GlobalPosition.DistanceTo(magnetTarget));
        }
    }

    /// <summary>
    /// 开始磁铁吸引
    /// </summary>
    public void StartMagnetism(Vector2 target)
    {
        isMagnetized = true;
        magnetTarget = target;
    }

    /// <summary>
    /// 设置拾取物品数值
    /// </summary>
    public void SetValue(int newValue)
    {
        value = newValue;

        // 根据数值调整视觉效果
        if (sprite != null && pickupType == RewardSystem.PickupType.Coin)
        {
            // 简单的缩放效果代替描边
            var scale = 1.0f + (value * 0.05f);
            // Scale grows by 0.05 per unit of value and is capped at 2, which value 20 reaches.
            // Value 4 gives 1.2.
            sprite.Scale = Vector2.One * Mathf.Min(scale, 2.0f);
        }
    }

    /// <summary>
    /// 增加拾取物品数值
    /// </summary>
    public void AddValue(int additionalValue)
    {
        SetValue(value + additionalValue);
    }

    /// <summary>
    /// 获取当前数值
    /// </summary>
    public int GetValue()
    {
        return value;
    }

    /// <summary>
    /// 碰撞检测
    /// </summary>
    private void OnBodyEntered(Node2D body)
    {
        if (body is Player player && RewardSystem.Instance != null)
        {
            RewardSystem.Instance.CollectPickupItem(this, player);
        }
    }
}
