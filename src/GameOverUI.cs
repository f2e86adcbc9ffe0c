/*
 * Builds a full-screen game-over overlay in code, fills it with run stats and a reward breakdown,
 * and adds the earned diamonds through GameDataManager. _Ready hides the layer and builds the node
 * tree once. ShowGameOver then writes the label text, fades the root in and adds diamonds. While
 * the overlay is visible, Esc runs OnReturnToMainMenu, which fades out, tells GameStateManager the
 * game end is complete, and then emits ReturnToMainMenu. Mouse button events are consumed while it
 * is visible.
 */
using Godot;

public partial class GameOverUI : CanvasLayer
{
    /// <summary>
    /// Root of the overlay and the node whose alpha is tweened, so show and hide both check it
    /// before fading.
    /// </summary>
    private Control mainControl;
    
    private Label titleLabel;
    private Label statsLabel;
    private Label rewardsLabel;
    private Label instructionLabel;
    private Panel backgroundPanel;
    
    [Signal]
    public delegate void ReturnToMainMenuEventHandler();
    
    /// <summary>
    /// TotalDiamonds is shown and added exactly as given: nothing here sums the four reward fields
    /// into it.
    /// </summary>
    public struct GameStats {
        public int EnemiesDefeated;
        public string GameTime;
        /// <summary>
        /// Printed with F0, so a distance of 1234.6 shows as "1235 pixels".
        /// </summary>
        public float DistanceMoved;
        public int CoinsCollected;
        public int TotalDiamonds;
        public int BaseReward;
        public int TimeReward;
        public int BattleReward;
        public int ExplorationReward;
    }
    
