// Stand-in for Godot's runner: what Godot does when it opens project.godot. It starts the backend
// stand-in, creates the [autoload] list under /root, builds the main scene and makes it current.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Godot;

public sealed class Boot : IDisposable
{
    public SceneTree Tree { get; private set; }
    public Node Main { get; private set; }
    public BackendServer Server { get; private set; }
    private bool ownsServer;

    /// <summary>Boots the game; a given server is shared, otherwise one is started and owned.</summary>
    public static Boot Start(BackendServer server = null)
    {
        ResetStatics();
        Directory.SetCurrentDirectory(ResourceLoader.ProjectRoot = ProjectRoot());
        var boot = new Boot { Server = server ?? BackendServer.Start(), ownsServer = server == null };
        NetworkSettings.ExampleHostsTo = boot.Server.BaseUrl;
        boot.Tree = new SceneTree();
        MainScenes.RegisterAll();
        var gameTypes = typeof(MainScenes).Assembly;
        string project = File.ReadAllText(Path.Combine(ResourceLoader.ProjectRoot, "project.godot"));
        string autoloads = Regex.Match(project, @"\[autoload\]([^\[]*)").Groups[1].Value;
        foreach (Match m in Regex.Matches(autoloads, "^(\\w+)=\"\\*res://(?:.*/)?(\\w+)\\.cs\"", RegexOptions.Multiline))
        {
            var node = (Node)Activator.CreateInstance(gameTypes.GetType(m.Groups[2].Value, true));
            node.Name = m.Groups[1].Value;
            boot.Tree.Root.AddChild(node);
        }
        boot.Main = MainScenes.BuildMain();
        boot.Tree.CurrentScene = boot.Main;
        boot.Tree.Root.AddChild(boot.Main);
        boot.Tree.RunFrame();
        return boot;
    }

    /// <summary>The folder of project.godot, wherever the build output lies.</summary>
    private static string ProjectRoot([CallerFilePath] string bootFile = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(bootFile), "../.."));

    /// <summary>The scripts' static Instance fields outlive a game; a new boot starts without them.</summary>
    private static void ResetStatics()
    {
        foreach (var type in typeof(MainScenes).Assembly.GetTypes())
            foreach (var field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                if (!field.IsInitOnly && !field.IsLiteral && typeof(GodotObject).IsAssignableFrom(field.FieldType))
                    field.SetValue(null, null);
    }

    /// <summary>Presses and releases a key, a frame each, as a user's key stroke.</summary>
    public void PressKey(Key key)
    {
        Input.ParseInputEvent(new InputEventKey { Keycode = key, Pressed = true });
        Tree.RunFrame();
        Input.ParseInputEvent(new InputEventKey { Keycode = key, Pressed = false });
        Tree.RunFrame();
    }

    public void Dispose()
    {
        if (ownsServer) Server.DisposeAsync().AsTask().Wait();
    }
}
