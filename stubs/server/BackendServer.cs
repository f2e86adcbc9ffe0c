// Stand-in for the game's backend servers (which cannot be had): sign-in, the game data WebSocket, game data
// over HTTP and gem orders, all in memory. A new account's data is a copy of seed.json; orders stay unpaid
// unless a test calls PayOrder. Test hooks: PayOrder, GameDataOf, ExpireAccessTokens.
using System.Globalization;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

public sealed class BackendServer : IAsyncDisposable
{
    static readonly TimeSpan AccessLife = TimeSpan.FromHours(1), RefreshLife = TimeSpan.FromDays(7);

    sealed record Account(string Id, string Username, string Email, string Password, string Avatar, JsonObject Data);
    sealed class Order { public string Id, Username; public int Gems; public bool Paid; }
    sealed class Conn { public WebSocket Ws; public string User; public readonly SemaphoreSlim Gate = new(1, 1); }

    readonly object _lock = new();
    readonly Dictionary<string, Account> _accounts = new();
    readonly Dictionary<string, (string User, DateTime Expires)> _access = new(), _refresh = new();
    readonly Dictionary<string, Order> _orders = new();
    readonly List<Conn> _conns = new();
    readonly JsonObject _seed = (JsonObject)JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")));
    WebApplication _app;

    public string BaseUrl { get; private set; }

