/*
 * Main menu screen that loads audio and display settings from GameDataManager, shows them on
 * toggle buttons and sliders, and applies them to the AudioServer buses and the window mode. User
 * changes update the fields, are applied at once, and are saved through SaveSettings, which stores
 * them in GameDataManager and sends them over a WebSocketClient when one is found and connected.
 * Start, continue and exit do no work here; they only emit signals. The continue button and the
 * start button's text depend on GameStateManager, and the menu refreshes when either manager
 * reports a change.
 */
using Godot;

public partial class MainMenuUI : Control
{
    private Button startGameButton;
    private Button continueGameButton;
    private Button exitGameButton;
    private Button musicToggleButton;
    private HSlider musicVolumeSlider;
    private Label musicVolumeLabel;
    private Button soundToggleButton;
    private HSlider soundVolumeSlider;
    private Label soundVolumeLabel;
    private Button fullScreenToggleButton;

    /// <summary>
    /// These defaults match the fallbacks in LoadSettingsFromGameData, so a missing key and a
    /// missing manager give the same state.
    /// </summary>
    private bool musicEnabled = true;
    private float musicVolume = 0.5f;
    private bool soundEnabled = true;
    private float soundVolume = 0.5f;
    private bool fullScreenEnabled = false;
    /// <summary>
    /// While a slider is being dragged, saving is put off until DragEnded so that each drag step
    /// does not send a save.
    /// </summary>
    private bool isMusicVolumeDragging = false;
    private bool isSoundVolumeDragging = false;
    
    private Texture2D musicOnIcon;
    private Texture2D musicOffIcon;
    private Texture2D soundOnIcon;
    private Texture2D soundOffIcon;
    private Texture2D expandIcon;
    private Texture2D minimizeIcon;

    /// <summary>
    /// The three signals are emitted only by the button handlers and by _Input, for whatever node
    /// listens to act on.
    /// </summary>
    [Signal]
    public delegate void StartGameEventHandler();
    
    [Signal]
    public delegate void ContinueGameEventHandler();
    
    [Signal]
    public delegate void ExitGameEventHandler();

    public override void _Ready()
    {
        // Order matters: icons and node references must exist before signals are wired and
        // UpdateUI writes to the controls.
        LoadIcons();
        GetUIReferences();
        ConnectSignals();
        LoadSettingsFromGameData();
        UpdateUI();
        // Deferred calls run after this _Ready returns. The data manager connection retries on a
        // timer, but the state manager connection is tried only once.
        CallDeferred(nameof(ConnectGameStateManager));
        CallDeferred(nameof(ConnectGameDataManager));
    }
    
    public override void _Input(InputEvent @event)
    {
        // Keys are ignored while the menu is hidden, so Enter and Escape act only on the visible
        // menu.
        if (!Visible)
            return;
            
        // Echo is excluded so that holding a key does not emit the signal again on each
        // auto-repeat.
        if (@event is InputEventKey keyEvent && keyEvent.Pressed && !keyEvent.Echo)
        {
            if (keyEvent.Keycode == Key.Enter && startGameButton.Visible)
            {
                OnStartGamePressed();
            }
            else if (keyEvent.Keycode == Key.Escape)
            {
                // Escape emits ExitGame only when there is no GameStateManager or it reports no
                // active game; otherwise the key does nothing here.
                if (GameStateManager.Instance == null || !GameStateManager.Instance.HasActiveGame)
                {
                    OnExitGamePressed();
                }
            }
        }
    }
    
    /// <summary>
    /// These icons are loaded, but none of the methods here assign them to a control.
    /// </summary>
    private void LoadIcons()
    {
        musicOnIcon = GD.Load<Texture2D>("res://assets/ui/settings/music.png");
        musicOffIcon = GD.Load<Texture2D>("res://assets/ui/settings/music_muted.png");
        soundOnIcon = GD.Load<Texture2D>("res://assets/ui/settings/volume_on.png");
        soundOffIcon = GD.Load<Texture2D>("res://assets/ui/settings/volume_off.png");
        expandIcon = GD.Load<Texture2D>("res://assets/ui/settings/expand.png");
        minimizeIcon = GD.Load<Texture2D>("res://assets/ui/settings/minimize.png");
    }

