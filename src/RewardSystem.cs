using Godot;
using System.Collections.Generic;

/// <summary>
/// 奖励系统
/// 敌人死亡时掉落金币和血瓶，处理磁铁吸引和拾取，拾取后的物品放回对象池
/// </summary>
public partial class RewardSystem : Node
{
    public enum PickupType
    {
        Coin,
        HealthPotion
    }

    private static RewardSystem _instance;
    public static RewardSystem Instance => _instance;

    private const float MagnetRange = 80f;
    private const float PotionDropChance = 0.2f;
    private const float PotionHealAmount = 25f;

    private List<PickupItem> activeItems = new List<PickupItem>();
    private Queue<PickupItem> itemPool = new Queue<PickupItem>();

    public override void _Ready()
    {
        if (_instance == null)
        {
            _instance = this;
        }
        else
        {
            QueueFree();
        }
    }

    /// <summary>
    /// 在敌人死亡位置掉落1-3个金币，有时掉落一个血瓶
    /// </summary>
    public void DropRewards(Vector2 position)
    {
        int coinCount = GD.RandRange(1, 3);
        for (int i = 0; i < coinCount; i++)
        {
            var offset = new Vector2((float)GD.RandRange(-16.0, 16.0), (float)GD.RandRange(-16.0, 16.0));
            SpawnPickupItem(PickupType.Coin, position + offset);
        }

        if (GD.Randf() < PotionDropChance)
        {
            SpawnPickupItem(PickupType.HealthPotion, position);
        }
    }

    private void SpawnPickupItem(PickupType type, Vector2 position)
    {
        GD.Print($"RewardSystem: dropped {type} at {position}");
        // Items freed with their scene are skipped, so only live items come back from the pool.
        while (itemPool.Count > 0)
        {
            var pooledItem = itemPool.Dequeue();
            if (IsInstanceValid(pooledItem))
            {
                pooledItem.Reset(type, position);
                activeItems.Add(pooledItem);
                return;
            }
        }

        var item = new PickupItem();
        GetTree().CurrentScene.AddChild(item);
        item.Initialize(type, position);
        activeItems.Add(item);
    }

    public override void _PhysicsProcess(double delta)
    {
        activeItems.RemoveAll(item => !IsInstanceValid(item));

        // A hidden player is on the menu or login screen, where nothing is drawn to it.
        if (GetTree().GetFirstNodeInGroup("players") is not Player player || !player.Visible)
            return;

        // The player's position is given again every frame, because an item keeps the target it
        // was given.
        foreach (var item in activeItems)
        {
            if (item.GlobalPosition.DistanceTo(player.GlobalPosition) <= MagnetRange)
                item.StartMagnetism(player.GlobalPosition);
        }
    }

    /// <summary>
    /// 拾取物品：金币加到HUD并播放音效，血瓶为玩家回血
    /// </summary>
    public void CollectPickupItem(PickupItem item, Player player)
    {
        // An item that is no longer active was already collected, so it cannot be collected twice.
        if (!activeItems.Remove(item))
            return;

        switch (item.pickupType)
        {
            case PickupType.Coin:
                (GetTree().GetFirstNodeInGroup("hud") as HUD)?.AddCoins(item.GetValue());
                AudioManager.Instance?.PlayCoinCollectSFX(item.GlobalPosition, item.GetValue());
                break;
            case PickupType.HealthPotion:
                player.GetNodeOrNull<Health>("Health")?.Heal(PotionHealAmount);
                break;
        }

        item.Visible = false;
        // Deferred because collection is reported from a physics callback, where an area cannot
        // leave the physics space.
        CallDeferred(nameof(ReturnItemToPool), item);
    }

    private void ReturnItemToPool(PickupItem item)
    {
        if (!IsInstanceValid(item))
            return;
        item.ProcessMode = ProcessModeEnum.Disabled;
        itemPool.Enqueue(item);
    }
}
