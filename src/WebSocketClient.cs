/*
 * Keeps one WebSocket connection to a game backend inside the Godot scene tree. It polls the
 * socket every frame, authenticates with the logged-in user's access token, and routes incoming
 * JSON messages by their "type" field to handlers that update GameDataManager and emit signals.
 * Three flags (_isConnected, _isConnecting, _isAuthenticated) hold the connection state; _Process
 * changes them as the socket's ready state changes. Opening the socket sends the auth message and
 * starts pings, and closing it schedules up to five reconnects three seconds apart. When an auth
 * failure mentions a token, AuthData is asked to refresh the token, and the socket is rebuilt once
 * that succeeds.
 */
using Godot;
using System;
using System.Text;

public partial class WebSocketClient : Node
{
    private static WebSocketClient _instance;
    public static WebSocketClient Instance => _instance;

    [Export]
    public string ServerUrl = "wss://api.game-backend.example";
    
    /// <summary>
    /// A new peer is created on each Connect. Disconnect and OnTokenRefreshed set it to null, which
    /// makes _Process stop polling entirely.
    /// </summary>
    private WebSocketPeer _socket;
    /// <summary>
    /// Set only when _Process first sees the Open state. SendMessage refuses to send without it.
    /// </summary>
    private bool _isConnected = false;
    /// <summary>
    /// Set only by a successful auth reply and cleared on every close. Pings and game-data syncs
    /// require it.
    /// </summary>
    private bool _isAuthenticated = false;
    /// <summary>
    /// Covers the gap between ConnectToUrl and Open. Because _Process also treats
    /// Closed-while-connecting as a disconnect, a reconnect that never opens still counts toward
    /// the retry limit.
    /// </summary>
    private bool _isConnecting = false;
    
    private Timer _pingTimer;
    private const float PingInterval = 25f;
    
    private Timer _reconnectTimer;
    /// <summary>
    /// Counts reconnect attempts since the last successful open. OnConnected and Disconnect reset
    /// it to 0.
    /// </summary>
    private int _reconnectAttempts = 0;
    private const int MaxReconnectAttempts = 5;
    private const float ReconnectDelay = 3f;

    // 信号定义
    [Signal]
    public delegate void ConnectedEventHandler();
    
    [Signal]
    public delegate void DisconnectedEventHandler();
    
    [Signal]
    public delegate void AuthenticatedEventHandler();
    
    [Signal]
    public delegate void GameDataReceivedEventHandler(Godot.Collections.Dictionary gameData);
    
    [Signal]
    public delegate void GemUpdateReceivedEventHandler(int gemAmount, string orderId);
    
    [Signal]
    public delegate void ErrorReceivedEventHandler(string errorMessage);

    public override void _Ready()
    {
        // The first node to become ready becomes the shared instance. Any later copy queues itself
        // for deletion, so only one socket and one pair of timers exist.
        if (_instance == null)
        {
            _instance = this;
            SetupTimers();
            GD.Print("WebSocketClient initialized");
        }
        else
        {
            QueueFree();
        }
    }

    /// <summary>
    /// OnConnected and OnDisconnected start these timers without null checks, so this must run
    /// before any connection opens. The timers are added as children so they tick while the node is
    /// in the tree.
    /// </summary>
    private void SetupTimers()
    {
        // Ping定时器
        _pingTimer = new Timer();
        _pingTimer.WaitTime = PingInterval;
        _pingTimer.Autostart = false;
        _pingTimer.Timeout += SendPing;
        AddChild(_pingTimer);
        
        // 重连定时器
        _reconnectTimer = new Timer();
        _reconnectTimer.WaitTime = ReconnectDelay;
        _reconnectTimer.Autostart = false;
        // One-shot, so each Closed transition produces at most one reconnect attempt.
        _reconnectTimer.OneShot = true;
        _reconnectTimer.Timeout += AttemptReconnect;
        AddChild(_reconnectTimer);
    }

