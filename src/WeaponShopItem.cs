/*
 * Builds a bordered shop card for one weapon in code once the node is ready, then fills it from
 * the values handed to Setup. Setup stores the values and defers both the text and button refresh
 * and the icon load, and each of those re-queues itself until the child controls exist. A purchase
 * is only reported through WeaponPurchased with the id and cost. The card never lowers the gem
 * count or marks itself owned, so the listener must call Setup or UpdateGemCount with the new
 * state.
 */
using Godot;
using System;

public partial class WeaponShopItem : Panel
{
    [Signal]
    public delegate void WeaponPurchasedEventHandler(string weaponId, int cost);

    // UI Components
    private TextureRect weaponIcon;
    private Label weaponNameLabel;
    private Label priceLabel;
    private Button buyButton;
    private Label ownedLabel;

    // Data
    private string weaponId;
    private string weaponName;
    private int price;
    private bool isOwned;
    /// <summary>
    /// Latest gem balance given by the caller. It sets the button state and is checked again when
    /// the button is pressed.
    /// </summary>
    private int userGemCount;

    public override void _Ready()
    {
        // All control fields stay null until this runs, and UpdateUI and LoadTexture test for that
        // null.
        CreateUI();
    }

    private void CreateUI()
    {
        // Set custom minimum size for better layout
        CustomMinimumSize = new Vector2(160, 180);
        
        // Create main container
        var container = new VBoxContainer();
        AddChild(container);
        container.AnchorLeft = 0;
        container.AnchorTop = 0;
        container.AnchorRight = 1;
        // Anchoring all four sides from 0 to 1 stretches the column over the whole panel.
        container.AnchorBottom = 1;
        
        // Add margins/padding
        var topMargin = new Control();
        topMargin.CustomMinimumSize = new Vector2(0, 5);
        container.AddChild(topMargin);
        
        // Weapon icon
        weaponIcon = new TextureRect();
        weaponIcon.CustomMinimumSize = new Vector2(80, 80);
        weaponIcon.ExpandMode = TextureRect.ExpandModeEnum.FitWidthProportional;
        weaponIcon.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
        container.AddChild(weaponIcon);
        
        // Weapon name
        weaponNameLabel = new Label();
        weaponNameLabel.HorizontalAlignment = HorizontalAlignment.Center;
        weaponNameLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        container.AddChild(weaponNameLabel);
        
        // Price label
        priceLabel = new Label();
        priceLabel.HorizontalAlignment = HorizontalAlignment.Center;
        priceLabel.AddThemeColorOverride("font_color", Colors.Yellow);
        container.AddChild(priceLabel);
        
        // Buy button
        buyButton = new Button();
        buyButton.Text = "Purchase";
        buyButton.CustomMinimumSize = new Vector2(0, 25);
        // The handler is wired before any data arrives, so a press before Setup compares the
        // defaults of 0 gems and price 0 and would emit a null id.
        buyButton.Pressed += OnBuyButtonPressed;
        container.AddChild(buyButton);
        
        // Owned label (hidden by default)
        ownedLabel = new Label();
        ownedLabel.Text = "OWNED";
        ownedLabel.HorizontalAlignment = HorizontalAlignment.Center;
        ownedLabel.AddThemeColorOverride("font_color", Colors.Gray);
        // UpdateUI shows either this label or the buy button, never both.
        ownedLabel.Visible = false;
        container.AddChild(ownedLabel);
        
        // Add a border style for the panel
        var panelStyle = new StyleBoxFlat();
        panelStyle.BorderColor = Colors.White;
        panelStyle.BorderWidthLeft = 1;
        panelStyle.BorderWidthRight = 1;
        panelStyle.BorderWidthTop = 1;
        panelStyle.BorderWidthBottom = 1;
        panelStyle.BgColor = new Color(0.1f, 0.1f, 0.2f, 0.8f);
        
        // Panel draws its background from the "panel" style, so this override gives only this card
        // the border and the dark translucent fill.
        AddThemeStyleboxOverride("panel", panelStyle);
    }

    public void Setup(string weaponId, string weaponName, string texturePath, int price, bool isOwned, int userGemCount)
    {
        this.weaponId = weaponId;
        this.weaponName = weaponName;
        this.price = price;
        this.isOwned = isOwned;
        this.userGemCount = userGemCount;
        
        // Always force UI update on the main thread
        CallDeferred(nameof(UpdateUI));
        
        // Delay texture loading to ensure UI nodes are ready
        CallDeferred(nameof(LoadTexture), texturePath);
    }
    
    private void LoadTexture(string texturePath)
    {
        if (weaponIcon == null)
        {
            // Try again later if UI isn't ready
            CallDeferred(nameof(LoadTexture), texturePath);
            return;
        }
        
        try
        {
            Texture2D texture = null;
            // A cached load is tried only when the path exists. If that gives nothing, GD.Load is
            // tried, and a grey tint marks a missing icon.
            if (ResourceLoader.Exists(texturePath, ""))
            {
                texture = ResourceLoader.Load<Texture2D>(texturePath, null, ResourceLoader.CacheMode.Reuse);
            }
            
            if (texture == null)
            {
                texture = GD.Load<Texture2D>(texturePath);
            }
            
            if (texture != null)
            {
                weaponIcon.Texture = texture;
            }
            else
            {
                GD.PrintErr($"Failed to load weapon texture: {texturePath}");
                weaponIcon.Modulate = Colors.Gray;
            }
        }
        catch (Exception e)
        {
            GD.PrintErr($"Exception loading weapon texture {texturePath}: {e.Message}");
            weaponIcon.Modulate = Colors.Gray;
        }
    }

    private void UpdateUI()
    {
        // Check if all UI references are valid
        if (weaponNameLabel == null || priceLabel == null || buyButton == null || ownedLabel == null)
        {
            // Try again later if UI isn't ready
            CallDeferred(nameof(UpdateUI));
            return;
        }
        
        weaponNameLabel.Text = weaponName;
        // For example, a price of 250 shows as "250 Gems".
        priceLabel.Text = $"{price} Gems";
        
        // Update button and visibility based on ownership
        if (isOwned)
        {
            buyButton.Visible = false;
            ownedLabel.Visible = true;
            // Change the panel to show it's owned
            Modulate = new Color(0.7f, 0.7f, 0.7f, 1);
        }
        else
        {
            buyButton.Visible = true;
            ownedLabel.Visible = false;
            Modulate = Colors.White;
            
            // Update button state based on player currency
            buyButton.Disabled = userGemCount < price;
            
            if (buyButton.Disabled)
            {
                buyButton.Text = "Not Enough Gems";
            }
            else
            {
                buyButton.Text = "Purchase";
            }
        }
    }

    private void OnBuyButtonPressed()
    {
        // Checks the stored state again so the signal only fires for an affordable, unowned
        // weapon.
        if (!isOwned && userGemCount >= price)
        {
            EmitSignal(SignalName.WeaponPurchased, weaponId, price);
        }
    }
    
    public void UpdateGemCount(int newGemCount)
    {
        userGemCount = newGemCount;
        // This is called directly, not deferred. If the controls do not exist yet, UpdateUI defers
        // itself.
        UpdateUI();
    }
}