    /// <summary>
    /// These scene paths must match the scene tree, or the control is not found and later writes to
    /// it fail.
    /// </summary>
    private void GetUIReferences()
    {
        startGameButton = GetNode<Button>("VBoxContainer/MenuButtons/StartGameButton");
        continueGameButton = GetNode<Button>("VBoxContainer/MenuButtons/ContinueGameButton");
        exitGameButton = GetNode<Button>("VBoxContainer/MenuButtons/ExitGameButton");
        musicToggleButton = GetNode<Button>("VBoxContainer/SettingsPanel/GridContainer/MusicToggle");
        musicVolumeSlider = GetNode<HSlider>("VBoxContainer/SettingsPanel/GridContainer/MusicVolumeContainer/MusicVolumeSlider");
        musicVolumeLabel = GetNode<Label>("VBoxContainer/SettingsPanel/GridContainer/MusicVolumeContainer/MusicVolumeLabel");
        soundToggleButton = GetNode<Button>("VBoxContainer/SettingsPanel/GridContainer/SoundToggle");
        soundVolumeSlider = GetNode<HSlider>("VBoxContainer/SettingsPanel/GridContainer/SoundVolumeContainer/SoundVolumeSlider");
        soundVolumeLabel = GetNode<Label>("VBoxContainer/SettingsPanel/GridContainer/SoundVolumeContainer/SoundVolumeLabel");
        fullScreenToggleButton = GetNode<Button>("VBoxContainer/SettingsPanel/GridContainer/FullScreenToggle");
    }

    private void ConnectSignals()
    {
        startGameButton.Pressed += OnStartGamePressed;
        continueGameButton.Pressed += OnContinueGamePressed;
        exitGameButton.Pressed += OnExitGamePressed;
        
        musicToggleButton.Pressed += OnMusicTogglePressed;
        musicVolumeSlider.ValueChanged += OnMusicVolumeChanged;
        musicVolumeSlider.DragStarted += OnMusicVolumeDragStarted;
        musicVolumeSlider.DragEnded += OnMusicVolumeDragEnded;
        
        soundToggleButton.Pressed += OnSoundTogglePressed;
        soundVolumeSlider.ValueChanged += OnSoundVolumeChanged;
        soundVolumeSlider.DragStarted += OnSoundVolumeDragStarted;
        soundVolumeSlider.DragEnded += OnSoundVolumeDragEnded;
        
        fullScreenToggleButton.Pressed += OnFullScreenTogglePressed;
    }

    private void ConnectGameDataManager()
    {
        if (GameDataManager.Instance != null)
        {
            GameDataManager.Instance.SystemSettingsLoaded += OnSystemSettingsLoaded;
            GD.Print("MainMenuUI connected to GameDataManager signals");
        }
        else
        {
            // Retries every 0.5 seconds with no limit until GameDataManager.Instance exists, then
            // subscribes once.
            GetTree().CreateTimer(0.5f).Timeout += ConnectGameDataManager;
        }
    }

    private void OnSystemSettingsLoaded()
    {
        GD.Print("System settings loaded from server, updating main menu UI...");
        LoadSettingsFromGameData();
        UpdateUI();
    }

