/*
 * Builds a gem-pack shop tile entirely in code and reports purchase requests. _Ready creates the
 * child controls. Setup stores the SKU, the gems per pack and the display price, and resets the
 * quantity to 1. UpdateUI writes those values into the labels. The minus and plus buttons keep the
 * quantity between 1 and 10 and refresh the labels after each change, and Buy raises GemPurchased
 * with the stored SKU and the current quantity. Setup may run before _Ready has created the
 * labels, so UpdateUI defers itself until they exist.
 */
using Godot;

[Godot.ScriptPath("res://core/ui/shop/GemShopItem.cs")]
public partial class GemShopItem : Control
{
    /// <summary>
    /// Handlers receive the SKU given to Setup and a quantity from 1 to 10. This signal is the only
    /// way the control reports a purchase; the gem amount and the price are not sent, so a handler
    /// has to work them out from the SKU.
    /// </summary>
    [Signal]
    public delegate void GemPurchasedEventHandler(string sku, int quantity);
    
    // UI elements
    private TextureRect gemIcon;
    private Label gemAmountLabel;
    private Label priceLabel;
    private Label quantityLabel;
    private Button decreaseButton;
    private Button increaseButton;
    private Button buyButton;
    
    // Product data
    private string sku;
    private int gemAmount;
    private string price;
    /// <summary>
    /// Starts at 1, only the two button handlers change it, and they keep it within 1 to 10. Setup
    /// puts it back to 1.
    /// </summary>
    private int quantity = 1;
    
    public override void _Ready()
    {
        // The controls are only created here, so the label and button fields stay null until the
        // node enters the tree. That is why UpdateUI checks them before use.
        CreateUI();
    }
    
