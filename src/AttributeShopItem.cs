/*
 * Builds, in code, a shop row for one attribute upgrade, showing its level, a preview of its
 * current and next value, the gem cost and an upgrade button. Setup stores the attribute name, its
 * data dictionary and the gem count, then UpdateDisplay reads the dictionary with per-key
 * defaults, works out the cost and next-level value and sets the labels and button state. Setup
 * may run before _Ready has built the labels, so UpdateDisplay defers itself until they exist. A
 * press only emits AttributePurchased; the level and gem count change here only when the caller
 * pushes new values through UpdateGemCount or UpdateAttributeData.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class AttributeShopItem : Panel
{
    private Label nameLabel;
    private Label levelLabel;
    private Label valueLabel;
    private Label costLabel;
    private Button upgradeButton;
    private string attributeName;
    /// <summary>
    /// Read by string keys such as "current_level", "max_level", "current_value", "upgrade_cost",
    /// "growth_type", "base_value" and "growth_params". Each reader falls back to its own default
    /// when a key is missing.
    /// </summary>
    private Godot.Collections.Dictionary attributeData;
    /// <summary>
    /// The gem count the caller last reported. It only sets the button state and gates the signal,
    /// and nothing in this class lowers it.
    /// </summary>
    private int userGemCount;
    
    // Signal for attribute upgrade purchase
    [Signal]
    public delegate void AttributePurchasedEventHandler(string attributeName, int cost);

    public override void _Ready()
    {
        // The label fields stay null until this runs, and UpdateDisplay uses that null check to
        // tell whether the UI exists yet.
        CreateUI();
    }
    
    private void CreateUI()
    {
        // Set up the container
        CustomMinimumSize = new Vector2(280, 120);
        SizeFlagsHorizontal = SizeFlags.Fill | SizeFlags.Expand;
        
        // Create main container
        var mainContainer = new HBoxContainer();
        // Anchors from 0 to 1 stretch the row over the whole panel.
        mainContainer.AnchorLeft = 0;
        mainContainer.AnchorTop = 0;
        mainContainer.AnchorRight = 1;
        mainContainer.AnchorBottom = 1;
        AddChild(mainContainer);
        
        // Left side - attribute details
        var leftSide = new VBoxContainer();
        leftSide.SizeFlagsHorizontal = SizeFlags.Fill | SizeFlags.Expand;
        mainContainer.AddChild(leftSide);
        
        // Attribute name
        nameLabel = new Label();
        // The placeholder texts here stay on screen until UpdateDisplay overwrites them.
        nameLabel.Text = "Attribute Name";
        leftSide.AddChild(nameLabel);
        
        // Attribute level
        levelLabel = new Label();
        levelLabel.Text = "Level 1/100";
        leftSide.AddChild(levelLabel);
        
        // Attribute value with progression indicator
        valueLabel = new Label();
        valueLabel.Text = "100 → 110";
        leftSide.AddChild(valueLabel);
        
        // Right side - pricing and action
        var rightSide = new VBoxContainer();
        // The fixed minimum width keeps the cost and button column from being squeezed while the
        // left column expands.
        rightSide.CustomMinimumSize = new Vector2(120, 0);
        mainContainer.AddChild(rightSide);
        
        // Cost
        costLabel = new Label();
        costLabel.HorizontalAlignment = HorizontalAlignment.Center;
        costLabel.Text = "100 Gems";
        rightSide.AddChild(costLabel);
        
        // Upgrade button
        upgradeButton = new Button();
        upgradeButton.Text = "Upgrade";
        // Presses go through OnUpgradeButtonPressed, which checks the level and the gems again
        // before emitting.
        upgradeButton.Pressed += OnUpgradeButtonPressed;
        rightSide.AddChild(upgradeButton);
        
        // Add a background color
        var styleBox = new StyleBoxFlat();
        styleBox.BgColor = new Color(0.2f, 0.2f, 0.2f, 0.8f);
        styleBox.BorderColor = new Color(0.5f, 0.5f, 0.5f, 1.0f);
        styleBox.BorderWidthBottom = 1;
        // "panel" is the stylebox name that Panel draws its background from, so this override
        // replaces the theme's background.
        AddThemeStyleboxOverride("panel", styleBox);
    }
    
    /// <summary>
    /// A null or empty name, or null data, is logged and ignored, and any earlier name, data and
    /// gem count are kept. Exceptions are logged and not rethrown.
    /// </summary>
    public void Setup(string attributeName, Godot.Collections.Dictionary attributeData, int userGemCount)
    {
        try
        {
            GD.Print($"AttributeShopItem.Setup called for {attributeName}");
            
            if (string.IsNullOrEmpty(attributeName))
            {
                GD.PrintErr("attributeName is null or empty");
                return;
            }
            
            if (attributeData == null)
            {
                GD.PrintErr($"attributeData is null for {attributeName}");
                return;
            }
            
            // Assign the values directly first
            this.attributeName = attributeName;
            this.attributeData = attributeData;
            this.userGemCount = userGemCount;
            
            GD.Print($"Setup data assigned for {attributeName}, calling UpdateDisplay...");
            
            // Call UpdateDisplay which will handle the node reference checking
            UpdateDisplay();
            GD.Print($"Setup completed for {attributeName}");
        }
        catch (Exception e)
        {
            GD.PrintErr($"Exception in AttributeShopItem.Setup for {attributeName}: {e.Message}");
            GD.PrintErr($"Stack trace: {e.StackTrace}");
        }
    }
    
    private void UpdateDisplay()
    {
        try
        {
            if (attributeData == null)
            {
                GD.PrintErr($"Attribute data is null for {attributeName}");
                return;
            }
            
            // Check if all UI nodes are ready
            if (nameLabel == null || levelLabel == null || valueLabel == null || 
                costLabel == null || upgradeButton == null)
            {
                // UI nodes not ready yet, call deferred
                CallDeferred(MethodName.DelayedUpdateDisplay);
                // The deferred DelayedUpdateDisplay runs after the current frame's calls, when
                // _Ready may have built the labels. If the labels are still null, it defers again.
                return;
            }
            
            // These defaults (level 1, max 100) match OnUpgradeButtonPressed, so the display and
            // the press check agree when keys are missing.
            int level = attributeData.ContainsKey("current_level") ? attributeData["current_level"].AsInt32() : 1;
            int maxLevel = attributeData.ContainsKey("max_level") ? attributeData["max_level"].AsInt32() : 100;
            float currentValue = attributeData.ContainsKey("current_value") ? (float)attributeData["current_value"].AsDouble() : 0f;
            
            int cost = CalculateUpgradeCost();
            float nextValue = CalculateNextLevelValue();
            
            nameLabel.Text = GetAttributeDisplayName(attributeName);
            levelLabel.Text = $"Level {level}/{maxLevel}";
            
            // At or above the max level, the next value and the cost are not shown, and the button
            // stays disabled whatever the gem count.
            if (level >= maxLevel)
            {
                valueLabel.Text = $"Current: {currentValue:F1} (MAX)";
                costLabel.Text = "Max Level";
                upgradeButton.Text = "Max Level";
                upgradeButton.Disabled = true;
            }
            else
            {
                // F1 gives one decimal place, for example 12.34 shows as "12.3".
                valueLabel.Text = $"{currentValue:F1} → {nextValue:F1}";
                costLabel.Text = $"{cost} Gems";
                
                // An equal count is enough, for example a cost of 13 with 13 gems enables the
                // button.
                if (userGemCount >= cost)
                {
                    upgradeButton.Text = "Upgrade";
                    upgradeButton.Disabled = false;
                }
                else
                {
                    upgradeButton.Text = "Not Enough Gems";
                    upgradeButton.Disabled = true;
                }
            }
        }
        catch (Exception e)
        {
            GD.PrintErr($"Exception in UpdateDisplay for {attributeName}: {e.Message}");
            GD.PrintErr($"Stack trace: {e.StackTrace}");
        }
    }
    
    /// <summary>
    /// This is a named method so that CallDeferred can target it through MethodName.
    /// </summary>
    private void DelayedUpdateDisplay()
    {
        UpdateDisplay();
    }
    
    /// <summary>
    /// The cost grows geometrically from level 1. With base 10, rate 1.15 and level 3: 10 × 1.15² =
    /// 13.225, which becomes 13.
    /// </summary>
    private int CalculateUpgradeCost()
    {
        // Without "upgrade_cost", every level costs a flat 100.
        if (!attributeData.ContainsKey("upgrade_cost"))
            return 100;
            
        var upgradeCost = attributeData["upgrade_cost"].AsGodotDictionary();
        int baseCost = upgradeCost.ContainsKey("base_cost") ? upgradeCost["base_cost"].AsInt32() : 10;
        float growthRate = upgradeCost.ContainsKey("cost_growth_rate") ? (float)upgradeCost["cost_growth_rate"].AsDouble() : 1.15f;
        int currentLevel = attributeData.ContainsKey("current_level") ? attributeData["current_level"].AsInt32() : 1;

        // The int cast drops the fraction instead of rounding, so 13.9 would become 13.
        return (int)(baseCost * Math.Pow(growthRate, currentLevel - 1));
    }
    
    /// <summary>
    /// Returns the value for currentLevel + 1 under the chosen growth rule. Without "growth_type"
    /// it returns 0, so the preview reads "x → 0.0".
    /// </summary>
    private float CalculateNextLevelValue()
    {
        if (!attributeData.ContainsKey("growth_type"))
            return 0;
            
        string growthType = attributeData["growth_type"].AsString();
        int currentLevel = attributeData.ContainsKey("current_level") ? attributeData["current_level"].AsInt32() : 1;
        float baseValue = attributeData.ContainsKey("base_value") ? (float)attributeData["base_value"].AsDouble() : 0f;
        var growthParams = attributeData.ContainsKey("growth_params") ? attributeData["growth_params"].AsGodotDictionary() : new Godot.Collections.Dictionary();
        int nextLevel = currentLevel + 1;

        switch (growthType)
        {
            case "linear":
                return CalculateLinearGrowth(baseValue, nextLevel, growthParams);
            case "diminishing":
                return CalculateDiminishingGrowth(baseValue, nextLevel, growthParams);
            case "square_root":
                return CalculateSquareRootGrowth(baseValue, nextLevel, growthParams);
            case "logarithmic":
                return CalculateLogarithmicGrowth(baseValue, nextLevel, growthParams);
            case "capped_linear":
                return CalculateCappedLinearGrowth(baseValue, nextLevel, growthParams);
            default:
                // An unrecognised type adds the next level's number to the base, for example base
                // 5 at current level 2 gives 5 + 3 = 8.
                return baseValue + nextLevel;
        }
    }
    
    // Growth calculation methods
    private float CalculateLinearGrowth(float baseValue, int level, Godot.Collections.Dictionary growthParams)
    {
        float factor = growthParams.ContainsKey("factor") ? (float)growthParams["factor"].AsDouble() : 1.0f;
        // Level 1 gives the base itself. With base 10 and factor 2 at level 4: 10 + 2 × 3 = 16.
        return baseValue + (factor * (level - 1));
    }

    private float CalculateDiminishingGrowth(float baseValue, int level, Godot.Collections.Dictionary growthParams)
    {
        float factor = growthParams.ContainsKey("factor") ? (float)growthParams["factor"].AsDouble() : 0.5f;
        float diminishRate = growthParams.ContainsKey("diminish_rate") ? (float)growthParams["diminish_rate"].AsDouble() : 0.01f;
        // The per-level gain shrinks by diminish_rate for each level. With the defaults at level
        // 11: 0.5 × 10 × (1 − 0.1) = 4.5 is added to the base.
        return baseValue + (factor * (level - 1) * (1 - diminishRate * (level - 1)));
    }

    private float CalculateSquareRootGrowth(float baseValue, int level, Godot.Collections.Dictionary growthParams)
    {
        float factor = growthParams.ContainsKey("factor") ? (float)growthParams["factor"].AsDouble() : 0.2f;
        // Level 1 adds nothing. With the default factor at level 5: 0.2 × √4 = 0.4 is added.
        return baseValue + (factor * (float)Math.Sqrt(level - 1));
    }

    private float CalculateLogarithmicGrowth(float baseValue, int level, Godot.Collections.Dictionary growthParams)
    {
        float factor = growthParams.ContainsKey("factor") ? (float)growthParams["factor"].AsDouble() : 0.1f;
        // Math.Log is the natural log, so level 1 adds nothing. Level 2 with the default factor
        // adds 0.1 × ln 2 ≈ 0.069.
        return baseValue + (factor * (float)Math.Log(level));
    }

    private float CalculateCappedLinearGrowth(float baseValue, int level, Godot.Collections.Dictionary growthParams)
    {
        // For example, base 990 and factor 5 at level 4 give min(1005, 1000) = 1000.
        float factor = growthParams.ContainsKey("factor") ? (float)growthParams["factor"].AsDouble() : 1.0f;
        float capValue = growthParams.ContainsKey("cap") ? (float)growthParams["cap"].AsDouble() : 1000f;
        // The cap also applies when base_value alone is above cap, so the result can drop
        // below the base.
        return Math.Min(baseValue + (factor * (level - 1)), capValue);
    }
    
    /// <summary>
    /// Known keys map to fixed titles, some under two aliases. Any other key has its underscores
    /// turned into spaces and is uppercased, so "move_cost" becomes "MOVE COST".
    /// </summary>
    private string GetAttributeDisplayName(string attributeName)
    {
        switch (attributeName)
        {
            case "hp": return "Health Points";
            case "atk": case "attack": return "Attack Power";
            case "def": case "defense": return "Defense";
            case "speed": return "Movement Speed";
            case "critical_rate": return "Critical Rate";
            case "critical_damage": return "Critical Damage";
            case "fire_rate": return "Fire Rate";
            case "reload_speed": return "Reload Speed";
            case "accuracy": return "Accuracy";
            case "range": return "Attack Range";
            default: return attributeName.Replace("_", " ").ToUpperInvariant();
        }
    }
    
    private void OnUpgradeButtonPressed()
    {
        // A press before Setup has stored data does nothing.
        if (attributeData == null) return;
        
        int currentLevel = attributeData.ContainsKey("current_level") ? attributeData["current_level"].AsInt32() : 1;
        int maxLevel = attributeData.ContainsKey("max_level") ? attributeData["max_level"].AsInt32() : 100;
        
        // Repeats the display's checks so the signal fires only below the max level and with
        // enough gems, even if the button state lags behind the data.
        if (currentLevel >= maxLevel)
        {
            GD.Print($"Attribute {attributeName} is already at max level");
            return;
        }
        
        int cost = CalculateUpgradeCost();
        
        if (userGemCount < cost)
        {
            GD.Print($"Not enough gems to upgrade {attributeName}. Need {cost}, have {userGemCount}");
            return;
        }
        
        // Emit signal to parent to handle the purchase
        EmitSignal(SignalName.AttributePurchased, attributeName, cost);
    }
    
    /// <summary>
    /// Stores the new count and redraws right away. The count is taken as given, with no range
    /// check.
    /// </summary>
    public void UpdateGemCount(int newGemCount)
    {
        userGemCount = newGemCount;
        UpdateDisplay();
    }
    
    /// <summary>
    /// Replaces the whole dictionary reference rather than merging keys, so a key left out of the
    /// new data falls back to its default.
    /// </summary>
    public void UpdateAttributeData(Godot.Collections.Dictionary newAttributeData)
    {
        if (newAttributeData == null)
        {
            GD.PrintErr($"New attribute data is null for {attributeName}");
            return;
        }
        
        GD.Print($"Updating attribute data for {attributeName}");
        attributeData = newAttributeData;
        UpdateDisplay();
    }
}
