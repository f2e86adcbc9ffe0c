/*
 * Defines a stackable, pickupable potion item that restores RecoveryHp health to its owner when
 * selected and removes one from the inventory.
 */
using Godot;

// Define what happens when we are a potion 
[GlobalClass]
public partial class PotionResource : ItemResource
{
	[Export] public int RecoveryHp { get; private set; }= 10;
	public PotionResource()
	{
		ItemName = "Potion";
		Stackable = true;
        Pickupable = true;
    }

	public override void OnItemSelected(Node inventoryOwner, Inventory inventory)
	{
		inventoryOwner.GetNode<Health>("Health").RecoverHealth(RecoveryHp);
		inventory.RemoveFromInventory(this, 1);
    }
}
