using Godot;

public partial class GameManager : Node
{
    private GameDataManager gameDataManager;
    private WebSocketClient webSocketClient;
    
    #region ---------------------------- Godot lifecycle ----------------------------
    
    /// <summary>
    /// Services are created as child nodes so they live and are freed with this node. Connection is
    /// only attempted when an AuthData instance exists.
    /// </summary>
    public override void _Ready()
    {
        GD.Print("GameManager: Initializing game services...");
        
        // Create game services
        gameDataManager = new GameDataManager();
        gameDataManager.Name = "GameDataManager";
        AddChild(gameDataManager);
        
        webSocketClient = new WebSocketClient();
        webSocketClient.Name = "WebSocketClient";
        AddChild(webSocketClient);
        
        // Only connect to server if user is logged in
        if (AuthData.Instance != null)
        {
            ConnectToWebSocketIfLoggedIn();
        }
        
        GD.Print("GameManager: Game services initialized successfully");
    }
    
    #endregion
    
    #region ---------------------------- WebSocket connection management ----------------------------
    
    private void ConnectToWebSocketIfLoggedIn()
    {
        // Deferred so the login check and Connect run at idle time, after this _Ready call has
        // finished.
        CallDeferred(nameof(CheckLoginAndConnect));
    }
    
    private void CheckLoginAndConnect()
    {
        // The == true comparison treats a missing AuthData instance as logged out.
        if (AuthData.Instance?.IsLoggedIn() == true)
        {
            GD.Print("User is logged in, connecting to WebSocket...");
            webSocketClient.Connect();
        }
        else
        {
            GD.Print("User is not logged in, WebSocket connection skipped");
        }
    }
    
    /// <summary>
    /// Called when user successfully logs in to game
    /// </summary>
    public void OnUserLoggedIn()
    {
        GD.Print("User logged in, connecting to WebSocket...");
        // Skips Connect when the client is already connected, such as after the deferred check at
        // startup.
        if (webSocketClient != null && !webSocketClient.IsConnected())
        {
            webSocketClient.Connect();
        }
        
        // Start background music when user logs in
        if (AudioManager.Instance != null)
        {
            AudioManager.Instance.PlayBackgroundMusic("game_bgm", true, 2.0f);
            GD.Print("Started playing background music after login");
        }
    }
    
    /// <summary>
    /// Called when user logs out from game
    /// </summary>
    public void OnUserLoggedOut()
    {
        GD.Print("User logged out, disconnecting WebSocket...");
        if (webSocketClient != null)
        {
            // Disconnect is called whether or not a connection is open.
            webSocketClient.Disconnect();
        }
        
        // Stop background music when user logs out
        if (AudioManager.Instance != null)
        {
            AudioManager.Instance.StopBackgroundMusic(1.5f);
            GD.Print("Stopped background music after logout");
        }
        
        // Clear game data completely
        if (gameDataManager != null)
        {
            gameDataManager.SetGameData(null);
        }
    }
    
    #endregion
    
    #region ---------------------------- Service accessors ----------------------------
    
    /// <summary>
    /// Get the game data manager instance
    /// </summary>
    public GameDataManager GetGameDataManager()
    {
        // Null until _Ready has run.
        return gameDataManager;
    }
    
    /// <summary>
    /// Get the WebSocket client instance
    /// </summary>
    public WebSocketClient GetWebSocketClient()
    {
        // Null until _Ready has run.
        return webSocketClient;
    }
    
    #endregion
}