    public override void _Ready()
    {
        Visible = false;
        
        // A high layer index draws this canvas layer above layers with lower indices.
        Layer = 1000;
        
        // Always lets input and tweens keep running while the scene tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        
        CreateUI();
    }
    
    
    private void CreateUI()
    {
        mainControl = new Control();
        mainControl.AnchorLeft = 0;
        mainControl.AnchorTop = 0;
        mainControl.AnchorRight = 1;
        mainControl.AnchorBottom = 1;
        mainControl.OffsetLeft = 0;
        mainControl.OffsetTop = 0;
        mainControl.OffsetRight = 0;
        mainControl.OffsetBottom = 0;
        
        // Stop makes the root take GUI mouse events, so controls underneath do not receive clicks.
        mainControl.MouseFilter = Control.MouseFilterEnum.Stop;
        AddChild(mainControl);
        
        backgroundPanel = new Panel();
        backgroundPanel.AnchorLeft = 0;
        backgroundPanel.AnchorTop = 0;
        backgroundPanel.AnchorRight = 1;
        backgroundPanel.AnchorBottom = 1;
        backgroundPanel.OffsetLeft = 0;
        backgroundPanel.OffsetTop = 0;
        backgroundPanel.OffsetRight = 0;
        backgroundPanel.OffsetBottom = 0;
        // Ignore lets the background pass mouse events on to the root instead of taking them
        // itself.
        backgroundPanel.MouseFilter = Control.MouseFilterEnum.Ignore;
        
        var backgroundStyle = new StyleBoxFlat();
        backgroundStyle.BgColor = new Color(0, 0, 0, 0.85f);
        backgroundPanel.AddThemeStyleboxOverride("panel", backgroundStyle);
        mainControl.AddChild(backgroundPanel);
        
        var centerContainer = new CenterContainer();
        centerContainer.AnchorLeft = 0;
        centerContainer.AnchorTop = 0;
        centerContainer.AnchorRight = 1;
        centerContainer.AnchorBottom = 1;
        centerContainer.OffsetLeft = 0;
        centerContainer.OffsetTop = 0;
        centerContainer.OffsetRight = 0;
        centerContainer.OffsetBottom = 0;
        mainControl.AddChild(centerContainer);
        
        var container = new VBoxContainer();
        // The box is at least 650 by 500. The styled panel fills it through ExpandFill.
        container.CustomMinimumSize = new Vector2(650, 500);
        centerContainer.AddChild(container);
        
        var panel = new Panel();
        panel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        panel.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        
        var panelStyle = new StyleBoxFlat();
        panelStyle.BgColor = new Color(0.15f, 0.15f, 0.15f, 0.98f);
        panelStyle.BorderColor = new Color(0.8f, 0.6f, 0.2f, 1);
        panelStyle.BorderWidthLeft = 3;
        panelStyle.BorderWidthRight = 3;
        panelStyle.BorderWidthTop = 3;
        panelStyle.BorderWidthBottom = 3;
        panelStyle.CornerRadiusTopLeft = 15;
        panelStyle.CornerRadiusTopRight = 15;
        panelStyle.CornerRadiusBottomLeft = 15;
        panelStyle.CornerRadiusBottomRight = 15;
        panelStyle.ShadowColor = new Color(0, 0, 0, 0.5f);
        panelStyle.ShadowSize = 10;
        panel.AddThemeStyleboxOverride("panel", panelStyle);
        
        container.AddChild(panel);
        
        var contentContainer = new VBoxContainer();
        contentContainer.AnchorLeft = 0;
        contentContainer.AnchorTop = 0;
        contentContainer.AnchorRight = 1;
        contentContainer.AnchorBottom = 1;
        // The offsets inset the content 30 pixels from each edge of the panel.
        contentContainer.OffsetLeft = 30;
        contentContainer.OffsetRight = -30;
        contentContainer.OffsetTop = 30;
        contentContainer.OffsetBottom = -30;
        panel.AddChild(contentContainer);
        
        titleLabel = new Label();
        titleLabel.Text = "Game Over";
        titleLabel.HorizontalAlignment = HorizontalAlignment.Center;
        titleLabel.AddThemeColorOverride("font_color", Colors.Red);
        titleLabel.AddThemeFontSizeOverride("font_size", 48);
        contentContainer.AddChild(titleLabel);
        
        // The spacers are empty controls whose minimum height sets the vertical gap between
        // labels.
        var spacer1 = new Control();
        spacer1.CustomMinimumSize = new Vector2(0, 30);
        contentContainer.AddChild(spacer1);
        
        statsLabel = new Label();
        statsLabel.HorizontalAlignment = HorizontalAlignment.Center;
        statsLabel.AddThemeColorOverride("font_color", Colors.White);
        statsLabel.AddThemeFontSizeOverride("font_size", 16);
        contentContainer.AddChild(statsLabel);
        
        var spacer2 = new Control();
        spacer2.CustomMinimumSize = new Vector2(0, 20);
        contentContainer.AddChild(spacer2);
        
        rewardsLabel = new Label();
        rewardsLabel.HorizontalAlignment = HorizontalAlignment.Center;
        rewardsLabel.AddThemeColorOverride("font_color", Colors.Gold);
        rewardsLabel.AddThemeFontSizeOverride("font_size", 14);
        contentContainer.AddChild(rewardsLabel);
        
        var spacer3 = new Control();
        spacer3.CustomMinimumSize = new Vector2(0, 30);
        contentContainer.AddChild(spacer3);
        
        instructionLabel = new Label();
        instructionLabel.Text = "Press Esc to return to main menu";
        instructionLabel.HorizontalAlignment = HorizontalAlignment.Center;
        instructionLabel.AddThemeColorOverride("font_color", Colors.LightGray);
        instructionLabel.AddThemeFontSizeOverride("font_size", 18);
        contentContainer.AddChild(instructionLabel);
    }
    
    
    public void ShowGameOver(GameStats stats)
    {
        GD.Print("GameOverUI.ShowGameOver called");
        
        // This covers a call that comes before _Ready has built the tree. Labels that were already
        // built are never rebuilt, so the nodes are not duplicated.
        if (statsLabel == null || rewardsLabel == null)
        {
            GD.PrintErr("GameOverUI components not initialized, creating UI first");
            CreateUI();
        }
        
        if (statsLabel != null)
        {
            statsLabel.Text = $"Game Time: {stats.GameTime}\n" +
                $"Enemies Defeated: {stats.EnemiesDefeated}\n" +
                $"Distance Moved: {stats.DistanceMoved:F0} pixels\n" +
                $"Coins Collected: {stats.CoinsCollected}";
        }
        
        if (rewardsLabel != null)
        {
            rewardsLabel.Text = $"Reward Breakdown:\n" +
                $"Base Reward: {stats.BaseReward} 💎\n" +
                $"Time Bonus: {stats.TimeReward} 💎\n" +
                $"Battle Bonus: {stats.BattleReward} 💎\n" +
                $"Exploration Bonus: {stats.ExplorationReward} 💎\n" +
                $"————————————————\n" +
                $"Total Earned: {stats.TotalDiamonds} 💎";
        }
        
        Visible = true;
        GD.Print("GameOverUI set to visible - should appear in screen center");
        
        if (mainControl != null)
        {
            // Alpha is reset to 0 first, so the 0.5 second fade always starts from transparent,
            // even after an earlier show.
            mainControl.Modulate = new Color(1, 1, 1, 0);
            CreateTween().TweenProperty(mainControl, "modulate:a", 1.0f, 0.5f);
            GD.Print("GameOverUI fade-in animation started");
        }
        
        // Each call adds TotalDiamonds again. Showing the overlay twice for one run adds the
        // amount twice.
        SyncDiamondsToServer(stats.TotalDiamonds);
    }
    
