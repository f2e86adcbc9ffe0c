/*
 * Keeps a player's items in an exported InventoryResource and emits ItemChanged after each
 * successful add, each remove and each clear so listeners can refresh. Items arrive in two ways.
 * Pickups that touch pickupArea are checked against capacity first. Weapon purchases come from the
 * GameDataManager singleton and become a WeaponResource, loaded from a known .tres file or built
 * on the fly. Capacity counts slots: a stackable item takes one slot, and a non-stackable one
 * takes one slot per unit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;

public partial class Inventory : Node
{
    public override void _Ready()
    {
        // pickupArea must be assigned in the editor, or this subscription throws.
        pickupArea.AreaEntered += OnAreaEntered;
        if (GameDataManager.Instance != null)
        {
            GameDataManager.Instance.WeaponShouldBeAddedToInventory += OnWeaponPurchased;
        }
        // Emitting once at startup lets listeners draw the initial contents.
        EmitSignal(SignalName.ItemChanged);
    }

    public override void _ExitTree()
    {
        if (GameDataManager.Instance != null)
        {
            // Unsubscribing keeps the singleton from calling back into a node that has left the
            // tree.
            GameDataManager.Instance.WeaponShouldBeAddedToInventory -= OnWeaponPurchased;
        }
        base._ExitTree();
    }

    [Export]
    private InventoryResource inventoryResource;

    [Export]
    private Area2D pickupArea;

    [Export]
    public int Capacity { get; private set; } = 32;

    [Signal]
    public delegate void ItemChangedEventHandler();

    private void OnAreaEntered(Area2D area)
    {
        if (area is Pickup pickup)
        {
            // Rejected pickups stay in the world; the pickup node is freed only after its item has
            // been added.
            if (!pickup.inventoryItemResource.itemResource.Pickupable)
            {
                return;
            }

            if (!CanAddToInventory(pickup.inventoryItemResource.itemResource, pickup.inventoryItemResource.Quantity))
            {
                return;
            }

            AddToInventory(pickup.inventoryItemResource.itemResource, pickup.inventoryItemResource.Quantity);
            pickup.QueueFree();
        }
    }

    public void OnWeaponPurchased(string weaponId, string weaponType)
    {
        var weaponResource = CreateWeaponResource(weaponId, weaponType);
        if (weaponResource != null)
        {
            AddToInventory(weaponResource, 1);
        }
        else
        {
            GD.PrintErr($"无法创建武器资源: {weaponId}");
        }
    }

    public void ReconnectToGameDataManager()
    {
        if (GameDataManager.Instance != null)
        {
            GameDataManager.Instance.WeaponShouldBeAddedToInventory -= OnWeaponPurchased;
            // Removing first means the handler ends up attached exactly once, even if it was
            // already subscribed.
            GameDataManager.Instance.WeaponShouldBeAddedToInventory += OnWeaponPurchased;
            GD.Print("Inventory manually reconnected to GameDataManager");
        }
    }

    private WeaponResource CreateWeaponResource(string weaponId, string weaponType)
    {
        // 尝试从预定义资源中创建
        string resourcePath = "";
        
        // Only "guns" and "swords" have lookup tables; any other type, or an id not listed, leaves
        // the path empty and falls through to dynamic creation.
        if (weaponType == "guns")
        {
            resourcePath = GetGunResourcePath(weaponId);
        }
        else if (weaponType == "swords")
        {
            resourcePath = GetSwordResourcePath(weaponId);
        }
        
        // 如果资源文件存在，加载并配置它
        if (!string.IsNullOrEmpty(resourcePath) && ResourceLoader.Exists(resourcePath))
        {
            // A mapped path whose file is missing also falls through to dynamic creation.
            return GD.Load<WeaponResource>(resourcePath);
        }
        
        // 如果没有预定义资源，动态创建
        return CreateDynamicWeaponResource(weaponId, weaponType);
    }
    
    private string GetGunResourcePath(string weaponId)
    {
        // 从武器ID映射到资源文件路径
        return weaponId switch
        {
            "gun_advanced" => "res://resources/gun_reousrce.tres", // 注意.tres扩展名
            _ => ""
        };
    }
    
    private string GetSwordResourcePath(string weaponId)
    {
        // 从武器ID映射到资源文件路径
        return weaponId switch
        {
            "sword_0" => "res://resources/sword_resource.tres",
            _ => ""
        };
    }
    
    private WeaponResource CreateDynamicWeaponResource(string weaponId, string weaponType)
    {
        // 创建武器资源
        var weaponResource = new WeaponResource();
        
        // 生成武器名称
        string weaponName = FormatWeaponName(weaponId);
        
        // 设置武器图标路径（根据武器类型和ID）
        string iconPath = $"res://assets/sprites/weapons/{weaponType}/{weaponId}.png";
        // Any type other than "guns" gets the sword scene.
        string scenePath = weaponType == "guns" 
            ? "res://core/entitys/weapon/gun.tscn" 
            : "res://core/entitys/weapon/sword.tscn";
            
        // 尝试加载图标
        Texture2D iconTexture = null;
        // A missing icon or scene file leaves null, and that null is passed on to SetupWeapon.
        if (ResourceLoader.Exists(iconPath))
        {
            iconTexture = GD.Load<Texture2D>(iconPath);
        }
        
        // 尝试加载场景
        PackedScene scene = null;
        if (ResourceLoader.Exists(scenePath))
        {
            scene = GD.Load<PackedScene>(scenePath);
        }
        
        // 设置武器资源属性
        weaponResource.SetupWeapon(weaponName, iconTexture, scene);
        
        return weaponResource;
    }
    
    /// <summary>
    /// ToTitleCase follows the current culture, so casing rules depend on the locale.
    /// </summary>
    private string FormatWeaponName(string weaponId)
    {
        // 将 "sword_1" 转换为 "Sword 1"
        return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(weaponId.Replace('_', ' '));
    }

    private bool CanAddToInventory(ItemResource itemResource, int quantity)
    {
        // A stackable item already held joins its stack and needs no slot, and a new stack needs
        // one free slot. Non-stackable items need one slot per unit, so 3 swords need 3 free
        // slots.
        if (itemResource.Stackable)
        {
            if (!inventoryResource.HasItem(itemResource))
            {
                if (GetAvailableSlotsCount() <= 0) 
                {
                    return false;
                }
            }
        }
        else
        {
            if (GetAvailableSlotsCount() < quantity)
            {
                return false;
            }
        }

        return true;
    }

    private int GetAvailableSlotsCount() {
        // Example: Capacity 32 holding a stack of 10 potions and 3 non-stackable swords leaves 32
        // - 1 - 3 = 28 slots.
        int availableSlots = Capacity;
        foreach (InventoryItemResource item in inventoryResource.GetAllItems())
        {
            if (item.itemResource.Stackable)
            {
                availableSlots--;
            }
            else
            {
                availableSlots -= item.Quantity;
            }
        }
        return availableSlots; 
    }

    public void AddToInventory(ItemResource itemResource, int quantity)
    {
        // 检查当前对象是否仍然有效（未被释放）
        if (!IsInstanceValid(this) || IsQueuedForDeletion())
        {
            GD.PrintErr("Inventory object is no longer valid, cannot add item");
            return;
        }

        if (inventoryResource == null)
        {
            GD.PrintErr("InventoryResource is null, cannot add item");
            return;
        }

        // The signal fires only if the resource call returns normally; any exception is logged and
        // swallowed, so callers get no sign of failure.
        try
        {
            inventoryResource.AddToInventory(itemResource, quantity);
            EmitSignal(SignalName.ItemChanged);
        }
        catch (ObjectDisposedException)
        {
            GD.PrintErr("Inventory object disposed while adding item");
        }
        catch (Exception ex)
        {
            GD.PrintErr("Error adding item to inventory: " + ex.Message);
        }
    }

    public void RemoveFromInventory(ItemResource itemResource, int quantity)
    {
        // Passes straight to the resource with none of the checks AddToInventory makes, then emits
        // ItemChanged.
        inventoryResource.RemoveFromInventory(itemResource, quantity);
        EmitSignal(SignalName.ItemChanged);
    }

    public List<InventoryItemResource> GetAllItems()
    {
        return this.inventoryResource.GetAllItems();
    }

    public void ClearInventory()
    {
        // Listeners are told about the empty inventory through the same ItemChanged signal.
        inventoryResource.ClearInventory();
        EmitSignal(SignalName.ItemChanged);
    }
}