    public override void _Process(double delta)
    {
        if (_socket != null)
        {
            // WebSocketPeer only advances its state and queues received packets when polled, so
            // this has to run every frame.
            _socket.Poll();
            
            var state = _socket.GetReadyState();
            
            switch (state)
            {
                case WebSocketPeer.State.Open:
                    // The flag makes OnConnected run once per opened connection instead of once
                    // per frame.
                    if (!_isConnected)
                    {
                        _isConnected = true;
                        _isConnecting = false;
                        OnConnected();
                    }
                    
                    // 处理接收到的消息
                    while (_socket.GetAvailablePacketCount() > 0)
                    {
                        // Drains every queued packet this frame. Each packet is decoded as UTF-8
                        // text and fully handled before the next one.
                        var packet = _socket.GetPacket();
                        var message = Encoding.UTF8.GetString(packet);
                        ProcessMessage(message);
                    }
                    break;
                    
                case WebSocketPeer.State.Closed:
                    // Runs once per close, because the flags are cleared right away. The dead peer
                    // stays in _socket, but later frames ignore it until Connect replaces it.
                    if (_isConnected || _isConnecting)
                    {
                        _isConnected = false;
                        _isConnecting = false;
                        _isAuthenticated = false;
                        OnDisconnected();
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// 连接到WebSocket服务器
    /// </summary>
    public void Connect()
    {
        if (_isConnected || _isConnecting)
        {
            GD.Print("Already connected or connecting");
            return;
        }
        // Comparing with true means a missing AuthData instance (null) is treated the same as a
        // logged-out user.
        if (AuthData.Instance?.IsLoggedIn() != true)
        {
            GD.PrintErr("Cannot connect: User not logged in");
            EmitSignal(SignalName.ErrorReceived, "User not logged in");
            return;
        }
        
        // 检查ServerUrl是否正确配置
        if (string.IsNullOrEmpty(ServerUrl))
        {
            GD.PrintErr("ServerUrl is empty");
            EmitSignal(SignalName.ErrorReceived, "Server URL is not configured");
            return;
        }
        
        // 检查URL格式
        if (!ServerUrl.StartsWith("ws://") && !ServerUrl.StartsWith("wss://"))
        {
            GD.PrintErr($"Invalid WebSocket URL format: {ServerUrl}. Must start with ws:// or wss://");
            EmitSignal(SignalName.ErrorReceived, "Invalid server URL format");
            return;
        }
        
        GD.Print($"Attempting to connect to: {ServerUrl}");
        // Set before the request so that _Process reports a disconnect even if the socket closes
        // without ever opening.
        _isConnecting = true;
        _socket = new WebSocketPeer();
        
        // 连接到服务器
        var error = _socket.ConnectToUrl(ServerUrl);
        // When the request is not started, the flag is reset. _Process then never treats this
        // socket as a dropped connection, and no retry follows from this path.
        if (error != Error.Ok)
        {
            GD.PrintErr($"Failed to connect to WebSocket server: {error}");
            GD.PrintErr($"Server URL: {ServerUrl}");
            _isConnecting = false;
            EmitSignal(SignalName.ErrorReceived, $"Connection failed: {error}");
        }
        else
        {
            GD.Print("Connection request sent, waiting for response...");
        }
    }

    /// <summary>
    /// 断开WebSocket连接
    /// </summary>
    public void Disconnect()
    {
        // Nulling the socket stops _Process, so a manual disconnect emits no Disconnected signal.
        // Stopping the reconnect timer cancels any pending retry.
        if (_socket != null)
        {
            _socket.Close();
            _socket = null;
        }
        
        _isConnected = false;
        _isAuthenticated = false;
        _isConnecting = false;
        _reconnectAttempts = 0;
        
        _pingTimer?.Stop();
        _reconnectTimer?.Stop();
        
        GD.Print("WebSocket disconnected");
    }

    /// <summary>
    /// 连接成功回调
    /// </summary>
    private void OnConnected()
    {
        GD.Print("WebSocket connected successfully");
        // Resetting the counter gives a later drop a fresh set of five attempts.
        _reconnectAttempts = 0;
        
        // The ping timer starts now, but SendPing does nothing until the auth reply arrives.
        _pingTimer.Start();
        
        // 发送认证信息
        Authenticate();
        
        // Emitted after the auth message is sent, so listeners see connected while still
        // unauthenticated.
        EmitSignal(SignalName.Connected);
    }

    /// <summary>
    /// 连接断开回调
    /// </summary>
    private void OnDisconnected()
    {
        GD.Print("WebSocket disconnected");
        _pingTimer?.Stop();
        
        // 自动重连
        if (_reconnectAttempts < MaxReconnectAttempts)
        {
            // The counter is only incremented in AttemptReconnect, so it shows the next attempt.
            // For example, after the first drop the counter is 0 and the log prints 1/5.
            GD.Print($"Attempting reconnect in {ReconnectDelay} seconds... (Attempt {_reconnectAttempts + 1}/{MaxReconnectAttempts})");
            _reconnectTimer.Start();
        }
        else
        {
            // Reached once the fifth reconnect has also closed, when the counter equals 5. No
            // further retry is scheduled.
            GD.PrintErr("Max reconnection attempts reached");
            EmitSignal(SignalName.ErrorReceived, "Connection lost");
        }
        
        // Emitted whether or not a retry was scheduled.
        EmitSignal(SignalName.Disconnected);
    }

    /// <summary>
    /// 自动重连
    /// </summary>
    private void AttemptReconnect()
    {
        // The increment happens before Connect, so an attempt that Connect rejects early still
        // uses up a try. Such a rejection also schedules nothing further.
        _reconnectAttempts++;
        Connect();
    }

    /// <summary>
    /// 发送认证信息
    /// </summary>
    private void Authenticate()
    {
        if (!_isConnected)
        {
            return;
        }
        
        // 检查用户是否已登录
        if (AuthData.Instance?.IsLoggedIn() != true)
        {
            return;
        }
        
        // The token is read from AuthData at send time, so a reconnect after a refresh uses the
        // new token.
        var authMessage = new Godot.Collections.Dictionary
        {
            ["type"] = "auth",
            ["token"] = AuthData.Instance.AccessToken,
            ["requestGameData"] = true
        };
        
        SendMessage(authMessage);
        GD.Print("Authentication message sent");
    }

    /// <summary>
    /// 发送消息
    /// </summary>
    private void SendMessage(Godot.Collections.Dictionary message)
    {
        // Messages sent while disconnected are logged and lost; there is no queue.
        if (!_isConnected || _socket == null)
        {
            GD.PrintErr("Cannot send message: not connected");
            return;
        }
        
        try
        {
            var jsonString = Json.Stringify(message);
            var bytes = Encoding.UTF8.GetBytes(jsonString);
            _socket.Send(bytes);
            // Reads the "type" key for the log line, and every caller in this class supplies one.
            GD.Print($"Message sent: {message["type"]}");
        }
        catch (Exception e)
        {
            GD.PrintErr("Failed to send message: " + e.Message);
        }
    }

    /// <summary>
    /// 处理收到的消息
    /// </summary>
    private void ProcessMessage(string message)
    {
        try
        {
            var jsonResult = Json.ParseString(message);
            var data = jsonResult.AsGodotDictionary();
            
            // Payloads that don't decode to a dictionary are logged and dropped, either here or by
            // the catch below.
            if (data == null)
            {
                GD.PrintErr("Invalid message format");
                return;
            }
            
            // A missing type becomes an empty string and falls through to the default case.
            var type = data.ContainsKey("type") ? data["type"].AsString() : "";
            GD.Print("Received message: " + type);
            switch (type)
            {
                case "connected":
                    GD.Print("Server connection confirmed");
                    break;
                    
                case "auth":
                    HandleAuthResponse(data);
                    break;
                    
                case "game_data":
                    HandleGameDataResponse(data);
                    break;
                    
                case "sync_game_data":
                    HandleSyncResponse(data);
                    break;
                    
                case "gem_update":
                    HandleGemUpdate(data);
                    break;
                    
                case "error":
                    HandleError(data);
                    break;
                    
                case "pong":
                    // 心跳回应，无需处理
                    break;
                    
                default:
                    GD.Print("Unknown message type: " + type);
                    break;
            }
        }
        catch (Exception e)
        {
            // The catch keeps one bad message from breaking out of the packet loop in _Process.
            GD.PrintErr("Error processing message: " + e.Message);
        }
    }

    /// <summary>
    /// 处理认证响应
    /// </summary>
    private void HandleAuthResponse(Godot.Collections.Dictionary data)
    {
        // A missing "success" key counts as failure.
        if (data.ContainsKey("success") && data["success"].AsBool())
        {
            _isAuthenticated = true;
            GD.Print("WebSocket authentication successful");
            EmitSignal(SignalName.Authenticated);
        }
        else
        {
            var errorMessage = data.ContainsKey("message") ? data["message"].AsString() : "Authentication failed";
            GD.PrintErr("WebSocket authentication failed: " + errorMessage);
            
            // The "token" test already covers "token is invalid", so any message containing
            // "token" or "unauthorized" triggers a refresh. For example, a reply with no message
            // gives "Authentication failed", which contains neither word and produces the generic
            // error instead.
            if (errorMessage.Contains("token is invalid") || errorMessage.Contains("token") || errorMessage.Contains("unauthorized"))
            {
                TryRefreshTokenAndReconnect();
            }
            else
            {
                EmitSignal(SignalName.ErrorReceived, "Connection authentication failed, please try again later");
            }
        }
    }

    private void TryRefreshTokenAndReconnect()
    {
        if (AuthData.Instance == null)
        {
            GD.PrintErr("AuthData.Instance不存在，无法刷新token");
            EmitSignal(SignalName.ErrorReceived, "Authentication data is incorrect, please log in again");
            return;
        }

        // 临时连接AuthData的信号
        if (!AuthData.Instance.IsConnected(AuthData.SignalName.TokenRefreshed, new Callable(this, nameof(OnTokenRefreshed))))
        {
            AuthData.Instance.Connect(AuthData.SignalName.TokenRefreshed, new Callable(this, nameof(OnTokenRefreshed)));
        }
        
        if (!AuthData.Instance.IsConnected(AuthData.SignalName.TokenRefreshFailed, new Callable(this, nameof(OnTokenRefreshFailed))))
        {
            AuthData.Instance.Connect(AuthData.SignalName.TokenRefreshFailed, new Callable(this, nameof(OnTokenRefreshFailed)));
        }

        // 尝试刷新token
        bool refreshStarted = AuthData.Instance.RefreshAccessToken();
        
        // If AuthData reports that the refresh did not start, the user is told to log in again and
        // the socket is left as it is.
        if (!refreshStarted)
        {
            GD.PrintErr("无法启动token刷新");
            EmitSignal(SignalName.ErrorReceived, "Authentication has expired, please log in again");
        }
    }

    /// <summary>
    /// The success argument is not read; the socket is rebuilt whenever TokenRefreshed fires.
    /// </summary>
    private void OnTokenRefreshed(bool success)
    {
        // 关闭旧连接
        if (_socket != null)
        {
            _socket.Close();
            _socket = null;
        }
        
        // Clearing the flags directly means _Process never runs OnDisconnected for this socket, so
        // no retry timer starts and no Disconnected signal fires. _reconnectAttempts is left
        // unchanged.
        _isConnected = false;
        _isAuthenticated = false;
        _isConnecting = false;
        
        // 使用带状态检查的重新连接
        var timer = new Godot.Timer();
        // A temporary one-shot timer waits one second, calls Connect, and then frees itself.
        // Connect still checks login state and refuses if a connection is already in progress.
        timer.WaitTime = 1.0f;
        timer.OneShot = true;
        timer.Timeout += () => {
            Connect();
            timer.QueueFree();
        };
        AddChild(timer);
        timer.Start();
    }

    private void OnTokenRefreshFailed(string error)
    {
        GD.PrintErr($"Token刷新失败: {error}");
        EmitSignal(SignalName.ErrorReceived, "The authentication has expired, please log in again");
    }
    

    /// <summary>
    /// 处理游戏数据响应
    /// </summary>
    private void HandleGameDataResponse(Godot.Collections.Dictionary data)
    {
        // All three conditions must hold. If "data" exists but isn't a dictionary, nothing is
        // emitted, not even an error.
        if (data.ContainsKey("success") && data["success"].AsBool() && data.ContainsKey("data"))
        {
            var gameData = data["data"].AsGodotDictionary();
            if (gameData != null)
            {
                GD.Print("Game data received from server");
                
                // 更新全局游戏数据并保存到本地
                if (GameDataManager.Instance != null)
                {
                    // The data is stored before the signal is emitted, so listeners that read
                    // GameDataManager see the new values.
                    GameDataManager.Instance.SetGameData(gameData);
                }
                
                EmitSignal(SignalName.GameDataReceived, gameData);
            }
        }
        else
        {
            var errorMessage = data.ContainsKey("message") ? data["message"].AsString() : "Failed to get game data";
            GD.PrintErr("Game data request failed: " + errorMessage);
            EmitSignal(SignalName.ErrorReceived, errorMessage);
        }
    }

    /// <summary>
    /// 处理同步响应
    /// </summary>
    private void HandleSyncResponse(Godot.Collections.Dictionary data)
    {
        // A successful sync only logs; nothing else changes here.
        if (data.ContainsKey("success") && data["success"].AsBool())
        {
            GD.Print("Game data sync successful");
        }
        else
        {
            var errorMessage = data.ContainsKey("message") ? data["message"].AsString() : "Sync failed";
            GD.PrintErr("Game data sync failed: " + errorMessage);
            EmitSignal(SignalName.ErrorReceived, errorMessage);
        }
    }

    /// <summary>
    /// 处理宝石更新通知
    /// </summary>
    private void HandleGemUpdate(Godot.Collections.Dictionary data)
    {
        // Missing fields default to 0 gems and an empty order ID.
        var gemAmount = data.ContainsKey("gemAmount") ? data["gemAmount"].AsInt32() : 0;
        var orderId = data.ContainsKey("orderId") ? data["orderId"].AsString() : "";
        var message = data.ContainsKey("message") ? data["message"].AsString() : "";
        
        GD.Print($"Gem update received: +{gemAmount} gems (Order: {orderId})");
        
        // 更新游戏数据中的宝石数量
        if (GameDataManager.Instance != null)
        {
            // Gems are added locally and then the whole game data is pushed back. The push needs
            // authentication; without it the change stays local and an error is logged.
            GameDataManager.Instance.AddGems(gemAmount);
            
            // 主动同步修改后的数据到服务器
            SyncGameDataToServer();
        }
        
        // Emitted even when no GameDataManager exists.
        EmitSignal(SignalName.GemUpdateReceived, gemAmount, orderId);
    }

    /// <summary>
    /// 处理错误消息
    /// </summary>
    private void HandleError(Godot.Collections.Dictionary data)
    {
        var errorMessage = data.ContainsKey("message") ? data["message"].AsString() : "Unknown error";
        // The details text goes only into the log; listeners receive just the message.
        var details = data.ContainsKey("details") ? data["details"].AsString() : "";
        
        GD.PrintErr("Server error: " + errorMessage + " " + details);
        EmitSignal(SignalName.ErrorReceived, errorMessage);
    }

    /// <summary>
    /// 发送心跳包
    /// </summary>
    private void SendPing()
    {
        // The timer keeps firing before authentication, but each tick returns here without
        // sending.
        if (!_isAuthenticated)
        {
            return;
        }
        
        var pingMessage = new Godot.Collections.Dictionary
        {
            ["type"] = "ping"
        };
        
        SendMessage(pingMessage);
    }

    /// <summary>
    /// 主动同步游戏数据到服务器
    /// </summary>
    public void SyncGameDataToServer()
    {
        if (!_isAuthenticated || GameDataManager.Instance == null)
        {
            GD.PrintErr("Cannot sync: not authenticated or no game data");
            return;
        }
        
        // The full dictionary from GameDataManager is sent under "gameData".
        var gameData = GameDataManager.Instance.GetGameData();
        if (gameData == null)
        {
            GD.PrintErr("No game data to sync");
            return;
        }
        
        var syncMessage = new Godot.Collections.Dictionary
        {
            ["type"] = "sync_game_data",
            ["gameData"] = gameData
        };
        
        SendMessage(syncMessage);
        GD.Print("Game data sync request sent");
    }

    /// <summary>
    /// Unlike the sync methods, this has no authentication check. SendMessage only requires an open
    /// connection.
    /// </summary>
    public void RequestGameData()
    {
        var requestMessage = new Godot.Collections.Dictionary
        {
            ["type"] = "get_game_data"
        };
        
        SendMessage(requestMessage);
        GD.Print("Game data request sent");
    }

    /// <summary>
    /// 发送系统设置更新通知
    /// </summary>
    public void SendSystemSettingsUpdate(Godot.Collections.Dictionary settings)
    {
        if (!_isAuthenticated || GameDataManager.Instance == null)
        {
            GD.Print("Cannot sync settings: not authenticated or no game data manager");
            return;
        }
        
        // 获取基本游戏数据
        var gameData = new Godot.Collections.Dictionary();
        
        // 添加基本游戏信息（使用后端期待的字段名）
        var currentGameData = GameDataManager.Instance.GetGameData();
        if (currentGameData != null)
        {
            // Only these four fields are copied, and only when present. Any other game-data fields
            // are left out of this message, and the settings go under "sys_setting".
            if (currentGameData.ContainsKey("gem_cnt")) gameData["gem_cnt"] = currentGameData["gem_cnt"];
            if (currentGameData.ContainsKey("gold_cnt")) gameData["gold_cnt"] = currentGameData["gold_cnt"];
            if (currentGameData.ContainsKey("asprite_attr")) gameData["asprite_attr"] = currentGameData["asprite_attr"];
            if (currentGameData.ContainsKey("backpack")) gameData["backpack"] = currentGameData["backpack"];
        }
        
        // 将系统设置添加到游戏数据中（使用sys_setting字段）
        gameData["sys_setting"] = settings;
        
        // This uses the same type as a full sync, so the server's reply is handled by
        // HandleSyncResponse.
        var message = new Godot.Collections.Dictionary
        {
            ["type"] = "sync_game_data",  // 使用与游戏主进度相同的同步方式
            ["gameData"] = gameData
        };
        
        SendMessage(message);
        GD.Print($"System settings sync via game data sent to server");
    }

    /// <summary>
    /// 检查是否已连接
    /// </summary>
    public bool IsConnected()
    {
        return _isConnected;
    }

    /// <summary>
    /// 检查是否已认证
    /// </summary>
    public bool IsAuthenticated()
    {
        return _isAuthenticated;
    }

    /// <summary>
    /// 获取连接状态
    /// </summary>
    public string GetConnectionStatus()
    {
        // The checks run from the most advanced state to the least. For example, connected and
        // authenticated reports "Authenticated", while connecting with neither other flag set
        // reports "Connecting".
        if (_isAuthenticated)
            return "Authenticated";
        if (_isConnected)
            return "Connected";
        if (_isConnecting)
            return "Connecting";
        return "Disconnected";
    }
}