    private void CreateUI()
    {
        // Set up the shop item container style
        CustomMinimumSize = new Vector2(200, 180);
        
        // Create a full-size Control for the layout
        var layout = new Control();
        // The layout fills this control, so every anchor below is a fraction of the item's size.
        // For example, at the 200x180 minimum, the Buy button's anchors of 0.1–0.9 and 0.75–0.9
        // place it at x 20–180 and y 135–162.
        AddChild(layout);
        layout.AnchorLeft = 0;
        layout.AnchorTop = 0;
        layout.AnchorRight = 1;
        layout.AnchorBottom = 1;
        
        // Gem icon
        gemIcon = new TextureRect();
        gemIcon.CustomMinimumSize = new Vector2(40, 40);
        gemIcon.AnchorLeft = 0.1f;
        gemIcon.AnchorTop = 0.1f;
        gemIcon.AnchorRight = 0.3f;
        gemIcon.AnchorBottom = 0.35f;
        gemIcon.ExpandMode = TextureRect.ExpandModeEnum.FitWidthProportional;
        gemIcon.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
        
        // Try to load gem icon, fall back to a tint if not found
        var texture = GD.Load<Texture2D>("res://assets/ui/gems/blue_crystals.png");
        // When the resource cannot be loaded, GD.Load returns null and the TextureRect gets no
        // texture. Only its Modulate colour is set in that case.
        if (texture == null)
        {
            // Tint the icon as fallback
            gemIcon.Modulate = Colors.Cyan;
        }
        else
        {
            gemIcon.Texture = texture;
        }
        
        layout.AddChild(gemIcon);
        
        // Gem amount label
        gemAmountLabel = new Label();
        gemAmountLabel.AnchorLeft = 0.3f;
        gemAmountLabel.AnchorTop = 0.1f;
        gemAmountLabel.AnchorRight = 0.9f;
        gemAmountLabel.AnchorBottom = 0.35f;
        gemAmountLabel.HorizontalAlignment = HorizontalAlignment.Center;
        gemAmountLabel.VerticalAlignment = VerticalAlignment.Center;
        layout.AddChild(gemAmountLabel);
        
        // Price label
        priceLabel = new Label();
        priceLabel.AnchorLeft = 0.1f;
        priceLabel.AnchorTop = 0.35f;
        priceLabel.AnchorRight = 0.9f;
        priceLabel.AnchorBottom = 0.5f;
        priceLabel.HorizontalAlignment = HorizontalAlignment.Center;
        priceLabel.VerticalAlignment = VerticalAlignment.Center;
        priceLabel.AddThemeColorOverride("font_color", Colors.Yellow);
        layout.AddChild(priceLabel);
        
        // Quantity selector
        var quantityText = new Label();
        quantityText.Text = "Qty:";
        quantityText.AnchorLeft = 0.1f;
        quantityText.AnchorTop = 0.5f;
        quantityText.AnchorRight = 0.3f;
        quantityText.AnchorBottom = 0.65f;
        quantityText.HorizontalAlignment = HorizontalAlignment.Center;
        quantityText.VerticalAlignment = VerticalAlignment.Center;
        layout.AddChild(quantityText);
        
        decreaseButton = new Button();
        decreaseButton.Text = "-";
        decreaseButton.AnchorLeft = 0.3f;
        // The buttons use 0.52–0.63 rather than the 0.5–0.65 row used by the labels. They sit
        // centred in that row and are slightly shorter than it.
        decreaseButton.AnchorTop = 0.52f;
        decreaseButton.AnchorRight = 0.45f;
        decreaseButton.AnchorBottom = 0.63f;
        decreaseButton.Pressed += OnDecreasePressed;
        // Add nice button style
        var decreaseStyleBox = new StyleBoxFlat();
        decreaseStyleBox.BgColor = new Color(0.6f, 0.3f, 0.3f, 1.0f);
        decreaseStyleBox.CornerRadiusTopLeft = 5;
        decreaseStyleBox.CornerRadiusTopRight = 5;
        decreaseStyleBox.CornerRadiusBottomLeft = 5;
        decreaseStyleBox.CornerRadiusBottomRight = 5;
        decreaseButton.AddThemeStyleboxOverride("normal", decreaseStyleBox);
        layout.AddChild(decreaseButton);
        
        quantityLabel = new Label();
        // Matches the default quantity, so the label reads correctly even before Setup triggers
        // UpdateUI.
        quantityLabel.Text = "1";
        quantityLabel.AnchorLeft = 0.45f;
        quantityLabel.AnchorTop = 0.5f;
        quantityLabel.AnchorRight = 0.55f;
        quantityLabel.AnchorBottom = 0.65f;
        quantityLabel.HorizontalAlignment = HorizontalAlignment.Center;
        quantityLabel.VerticalAlignment = VerticalAlignment.Center;
        layout.AddChild(quantityLabel);
        
        increaseButton = new Button();
        increaseButton.Text = "+";
        increaseButton.AnchorLeft = 0.55f;
        increaseButton.AnchorTop = 0.52f;
        increaseButton.AnchorRight = 0.7f;
        increaseButton.AnchorBottom = 0.63f;
        increaseButton.Pressed += OnIncreasePressed;
        // Add nice button style
        var increaseStyleBox = new StyleBoxFlat();
        increaseStyleBox.BgColor = new Color(0.3f, 0.6f, 0.3f, 1.0f);
        increaseStyleBox.CornerRadiusTopLeft = 5;
        increaseStyleBox.CornerRadiusTopRight = 5;
        increaseStyleBox.CornerRadiusBottomLeft = 5;
        increaseStyleBox.CornerRadiusBottomRight = 5;
        increaseButton.AddThemeStyleboxOverride("normal", increaseStyleBox);
        layout.AddChild(increaseButton);
        
        // Buy button
        buyButton = new Button();
        buyButton.Text = "Buy";
        buyButton.AnchorLeft = 0.1f;
        buyButton.AnchorTop = 0.75f;
        buyButton.AnchorRight = 0.9f;
        buyButton.AnchorBottom = 0.9f;
        buyButton.Pressed += OnBuyButtonPressed;
        
        // Add button styling
        var buyStyleBox = new StyleBoxFlat();
        buyStyleBox.BgColor = new Color(0.2f, 0.5f, 0.8f, 1.0f);
        buyStyleBox.CornerRadiusTopLeft = 8;
        buyStyleBox.CornerRadiusTopRight = 8;
        buyStyleBox.CornerRadiusBottomLeft = 8;
        buyStyleBox.CornerRadiusBottomRight = 8;
        buyStyleBox.BorderColor = Colors.White;
        buyStyleBox.BorderWidthLeft = 1;
        buyStyleBox.BorderWidthRight = 1;
        buyStyleBox.BorderWidthTop = 1;
        buyStyleBox.BorderWidthBottom = 1;
        buyButton.AddThemeStyleboxOverride("normal", buyStyleBox);
        
        var buyHoverStyleBox = new StyleBoxFlat();
        buyHoverStyleBox.BgColor = new Color(0.3f, 0.6f, 0.9f, 1.0f);
        buyHoverStyleBox.CornerRadiusTopLeft = 8;
        buyHoverStyleBox.CornerRadiusTopRight = 8;
        buyHoverStyleBox.CornerRadiusBottomLeft = 8;
        buyHoverStyleBox.CornerRadiusBottomRight = 8;
        buyHoverStyleBox.BorderColor = Colors.White;
        buyHoverStyleBox.BorderWidthLeft = 1;
        buyHoverStyleBox.BorderWidthRight = 1;
        buyHoverStyleBox.BorderWidthTop = 1;
        buyHoverStyleBox.BorderWidthBottom = 1;
        buyButton.AddThemeStyleboxOverride("hover", buyHoverStyleBox);
        
        layout.AddChild(buyButton);
        
        // Apply style to the shop item
        var styleBox = new StyleBoxFlat();
        styleBox.BorderColor = Colors.Cyan;
        styleBox.BorderWidthLeft = 2;
        styleBox.BorderWidthRight = 2;
        styleBox.BorderWidthTop = 2;
        styleBox.BorderWidthBottom = 2;
        styleBox.BgColor = new Color(0.0f, 0.1f, 0.2f, 0.8f);
        styleBox.CornerRadiusTopLeft = 8;
        styleBox.CornerRadiusTopRight = 8;
        styleBox.CornerRadiusBottomLeft = 8;
        styleBox.CornerRadiusBottomRight = 8;
        AddThemeStyleboxOverride("panel", styleBox);
    }
    
