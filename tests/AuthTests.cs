/*
 * Drives the sign-in form through its node paths under AuthUI and checks the results in AuthData,
 * GameDataManager, WebSocketClient and the in-memory backend's stored accounts. Each test has its
 * own username, so accounts never clash with ones the backend already holds. SignedIn posts the
 * registration straight to the backend over HTTP, skipping the form, and then logs in through the
 * form. The waiting helpers come from TestGame.
 */
using Godot;
using Xunit;

/// <summary>Sign-in and the game data link against the backend stand-in: register, log in, token refresh, sync.</summary>
public class AuthTests : TestGame
{
    private const string Form = "CanvasLayer/AuthUI/CenterContainer/VBoxContainer/";
    /// <summary>
    /// xUnit builds a new test-class instance for each test, so every test gets a fresh "u" plus
    /// ten hex digits. The backend's Register answers 409 to a repeated username or email, and
    /// CreateAccount derives the email from this name too.
    /// </summary>
    private readonly string user = "u" + Guid.NewGuid().ToString("N")[..10];

    private void Type(string row, string text) => Node<LineEdit>(Form + "TabContainer/" + row).Text = text;
    private AcceptDialog Dialog => Node<AcceptDialog>("CanvasLayer/AuthUI/MessageDialog");

    private void Register(string email)
    {
        Node<TabContainer>(Form + "TabContainer").CurrentTab = 1;
        Type("Register/UsernameRow/UsernameInput", user);
        Type("Register/EmailRow/EmailInput", email);
        Type("Register/RegPasswordRow/RegPasswordInput", "secret1");
        Node<Button>(Form + "ButtonContainer/RegisterButton").Click();
    }

    private void LogIn(string password)
    {
        Type("Login/LoginRow/LoginInput", user);
        Type("Login/PasswordRow/PasswordInput", password);
        Node<Button>(Form + "ButtonContainer/LoginButton").Click();
    }

    private void CreateAccount()
    {
        using var http = new System.Net.Http.HttpClient();
        // The $$ raw string keeps single braces as literal JSON, so only the doubled {{user}} is
        // interpolated.
        var body = $$"""{"username":"{{user}}","email":"{{user}}@mail.example","password":"secret1","avatar":""}""";
        // Result blocks until the reply arrives, and EnsureSuccessStatusCode throws on any error
        // status, such as a 409 for a duplicate account.
        http.PostAsync(Server.BaseUrl + "/api/auth/register", new System.Net.Http.StringContent(body)).Result.EnsureSuccessStatusCode();
    }

    private void SignedIn()
    {
        CreateAccount();
        LogIn("secret1");
        // Loaded game data is the last step of sign-in, so everything the tests assert afterwards
        // is already in place.
        RunUntil(() => GameDataManager.Instance.GetGameData() != null);
    }

    [Fact]
    public void RegisterRefusesAnInvalidEmailOrEmptyFieldThenCreatesTheAccount()
    {
        // Username and password are filled but the email is empty, so the form must stop at its
        // required-fields check.
        Register("");
        Tree.RunFrame();
        Assert.Equal("Please fill in all registration information!", Dialog.DialogText);
        Register("not-an-email");
        Tree.RunFrame();
        Assert.Equal("Please enter a valid email address!", Dialog.DialogText);
        // The form's HTTPRequest still being Disconnected shows that neither rejected attempt sent
        // a request.
        Assert.Equal(Godot.HttpClient.Status.Disconnected, Node<HttpRequest>("CanvasLayer/AuthUI/HTTPRequest").GetHttpClientStatus());

        Register(user + "@mail.example");
        RunUntil(() => AuthData.Instance.Username == user);
        // GameDataOf gives null for an unknown username, so a non-null result proves the account
        // exists on the server.
        Assert.NotNull(Server.GameDataOf(user));
    }

