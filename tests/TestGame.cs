using Godot;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Boots the game as the host does, on one backend stand-in shared by the tests.</summary>
public abstract class TestGame : IDisposable
{
    private static BackendServer server;
    protected readonly Boot Boot;
    protected SceneTree Tree => Boot.Tree;
    protected Node Main => Boot.Main;

    protected TestGame()
    {
        server ??= BackendServer.Start();
        Boot = Boot.Start(server);
    }

    protected BackendServer Server => server;

    /// <summary>Runs frames until the condition holds; network answers arrive in real time, so it waits a bounded while.</summary>
    protected void RunUntil(Func<bool> condition, double seconds = 30)
    {
        var limit = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < limit, "condition not reached in time");
            Tree.RunFrame();
            Thread.Sleep(1);
        }
    }

    protected T Node<T>(string path) where T : class => Main.GetNode<T>(path);

    /// <summary>Registers a new account through the AuthUI form and waits until its game data has arrived.</summary>
    protected void RegisterAndSignIn(string user)
    {
        const string form = "CanvasLayer/AuthUI/CenterContainer/VBoxContainer/";
        Node<TabContainer>(form + "TabContainer").CurrentTab = 1;
        Node<LineEdit>(form + "TabContainer/Register/UsernameRow/UsernameInput").Text = user;
        Node<LineEdit>(form + "TabContainer/Register/EmailRow/EmailInput").Text = user + "@mail.example";
        Node<LineEdit>(form + "TabContainer/Register/RegPasswordRow/RegPasswordInput").Text = "secret1";
        Node<Button>(form + "ButtonContainer/RegisterButton").Click();
        RunUntil(() => GameDataManager.Instance.GetGameData() != null);
        Tree.RunSeconds(0.6);
    }

    /// <summary>Signs in with a token that only this client holds, as AuthData does after a login.</summary>
    protected void SignInWithToken()
    {
        AuthData.Instance.SetAuthData(new Godot.Collections.Dictionary { ["username"] = "tester", ["accessToken"] = "token" });
        Tree.RunSeconds(0.6);
    }

    /// <summary>Registers a new account and clicks Start Game.</summary>
    protected void StartRun(string user)
    {
        RegisterAndSignIn(user);
        Node<Button>("CanvasLayer/MainMenuUI/VBoxContainer/MenuButtons/StartGameButton").Click();
    }

    /// <summary>The texts of every Label below the node, in tree order.</summary>
    protected static IEnumerable<string> LabelTexts(Node node) =>
        node.GetChildren().SelectMany(c => (c is Label l ? new[] { l.Text } : []).Concat(LabelTexts(c)));

    public void Dispose() => Boot.Dispose();
}