    /// <summary>
    /// Can be called before or after the node is added to the tree. The price string is shown
    /// exactly as passed, and resetting the quantity means a reused tile starts again from one
    /// pack.
    /// </summary>
    public void Setup(string sku, int gemAmount, string price)
    {
        this.sku = sku;
        this.gemAmount = gemAmount;
        this.price = price;
        this.quantity = 1;
        
        UpdateUI();
    }
    
    private void UpdateUI()
    {
        // Check if UI elements are ready
        if (gemAmountLabel == null || priceLabel == null || quantityLabel == null || 
            decreaseButton == null || increaseButton == null)
        {
            // If not ready, defer the update
            CallDeferred(nameof(UpdateUI));
            // The deferred call runs this method again at idle time, after _Ready has normally
            // built the controls. If they are still missing, it queues itself again.
            return;
        }
        
        // Shows the total gems for the chosen quantity. For example, gemAmount 100 with quantity 3
        // gives "300 Gems".
        gemAmountLabel.Text = $"{gemAmount * quantity} Gems";
        // A null price shows as empty text. The price itself is not multiplied; a multiplier
        // suffix is added instead, so "$0.99" at quantity 3 reads "$0.99 (x3)", while quantity 1
        // shows the bare price.
        priceLabel.Text = price ?? "";
        if (quantity > 1)
        {
            priceLabel.Text += $" (x{quantity})";
        }
        quantityLabel.Text = quantity.ToString();
        
        // Update button states
        decreaseButton.Disabled = (quantity <= 1);
        // These limits match the checks in the handlers: quantity 1 disables minus and quantity 10
        // disables plus, so neither button can be used past its limit.
        increaseButton.Disabled = (quantity >= 10);
    }
    
    private void OnDecreasePressed()
    {
        // The handler checks the limit itself rather than relying on the disabled button, so even
        // if it is called directly the quantity cannot drop below 1.
        if (quantity > 1)
        {
            quantity--;
            UpdateUI();
        }
    }
    
    private void OnIncreasePressed()
    {
        // Same upper limit of 10 as the button state in UpdateUI. Each accepted press adds one
        // pack and refreshes the labels.
        if (quantity < 10)
        {
            quantity++;
            UpdateUI();
        }
    }
    
    private void OnBuyButtonPressed()
    {
        // Sends whatever SKU Setup stored, which is null if Setup was never called, and the
        // quantity currently shown.
        EmitSignal(SignalName.GemPurchased, sku, quantity);
    }
}