    /// <summary>
    /// Each key is read only if present, falling back to the field defaults. When the manager or
    /// the dictionary is null, the fields keep their current values, not the defaults.
    /// </summary>
    private void LoadSettingsFromGameData()
    {
        if (GameDataManager.Instance != null)
        {
            var systemSettings = GameDataManager.Instance.GetSystemSettings();
            if (systemSettings != null)
            {
                musicEnabled = systemSettings.ContainsKey("music") ? systemSettings["music"].AsBool() : true;
                musicVolume = systemSettings.ContainsKey("musicVolume") ? systemSettings["musicVolume"].AsSingle() : 0.5f;
                soundEnabled = systemSettings.ContainsKey("sound") ? systemSettings["sound"].AsBool() : true;
                soundVolume = systemSettings.ContainsKey("soundVolume") ? systemSettings["soundVolume"].AsSingle() : 0.5f;
                fullScreenEnabled = systemSettings.ContainsKey("fullScreen") ? systemSettings["fullScreen"].AsBool() : false;
                
                GD.Print($"Settings loaded from GameDataManager - Music: {musicEnabled}, Sound: {soundEnabled}");
            }
            else
            {
                GD.Print("No system settings found in GameDataManager, using defaults");
            }
        }
        else
        {
            GD.Print("GameDataManager not available, using default settings");
        }
    }

    private void UpdateUI()
    {
        // The same flag drives both the Continue button and the Start button's label, so a
        // continuable game shows "Start New Game" beside Continue.
        var hasActiveGame = HasSaveGame();
        
        continueGameButton.Visible = hasActiveGame;
        
        if (hasActiveGame)
        {
            startGameButton.Text = "Start New Game";
        }
        else
        {
            startGameButton.Text = "Start Game";
        }

        UpdateToggleButtonStyle(musicToggleButton, musicEnabled);
        // Setting Value on a Range emits ValueChanged when the value changes. That runs
        // OnMusicVolumeChanged and, since no drag is active, SaveSettings.
        musicVolumeSlider.Value = musicVolume;
        musicVolumeSlider.Editable = musicEnabled;
        // The label shows the linear value as a truncated percent: 0.555 gives 55.5, and the int
        // cast makes it "55%".
        musicVolumeLabel.Text = $"{(int)(musicVolume * 100)}%";

        UpdateToggleButtonStyle(soundToggleButton, soundEnabled);
        soundVolumeSlider.Value = soundVolume;
        soundVolumeSlider.Editable = soundEnabled;
        soundVolumeLabel.Text = $"{(int)(soundVolume * 100)}%";

        UpdateToggleButtonStyle(fullScreenToggleButton, fullScreenEnabled);

        // Every refresh also re-applies the window mode and bus volumes, so showing the menu
        // enforces the stored settings.
        ApplySettings();
    }

    private void UpdateToggleButtonStyle(Button button, bool isEnabled)
    {
        if (button == null)
            return;
            
        button.Text = isEnabled ? "ON" : "OFF";
        
        // A fresh StyleBoxFlat is built on each call and set for the normal, pressed and hover
        // states. The button therefore keeps its on or off colour while hovered or pressed.
        var styleBox = new StyleBoxFlat();
        styleBox.CornerRadiusTopLeft = 5;
        styleBox.CornerRadiusTopRight = 5;
        styleBox.CornerRadiusBottomLeft = 5;
        styleBox.CornerRadiusBottomRight = 5;
        styleBox.BorderWidthLeft = 2;
        styleBox.BorderWidthTop = 2;
        styleBox.BorderWidthRight = 2;
        styleBox.BorderWidthBottom = 2;
        
        if (isEnabled)
        {
            styleBox.BgColor = new Color(0.2f, 0.8f, 0.3f, 0.8f);
            styleBox.BorderColor = new Color(0.1f, 0.6f, 0.2f, 1.0f);
            button.Modulate = Colors.White;
        }
        else
        {
            styleBox.BgColor = new Color(0.4f, 0.4f, 0.4f, 0.8f);
            styleBox.BorderColor = new Color(0.3f, 0.3f, 0.3f, 1.0f);
            // Off buttons are also dimmed to 70% through Modulate, on top of the grey background.
            button.Modulate = new Color(0.7f, 0.7f, 0.7f, 1.0f);
        }
        
        button.AddThemeStyleboxOverride("normal", styleBox);
        button.AddThemeStyleboxOverride("pressed", styleBox);
        button.AddThemeStyleboxOverride("hover", styleBox);
    }
    
