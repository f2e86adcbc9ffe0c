/*
 * Tracks items as one entry per distinct item resource, each with a count, in an exported array
 * that is saved with the resource. Adding merges into a matching entry or appends a new one, and
 * removing lowers the count and drops the entry at zero or below.
 */
using Godot;
using Godot.Collections;
using System;
using System.Linq;
using System.Collections.Generic;

[GlobalClass]
public partial class InventoryResource : Resource
{
    [Export]
    private Array<InventoryItemResource> inventoryItemResourceArray = new Array<InventoryItemResource>();

    public void AddToInventory(ItemResource itemResource, int quantity)
    {
        // Matching with == keeps one entry per item when entries are added only here.
        if (inventoryItemResourceArray.Any(x => x.itemResource == itemResource))
        {
            inventoryItemResourceArray.FirstOrDefault(x => x.itemResource == itemResource).Quantity += quantity;
        }
        else
        {
            inventoryItemResourceArray.Add(new InventoryItemResource { itemResource = itemResource, Quantity = quantity });
        }

        GD.Print($"Added {quantity} of {itemResource.ItemName} to inventory.");
    }

    public void RemoveFromInventory(ItemResource itemResource, int quantity)
    {
        // Removing an item that is not held does nothing.
        if (!inventoryItemResourceArray.Any(x => x.itemResource == itemResource))
            return;

        var item = inventoryItemResourceArray.FirstOrDefault(x => x.itemResource == itemResource);
        // Example: with 3 held, removing 5 leaves -2, so the entry is dropped.
        item.Quantity -= quantity;

        if (item.Quantity <= 0)
        {
            inventoryItemResourceArray.Remove(item);
        }
    }

    public List<InventoryItemResource> GetAllItems()
    {
        return inventoryItemResourceArray.ToList();
    }

    public bool HasItem(ItemResource itemResource)
    {
        return inventoryItemResourceArray.Any(x => x.itemResource == itemResource);
    }

    public void ClearInventory()
    {
        inventoryItemResourceArray.Clear();
        GD.Print("Inventory cleared");
    }
}
