/*
 * A button slot that shows one item's icon and count. Clicking it emits ItemSelected with the item
 * that Setup last stored, while SetEmpty clears that item so later clicks emit null.
 */
using Godot;
 
public partial class SingleItemUI : Button
{
    [Signal]
    public delegate void ItemSelectedEventHandler(ItemResource itemResource);

    [Export]
    private TextureRect icon;

    [Export]
    private Label quantityLabel;

    private ItemResource itemResource;

    public override void _Ready()
    {
        Pressed += OnItemSelected;
    }

    private void OnItemSelected()
    {
        EmitSignal(SignalName.ItemSelected, itemResource);
    }

    public void Setup(ItemResource itemResource, int quantity)
    {
        this.itemResource = itemResource;
        icon.Texture = itemResource.ItemIcon;
        quantityLabel.Text = quantity.ToString();
        // The label is shown again here because SetEmpty hides it.
        quantityLabel.Visible = true;
    }

    public void SetEmpty()
    {
        itemResource = null;
        icon.Texture = null;
        quantityLabel.Visible = false;
    }
}