    private void ApplySettings()
    {
        ApplyDisplaySettings();
        ApplyAudioSettings();
    }
    
    private void ApplyDisplaySettings()
    {
        if (fullScreenEnabled)
        {
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.Fullscreen);
        }
        else
        {
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
        }
    }

    private void ApplyAudioSettings()
    {
        // GetBusIndex returns -1 for a bus name that does not exist, and the >= 0 checks then skip
        // that bus.
        var musicBus = AudioServer.GetBusIndex("Music");
        var masterBus = AudioServer.GetBusIndex("Master");
        
        if (musicBus >= 0)
        {
            // The slider's linear value is converted to decibels, so 0.5 gives about -6 dB and 1.0
            // gives 0 dB. A disabled toggle forces -80 dB instead of using the slider.
            AudioServer.SetBusVolumeDb(musicBus, musicEnabled ? Mathf.LinearToDb(musicVolume) : -80f);
        }
        
        if (masterBus >= 0)
        {
            // The sound toggle and slider drive the Master bus, not a separate effects bus.
            AudioServer.SetBusVolumeDb(masterBus, soundEnabled ? Mathf.LinearToDb(soundVolume) : -80f);
        }
    }
    
    private void SaveSettings()
    {
        if (GameDataManager.Instance != null)
        {
            // These keys are the same ones LoadSettingsFromGameData reads, so a saved dictionary
            // round-trips into the fields.
            var settings = new Godot.Collections.Dictionary
            {
                ["music"] = musicEnabled,
                ["musicVolume"] = musicVolume,
                ["sound"] = soundEnabled,
                ["soundVolume"] = soundVolume,
                ["fullScreen"] = fullScreenEnabled
            };
            
            GameDataManager.Instance.UpdateSystemSettings(settings);
            SyncSettingsToServer(settings);
        }
    }
    
    /// <summary>
    /// Looks for a WebSocketClient in four places, each tried only when the lookup before it threw.
    /// If an earlier lookup returns null without throwing, the later ones are not tried.
    /// </summary>
    private void SyncSettingsToServer(Godot.Collections.Dictionary settings)
    {
        WebSocketClient wsClient = null;
        
        try
        {
            var gameManager = GetTree().Root.GetNode<GameManager>("GameManager");
            if (gameManager != null)
            {
                wsClient = gameManager.GetWebSocketClient();
            }
        }
        catch (System.Exception)
        {
            try
            {
                wsClient = GetTree().Root.GetNode<WebSocketClient>("GameManager/WebSocketClient");
            }
            catch (System.Exception)
            {
                try
                {
                    wsClient = GetTree().Root.GetNode<WebSocketClient>("WebSocketClient");
                }
                catch (System.Exception)
                {
                    try
                    {
                        var root = GetTree().Root;
                        // In this last fallback, the first direct WebSocketClient child wins. A
                        // GameManager child ends the scan only if it returns a non-null client.
                        foreach (Node child in root.GetChildren())
                        {
                            if (child is WebSocketClient client)
                            {
                                wsClient = client;
                                break;
                            }
                            
                            if (child is GameManager gameManager)
                            {
                                wsClient = gameManager.GetWebSocketClient();
                                if (wsClient != null)
                                    break;
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        GD.PrintErr("Error finding WebSocketClient: " + ex.Message);
                    }
                }
            }
        }
        
        // A missing or disconnected client is not an error; the settings stay saved in
        // GameDataManager only.
        if (wsClient != null && wsClient.IsConnected())
        {
            wsClient.SendSystemSettingsUpdate(settings);
            GD.Print("System settings synchronized to server");
        }
        else if (wsClient == null)
        {
            GD.Print("WebSocketClient not found, settings saved locally only");
        }
        else
        {
            GD.Print("WebSocket not connected, settings saved locally only");
        }
    }

    private bool HasSaveGame()
    {
        // Returns false when GameStateManager.Instance is null.
        return GameStateManager.Instance?.CanContinueGame() ?? false;
    }

    private void OnStartGamePressed()
    {
        EmitSignal(SignalName.StartGame);
    }

    private void OnContinueGamePressed()
    {
        EmitSignal(SignalName.ContinueGame);
    }

    private void OnExitGamePressed()
    {
        EmitSignal(SignalName.ExitGame);
    }

    /// <summary>
    /// Unlike UpdateUI, the toggle handlers refresh only their own controls and apply only their
    /// own setting before saving.
    /// </summary>
    private void OnMusicTogglePressed()
    {
        musicEnabled = !musicEnabled;
        UpdateToggleButtonStyle(musicToggleButton, musicEnabled);
        musicVolumeSlider.Editable = musicEnabled;
        ApplyAudioSettings();
        SaveSettings();
    }

    /// <summary>
    /// Audio follows every value step, including during a drag, but saving waits for DragEnded.
    /// </summary>
    private void OnMusicVolumeChanged(double value)
    {
        musicVolume = (float)value;
        musicVolumeLabel.Text = $"{(int)(musicVolume * 100)}%";
        ApplyAudioSettings();
        
        if (!isMusicVolumeDragging)
        {
            SaveSettings();
        }
    }

    private void OnMusicVolumeDragStarted()
    {
        isMusicVolumeDragging = true;
    }

    /// <summary>
    /// Saves once at the end of a drag, and only if the drag actually changed the value.
    /// </summary>
    private void OnMusicVolumeDragEnded(bool valueChanged)
    {
        isMusicVolumeDragging = false;
        if (valueChanged)
        {
            SaveSettings();
        }
    }

    /// <summary>
    /// This toggle works like the music toggle, but drives the Master bus.
    /// </summary>
    private void OnSoundTogglePressed()
    {
        soundEnabled = !soundEnabled;
        UpdateToggleButtonStyle(soundToggleButton, soundEnabled);
        soundVolumeSlider.Editable = soundEnabled;
        ApplyAudioSettings();
        SaveSettings();
    }

    /// <summary>
    /// This handler follows the same live-apply, save-after-drag rule as the music slider.
    /// </summary>
    private void OnSoundVolumeChanged(double value)
    {
        soundVolume = (float)value;
        soundVolumeLabel.Text = $"{(int)(soundVolume * 100)}%";
        ApplyAudioSettings();
        
        if (!isSoundVolumeDragging)
        {
            SaveSettings();
        }
    }

    private void OnSoundVolumeDragStarted()
    {
        isSoundVolumeDragging = true;
    }

    private void OnSoundVolumeDragEnded(bool valueChanged)
    {
        isSoundVolumeDragging = false;
        if (valueChanged)
        {
            SaveSettings();
        }
    }

    /// <summary>
    /// Applies only the window mode, leaving audio untouched, then saves.
    /// </summary>
    private void OnFullScreenTogglePressed()
    {
        fullScreenEnabled = !fullScreenEnabled;
        UpdateToggleButtonStyle(fullScreenToggleButton, fullScreenEnabled);
        ApplyDisplaySettings();
        SaveSettings();
    }

    /// <summary>
    /// Settings are reloaded each time the menu is shown, so changes made elsewhere in
    /// GameDataManager appear here.
    /// </summary>
    public void ShowMainMenu()
    {
        Visible = true;
        LoadSettingsFromGameData();
        UpdateUI();
    }

    public void HideMainMenu()
    {
        Visible = false;
    }

    private void ConnectGameStateManager()
    {
        if (GameStateManager.Instance != null)
        {
            GameStateManager.Instance.GameStateChanged += OnGameStateChanged;
        }
    }

    /// <summary>
    /// The argument is ignored; UpdateUI asks GameStateManager again through HasSaveGame.
    /// </summary>
    private void OnGameStateChanged(bool hasActiveGame)
    {
        UpdateUI();
    }
}
