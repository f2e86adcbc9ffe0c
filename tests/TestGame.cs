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
    protected void RunUntil(Func<bool> condition, double seconds = 10)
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

    public void Dispose() => Boot.Dispose();
}