    [Fact]
    public void LogInStoresTokensLoadsTheAccountsDataAndShowsTheMainMenu()
    {
        SignedIn();
        Assert.NotEqual("", AuthData.Instance.RefreshToken);
        Assert.True(WebSocketClient.Instance.IsAuthenticated());
        var data = GameDataManager.Instance;
        // A new account's data is a clone of the backend's seed, so these expected values must
        // match that seed file.
        Assert.Equal(100, data.GetGemCount());
        Assert.True(data.IsWeaponOwned("gun_basic"));
        Assert.Equal(6, data.GetAttributes().Count);
        Assert.Equal(0.5, data.GetSystemSettings()["musicVolume"].AsDouble());
        Tree.RunSeconds(0.5);
        Assert.True(Node<Control>("CanvasLayer/MainMenuUI").Visible);
        Assert.False(Node<Control>("CanvasLayer/AuthUI").Visible);
    }

    [Fact]
    public void WrongPasswordShowsTheServersMessage()
    {
        CreateAccount();
        LogIn("wrong");
        RunUntil(() => Dialog.Visible);
        // The client adds its "Failed: " prefix to the message from the backend's 401 reply.
        Assert.Equal("Failed: Invalid username or password", Dialog.DialogText);
        Assert.False(AuthData.Instance.IsLoggedIn());
    }

    [Fact]
    public void ExpiredAccessTokenIsRefreshedAndTheClientAuthenticatesAgain()
    {
        SignedIn();
        var client = WebSocketClient.Instance;
        string oldToken = AuthData.Instance.AccessToken;
        // This expires only the user's access tokens. The refresh token stays valid, so
        // authenticating again after the reconnect requires a token refresh.
        Server.ExpireAccessTokens(user);
        client.Disconnect();
        client.Connect();
        RunUntil(() => AuthData.Instance.AccessToken != oldToken && client.IsAuthenticated());
    }

    [Fact]
    public void GemCountSyncReachesTheServersStoredData()
    {
        SignedIn();
        GameDataManager.Instance.UpdateGemCount(150);
        WebSocketClient.Instance.SyncGameDataToServer();
        // sync_game_data copies each top-level key of gameData into the stored data. The cast
        // requires gem_cnt to arrive as a number.
        RunUntil(() => (int)Server.GameDataOf(user)["gem_cnt"] == 150);
    }

    [Fact]
    public void AConnectionRejectedBeforeOpenIsTriedAgain()
    {
        SignedIn();
        var client = WebSocketClient.Instance;
        string url = client.ServerUrl;
        client.Disconnect();
        client.ServerUrl = url + "/missing"; // the server rejects the handshake
        client.Connect();
        RunUntil(() => client.GetConnectionStatus() == "Disconnected", 10);
        // The URL is restored only after the client has reached Disconnected, so the later
        // authentication shows it retried without another Connect call.
        client.ServerUrl = url;
        RunUntil(() => client.IsAuthenticated(), 10);
    }

    [Fact]
    public void ARefreshRequestThatCannotStartFailsAndTheNextRefreshCanStart()
    {
        var auth = AuthData.Instance;
        // Placeholder tokens are enough here, because the test checks only whether a refresh
        // request can start, not what the server answers.
        auth.SetAuthData(new Godot.Collections.Dictionary { ["accessToken"] = "a", ["refreshToken"] = "r", ["refreshExpiresAt"] = "2099-01-01T00:00:00Z" });
        string url = auth.Get("BaseUrl").AsString(), failure = null;
        auth.TokenRefreshFailed += error => failure = error;
        auth.Set("BaseUrl", "api.game-server.example/api/auth"); // no scheme: HttpRequest refuses the URL
        Assert.False(auth.RefreshAccessToken());
        // The failure must be signalled before RefreshAccessToken returns, since it is checked
        // immediately afterwards.
        Assert.NotNull(failure);
        auth.Set("BaseUrl", url);
        // A true result shows that the failed attempt left nothing that blocks the next refresh.
        Assert.True(auth.RefreshAccessToken());
    }
}