    public static BackendServer Start()
    {
        var s = new BackendServer();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, 0));
        var app = s._app = builder.Build();
        app.UseWebSockets();
        s.Api("POST", "/api/auth/register", s.Register);
        s.Api("POST", "/api/auth/login", s.Login);
        s.Api("POST", "/api/auth/refresh", s.Refresh);
        s.Api("GET", "/api/game/data", s.GameData);
        s.Api("POST", "/api/payment/create-order-by-sku", s.CreateOrder);
        app.MapGet("/pay/{id}", s.PayPage);
        app.Map("/", s.Socket);
        app.StartAsync().GetAwaiter().GetResult();
        s.BaseUrl = app.Urls.First().TrimEnd('/');
        return s;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    // Test hook: marks an unpaid order paid, adds its gems to the stored gem_cnt and pushes one gem_update.
    public bool PayOrder(string orderId)
    {
        JsonObject msg;
        List<Conn> targets;
        lock (_lock)
        {
            if (!_orders.TryGetValue(orderId, out var o) || o.Paid) return false;
            o.Paid = true;
            var data = _accounts[o.Username].Data;
            data["gem_cnt"] = (long)Num(data["gem_cnt"]) + o.Gems;
            msg = new JsonObject { ["type"] = "gem_update", ["gemAmount"] = o.Gems, ["orderId"] = o.Id, ["message"] = $"Payment received: {o.Gems} gems added" };
            targets = _conns.Where(c => c.User == o.Username).ToList();
        }
        foreach (var c in targets) Push(c, msg).GetAwaiter().GetResult();
        return true;
    }

    public JsonObject GameDataOf(string username)
    {
        lock (_lock) return _accounts.TryGetValue(username, out var a) ? (JsonObject)JsonNode.Parse(a.Data.ToJsonString()) : null;
    }

    public void ExpireAccessTokens(string username)
    {
        lock (_lock)
            foreach (var t in _access.Where(p => p.Value.User == username).Select(p => p.Key).ToList())
                _access[t] = (username, DateTime.MinValue);
    }

    void Api(string method, string path, Func<HttpContext, JsonObject, (int, JsonObject)> handler) =>
        _app.MapMethods(path, new[] { method }, async (HttpContext c) =>
        {
            JsonObject body = new();
            if (method == "POST")
                try { body = await JsonNode.ParseAsync(c.Request.Body) as JsonObject; } catch (JsonException) { body = null; }
            (int code, JsonObject reply) r;
            if (body == null) r = Fail(400, "Request body must be a JSON object");
            else lock (_lock) r = handler(c, body);
            c.Response.StatusCode = r.code;
            c.Response.ContentType = "application/json";
            await c.Response.WriteAsync(r.reply.ToJsonString());
        });

    (int, JsonObject) Register(HttpContext c, JsonObject b)
    {
        string user = Str(b, "username"), email = Str(b, "email"), password = Str(b, "password");
        if (user == "" || email == "" || password == "") return Fail(400, "Username, email and password are required");
        if (_accounts.ContainsKey(user)) return Fail(409, "Username already exists");
        if (_accounts.Values.Any(a => a.Email.Equals(email, StringComparison.OrdinalIgnoreCase))) return Fail(409, "Email already registered");
        var account = _accounts[user] = new Account((_accounts.Count + 1).ToString(), user, email, password, Str(b, "avatar"), (JsonObject)_seed.DeepClone());
        return SignIn(account);
    }

    (int, JsonObject) Login(HttpContext c, JsonObject b)
    {
        string login = Str(b, "login"), password = Str(b, "password");
        if (login == "" || password == "") return Fail(400, "Login and password are required");
        var account = _accounts.Values.FirstOrDefault(a => a.Username == login || a.Email.Equals(login, StringComparison.OrdinalIgnoreCase));
        return account == null || account.Password != password ? Fail(401, "Invalid username or password") : SignIn(account);
    }

    (int, JsonObject) SignIn(Account a)
    {
        string access = NewToken(), refresh = NewToken();
        _access[access] = (a.Username, DateTime.UtcNow + AccessLife);
        _refresh[refresh] = (a.Username, DateTime.UtcNow + RefreshLife);
        return Ok(new JsonObject
        {
            ["userId"] = a.Id, ["username"] = a.Username, ["email"] = a.Email, ["avatar"] = a.Avatar,
            ["accessToken"] = access, ["refreshToken"] = refresh, ["expiresIn"] = (int)AccessLife.TotalSeconds,
            ["refreshExpiresAt"] = _refresh[refresh].Expires.ToString("O"),
        });
    }

    (int, JsonObject) Refresh(HttpContext c, JsonObject b)
    {
        if (!_refresh.TryGetValue(Str(b, "refreshToken"), out var r) || r.Expires < DateTime.UtcNow)
            return Fail(401, "Invalid or expired refresh token");
        var access = NewToken();
        _access[access] = (r.User, DateTime.UtcNow + AccessLife);
        return Ok(new JsonObject { ["accessToken"] = access, ["expiresIn"] = (int)AccessLife.TotalSeconds });
    }

    (int, JsonObject) GameData(HttpContext c, JsonObject b)
    {
        var user = UserOf(c);
        return user == null ? Fail(401, "Access token is invalid or expired") : Ok(_accounts[user].Data.DeepClone());
    }

    (int, JsonObject) CreateOrder(HttpContext c, JsonObject b)
    {
        var user = UserOf(c);
        if (user == null) return Fail(401, "Access token is invalid or expired");
        var q = Num(b["quantity"]);
        if (q < 1 || q > 10 || q != Math.Floor(q)) return Fail(400, "Quantity must be a whole number from 1 to 10");
        var sku = Str(b, "sku");
        var path = Path.Combine(ProjectRoot() ?? "", "resources/shop/shop.json");
        if (!File.Exists(path)) return Fail(500, "Shop configuration is not available");
        var pack = (JsonNode.Parse(File.ReadAllText(path))?["gem_packages"] as JsonArray)?.FirstOrDefault(p => Str(p as JsonObject, "sku") == sku);
        if (sku == "" || pack == null) return Fail(400, $"Unknown sku: {sku}");
        var order = new Order { Id = $"order_{_orders.Count + 1}_{NewToken()[..8]}", Username = user, Gems = (int)Num(pack["amount"]) * (int)q };
        _orders[order.Id] = order;
        var token = NewToken();
        return Ok(new JsonObject { ["order_id"] = order.Id, ["payment_url"] = $"{BaseUrl}/pay/{order.Id}?token={token}", ["token"] = token });
    }

    async Task PayPage(HttpContext c, string id)
    {
        string text;
        lock (_lock)
            text = _orders.TryGetValue(id, out var o)
                ? $"Order {o.Id}: {o.Gems} gems, {(o.Paid ? "paid" : "unpaid")}. Billing is not available here."
                : "Unknown order.";
        c.Response.ContentType = "text/html; charset=utf-8";
        await c.Response.WriteAsync($"<html><body><p>{WebUtility.HtmlEncode(text)}</p></body></html>");
    }

    async Task Socket(HttpContext c)
    {
        if (!c.WebSockets.IsWebSocketRequest)
        {
            c.Response.StatusCode = 400;
            await c.Response.WriteAsync(Fail(400, "WebSocket connection expected").Item2.ToJsonString());
            return;
        }
        var conn = new Conn { Ws = await c.WebSockets.AcceptWebSocketAsync() };
        var stop = _app.Lifetime.ApplicationStopping;
        lock (_lock) _conns.Add(conn);
        try
        {
            await Push(conn, new JsonObject { ["type"] = "connected" });
            var buffer = new byte[16384];
            var message = new MemoryStream();
            while (true)
            {
                var r = await conn.Ws.ReceiveAsync(buffer, stop);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    await conn.Gate.WaitAsync();
                    try { await conn.Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", stop); } finally { conn.Gate.Release(); }
                    break;
                }
                message.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                JsonObject reply;
                try
                {
                    var m = JsonNode.Parse(message.ToArray()) as JsonObject;
                    lock (_lock) reply = m == null ? null : OnMessage(conn, m);
                }
                catch (JsonException) { reply = null; }
                message.SetLength(0);
                await Push(conn, reply ?? new JsonObject { ["type"] = "error", ["message"] = "Message must be a JSON object" });
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        finally { lock (_lock) _conns.Remove(conn); }
    }

    JsonObject OnMessage(Conn conn, JsonObject m)
    {
        var type = Str(m, "type");
        switch (type)
        {
            case "ping":
                return new JsonObject { ["type"] = "pong" };
            case "auth":
                conn.User = UserOfToken(Str(m, "token"));
                return conn.User == null
                    ? new JsonObject { ["type"] = "auth", ["success"] = false, ["message"] = "Access token is invalid or expired" }
                    : new JsonObject { ["type"] = "auth", ["success"] = true, ["userId"] = _accounts[conn.User].Id, ["username"] = conn.User };
            case "get_game_data":
            case "sync_game_data":
                var reply = new JsonObject { ["type"] = type == "get_game_data" ? "game_data" : type, ["success"] = false };
                if (conn.User == null) reply["message"] = "Not authenticated";
                else if (type == "get_game_data") reply["data"] = _accounts[conn.User].Data.DeepClone();
                else if (m["gameData"] is not JsonObject incoming) reply["message"] = "gameData must be an object";
                else foreach (var (key, value) in incoming) _accounts[conn.User].Data[key] = value?.DeepClone();
                reply["success"] = !reply.ContainsKey("message");
                return reply;
            default:
                return new JsonObject { ["type"] = "error", ["message"] = $"Unknown message type: {type}" };
        }
    }

    static async Task Push(Conn c, JsonObject msg)
    {
        var bytes = Encoding.UTF8.GetBytes(msg.ToJsonString());
        await c.Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (c.Ws.State == WebSocketState.Open)
                await c.Ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
        }
        catch (WebSocketException) { }
        finally { c.Gate.Release(); }
    }

    string UserOf(HttpContext c)
    {
        var h = c.Request.Headers.Authorization.ToString();
        return h.StartsWith("Bearer ") ? UserOfToken(h[7..].Trim()) : null;
    }

    string UserOfToken(string token) => _access.TryGetValue(token, out var t) && t.Expires > DateTime.UtcNow ? t.User : null;

    static string ProjectRoot() => new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() }
        .SelectMany(d => Ancestors(new DirectoryInfo(d)))
        .FirstOrDefault(d => File.Exists(Path.Combine(d, "project.godot")));

    static IEnumerable<string> Ancestors(DirectoryInfo d) { for (; d != null; d = d.Parent) yield return d.FullName; }

    static (int, JsonObject) Ok(JsonNode data) => (200, new JsonObject { ["success"] = true, ["data"] = data });
    static (int, JsonObject) Fail(int code, string message) => (code, new JsonObject { ["success"] = false, ["message"] = message });
    static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    static string Str(JsonObject o, string key) => o?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
    static double Num(JsonNode n) =>
        n is JsonValue v && v.GetValueKind() == JsonValueKind.Number ? double.Parse(v.ToJsonString(), CultureInfo.InvariantCulture) : 0;
}
