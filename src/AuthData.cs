/*
 * Holds the signed-in user's profile fields and tokens in a Godot node whose first instance
 * becomes the static Instance, and renews the access token over HTTP. SetAuthData fills the fields
 * from a dictionary, ClearAuthData empties them, and GetAuthHeaders builds request headers from
 * the current access token. RefreshAccessToken checks the refresh token and posts it as JSON to
 * BaseUrl plus "/refresh" through a child HttpRequest. OnRefreshTokenCompleted then reads the
 * reply, stores the new access token and emits TokenRefreshed or TokenRefreshFailed. The
 * isRefreshing flag spans these two calls, so a second refresh is refused while one is in flight.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class AuthData : Node
{
    // 自动加载的认证数据单例
    public static AuthData Instance { get; private set; }
    
    // 用户数据
    public string UserId { get; private set; } = "";
    public string Username { get; private set; } = "";
    public string Email { get; private set; } = "";
    public string Avatar { get; private set; } = "";
    public string AccessToken { get; private set; } = "";
    public string RefreshToken { get; private set; } = "";
    /// <summary>
    /// Stays at DateTime.MinValue until SetAuthData parses a value, so IsTokenExpired reports true
    /// before any login data arrives.
    /// </summary>
    public DateTime RefreshExpiresAt { get; private set; }
    
    // 服务器URL
    [Export]
    private string BaseUrl = "https://api.game-server.example/api/auth";
    
    // HTTP请求节点
    private HttpRequest refreshHttpRequest;
    /// <summary>
    /// Set when a refresh request is sent and cleared when sending fails or when
    /// OnRefreshTokenCompleted runs, so the single HttpRequest node is never asked to send twice at
    /// once.
    /// </summary>
    private bool isRefreshing = false;
    
    public override void _Ready()
    {
        // 如果实例还未设置，则设置为当前实例并保持持久化
        if (Instance == null)
        {
            // Only the first node to reach _Ready claims the singleton and gets the HttpRequest
            // child; later copies free themselves without subscribing.
            Instance = this;
            
            // 初始化HTTP请求节点
            refreshHttpRequest = new HttpRequest();
            refreshHttpRequest.RequestCompleted += OnRefreshTokenCompleted;
            // The request node has to be inside the scene tree to send requests, so it is attached
            // as a child of this node.
            AddChild(refreshHttpRequest);
        }
        else
        {
            // 如果已经存在实例，则销毁当前节点
            QueueFree();
        }
    }
    
    // 检查是否已登录
    public bool IsLoggedIn()
    {
        // Being logged in means only that an access token is present; no expiry is checked here.
        return !string.IsNullOrEmpty(AccessToken);
    }
    
    // 设置认证数据
    public void SetAuthData(Godot.Collections.Dictionary data)
    {
        // Each missing key resets its field to an empty string, so a partial dictionary clears the
        // values it does not supply rather than keeping the old ones.
        UserId = data.ContainsKey("userId") ? data["userId"].AsString() : "";
        Username = data.ContainsKey("username") ? data["username"].AsString() : "";
        Email = data.ContainsKey("email") ? data["email"].AsString() : "";
        Avatar = data.ContainsKey("avatar") ? data["avatar"].AsString() : "";
        AccessToken = data.ContainsKey("accessToken") ? data["accessToken"].AsString() : "";
        RefreshToken = data.ContainsKey("refreshToken") ? data["refreshToken"].AsString() : "";
        
        // 解析RefreshToken过期时间
        if (data.ContainsKey("refreshExpiresAt"))
        {
            DateTime refreshExpiresAt;
            // If the key is missing or the text does not parse, RefreshExpiresAt keeps its
            // previous value.
            if (DateTime.TryParse(data["refreshExpiresAt"].AsString(), out refreshExpiresAt))
            {
                RefreshExpiresAt = refreshExpiresAt;
            }
        }
    }
    
    // 更新访问令牌
    public void UpdateAccessToken(string newAccessToken, int expiresIn = 3600)
    {
        // Only the access token is replaced; the refresh token and its expiry stay unchanged, so
        // repeated refreshes all depend on the expiry set at login.
        AccessToken = newAccessToken;
    }
    
    // 清除认证数据（退出登录）
    public void ClearAuthData()
    {
        UserId = "";
        Username = "";
        Email = "";
        Avatar = "";
        AccessToken = "";
        RefreshToken = "";
        // Resetting to MinValue makes IsTokenExpired report true after logout.
        RefreshExpiresAt = DateTime.MinValue;
    }
    
    // 检查RefreshToken是否过期
    public bool IsTokenExpired()
    {
        // Example: with an expiry of 10:00 UTC, a call at 10:00:01 UTC returns true, while a call
        // at exactly 10:00 still counts as not expired.
        return DateTime.UtcNow > RefreshExpiresAt;
    }
    
    // 刷新访问令牌
    public bool RefreshAccessToken()
    {
        // Returns false here without emitting a signal, unlike the other failure paths.
        if (isRefreshing)
        {
            return false; // 已经在刷新中
        }
        
        if (string.IsNullOrEmpty(RefreshToken))
        {
            GD.PrintErr("无法刷新token：RefreshToken为空");
            EmitSignal("TokenRefreshFailed", "RefreshToken is empty");
            return false;
        }
        
        if (IsTokenExpired())
        {
            GD.PrintErr("无法刷新token：RefreshToken已过期");
            EmitSignal("TokenRefreshFailed", "RefreshToken has expired");
            return false;
        }
        
        // Set before sending so that a second call during the request is rejected; it is cleared
        // again below if the send itself fails.
        isRefreshing = true;
        
        // 准备请求数据
        var requestData = new Godot.Collections.Dictionary
        {
            ["refreshToken"] = RefreshToken
        };
        
        string url = $"{BaseUrl}/refresh";
        string jsonData = Json.Stringify(requestData);
        string[] headers = new string[] { "Content-Type: application/json" };
        
        var error = refreshHttpRequest.Request(
            url,
            headers,
            HttpClient.Method.Post,
            jsonData
        );
        if (error != Error.Ok)
        {
            isRefreshing = false;
            EmitSignal("TokenRefreshFailed", $"Request failed: {error}");
            return false;
        }
        
        // True means only that the request was sent; the outcome arrives later through one of the
        // two signals.
        return true;
    }
    
    // Token刷新请求完成
    private void OnRefreshTokenCompleted(long result, long responseCode, string[] headers, byte[] body)
    {
        // Cleared first so that every exit path below, including the catch, allows a new refresh.
        isRefreshing = false;
        
        // Network-level failures are checked first; responseCode is never examined, so a reply is
        // judged only by its "success" field.
        if (result != (long)HttpRequest.Result.Success)
        {
            GD.PrintErr($"Token刷新网络请求失败: {result}");
            EmitSignal("TokenRefreshFailed", $"Network request failed: {result}");
            return;
        }
        
        if (body == null || body.Length == 0)
        {
            GD.PrintErr("Token刷新响应为空");
            EmitSignal("TokenRefreshFailed", "Server response is empty");
            return;
        }
        
        string responseBody = System.Text.Encoding.UTF8.GetString(body);
        
        try
        {
            var json = Json.ParseString(responseBody);
            var response = json.AsGodotDictionary();
            
            // A missing "success" key counts as failure, and a missing "message" makes "Unknown
            // error" the reported reason.
            bool success = response.ContainsKey("success") ? response["success"].AsBool() : false;
            string message = response.ContainsKey("message") ? response["message"].AsString() : "Unknown error";
            
            if (success && response.ContainsKey("data"))
            {
                var data = response["data"].AsGodotDictionary();
                if (data != null && data.ContainsKey("accessToken"))
                {
                    string newAccessToken = data["accessToken"].AsString();
                    // Defaults to 3600 when the reply has no "expiresIn".
                    int expiresIn = data.ContainsKey("expiresIn") ? data["expiresIn"].AsInt32() : 3600;
                    
                    UpdateAccessToken(newAccessToken, expiresIn);
                    EmitSignal("TokenRefreshed", true);
                }
                else
                {
                    GD.PrintErr("Token刷新响应缺少accessToken");
                    EmitSignal("TokenRefreshFailed", "Response format error");
                }
            }
            else
            {
                GD.PrintErr($"Token刷新失败: {message}");
                EmitSignal("TokenRefreshFailed", message);
            }
        }
        catch (Exception e)
        {
            GD.PrintErr($"Token刷新响应解析失败: {e.Message}");
            EmitSignal("TokenRefreshFailed", $"Response parsing failed: {e.Message}");
        }
    }
    
    // 获取认证头的辅助方法
    public string[] GetAuthHeaders()
    {
        if (!IsLoggedIn())
        {
            // Without an access token only the JSON content type is returned, so requests go out
            // without credentials rather than failing here.
            return new string[] { "Content-Type: application/json" };
        }
        
        // Example: an access token "abc" yields the header "Authorization: Bearer abc".
        return new string[] {
            "Content-Type: application/json",
            $"Authorization: Bearer {AccessToken}"
        };
    }
    
    // 信号：token刷新成功
    [Signal]
    public delegate void TokenRefreshedEventHandler(bool success);
    
    // 信号：token刷新失败
    [Signal]
    public delegate void TokenRefreshFailedEventHandler(string error);
}
