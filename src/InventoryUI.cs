using Godot;
using System.Collections.Generic;

/// <summary>
/// 库存UI - 显示玩家Inventory的物品格子，点击格子使用/装备物品
/// </summary>
public partial class InventoryUI : Control
{
    private readonly List<SingleItemUI> slots = new List<SingleItemUI>();
    private Player player;
    private Inventory inventory;

    public override void _Ready()
    {
        AddToGroup("inventory_ui");

        // The slots are the SingleItemUI children the scene places in GridContainer.
        foreach (Node child in GetNode<GridContainer>("GridContainer").GetChildren())
        {
            if (child is SingleItemUI slot)
            {
                slot.ItemSelected += OnItemSelected;
                slots.Add(slot);
            }
        }

        // Deferred because the Player joins group "players" in its own _Ready, after this node.
        CallDeferred(nameof(RefreshPlayerReference));
    }

    /// <summary>
    /// Binds to the Inventory of the first live player and draws it once, since its first
    /// ItemChanged was emitted in its own _Ready.
    /// </summary>
    public void RefreshPlayerReference()
    {
        if (inventory != null && IsInstanceValid(inventory))
        {
            inventory.ItemChanged -= UpdateSlots;
        }
        player = null;
        inventory = null;

        foreach (Node node in GetTree().GetNodesInGroup("players"))
        {
            if (node is Player candidate && IsInstanceValid(candidate) && !candidate.IsQueuedForDeletion())
            {
                player = candidate;
                break;
            }
        }

        inventory = player?.GetNodeOrNull<Inventory>("Inventory");
        if (inventory == null)
        {
            GD.PrintErr("InventoryUI: Player Inventory not found");
            return;
        }

        inventory.ItemChanged += UpdateSlots;
        UpdateSlots();
        GD.Print("InventoryUI: bound to player inventory");
    }

    private void UpdateSlots()
    {
        var items = inventory.GetAllItems();
        // Entries beyond the number of slots are not shown.
        for (int i = 0; i < slots.Count; i++)
        {
            if (i < items.Count)
            {
                slots[i].Setup(items[i].itemResource, items[i].Quantity);
            }
            else
            {
                slots[i].SetEmpty();
            }
        }
    }

    private void OnItemSelected(ItemResource itemResource)
    {
        // An empty slot emits null.
        if (itemResource == null || !IsInstanceValid(player) || !IsInstanceValid(inventory))
        {
            return;
        }

        itemResource.OnItemSelected(player, inventory);
    }
}