    /// <summary>
    /// Fades alpha to 0 over 0.3 seconds and only hides the layer afterwards. If the root was never
    /// built, it hides at once.
    /// </summary>
    public void HideGameOver()
    {
        if (mainControl != null)
        {
            var tween = CreateTween();
            tween.TweenProperty(mainControl, "modulate:a", 0.0f, 0.3f);
            // Visible stays true until this callback runs, so _Input keeps handling keys during
            // the fade-out.
            tween.TweenCallback(Callable.From(() => Visible = false));
        }
        else
        {
            Visible = false;
        }
    }
    
    private void SyncDiamondsToServer(int diamonds)
    {
        // If no GameDataManager instance exists, the reward is only logged as an error and is not
        // added anywhere.
        if (GameDataManager.Instance != null)
        {
            GameDataManager.Instance.AddDiamonds(diamonds);
            GD.Print($"Synced {diamonds} diamonds to server");
        }
        else
        {
            GD.PrintErr("GameDataManager not available, cannot sync diamonds");
        }
    }
    
    /// <summary>
    /// Order matters here. The fade-out starts first, then GameStateManager is told the end is
    /// complete, and only then are ReturnToMainMenu listeners notified.
    /// </summary>
    private void OnReturnToMainMenu()
    {
        GD.Print("=== GameOverUI: OnReturnToMainMenu called ===");
        GD.Print("Game Over: User chose to return to main menu");
        
        HideGameOver();
        
        if (GameStateManager.Instance != null)
        {
            GameStateManager.Instance.CompleteGameEnd();
            GD.Print("Called CompleteGameEnd on GameStateManager");
        }
        else
        {
            GD.PrintErr("GameStateManager.Instance is null!");
        }
        
        GD.Print("Emitting ReturnToMainMenu signal...");
        EmitSignal(SignalName.ReturnToMainMenu);
        GD.Print("ReturnToMainMenu signal emitted");
        // Logs how many listeners the signal has, which shows whether anything reacted to the
        // emit.
        GD.Print($"ReturnToMainMenu signal connections count: {GetSignalConnectionList(SignalName.ReturnToMainMenu).Count}");
    }
    
    public override void _Input(InputEvent @event)
    {
        // While hidden, no events are consumed, so they pass on to other handlers.
        if (!Visible)
            return;
        
        // Only a pressed Escape key counts. Releases and other keys fall through unhandled.
        if (@event is InputEventKey keyEvent && keyEvent.Pressed && keyEvent.Keycode == Key.Escape)
        {
            GD.Print("Escape key pressed - returning to main menu");
            OnReturnToMainMenu();
            // Marking the event handled stops other nodes from also acting on the same Esc press.
            GetViewport().SetInputAsHandled();
        }
        
        // Every mouse button event, wheel steps included, is swallowed while visible. Because
        // _Input runs before GUI input, this also keeps clicks from reaching any control.
        if (@event is InputEventMouseButton)
        {
            GetViewport().SetInputAsHandled();
        }
    }
}
