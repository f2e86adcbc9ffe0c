// Stands in for Godot's main loop: SceneTree (frames, groups, timers, tweens, deferred calls, frees,
// scene changes), SceneTreeTimer, MainLoop, Viewport, Window, Timer and Time (a clock that frames advance).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class MainLoop : GodotObject { }

public partial class SceneTree : MainLoop
{
    static readonly ConcurrentQueue<Action> posted = new();
    readonly List<(GodotObject Target, Action Call)> deferred = new();
    readonly List<Node> deleteQueue = new();
    readonly List<SceneTreeTimer> timers = new();
    readonly List<Tween> tweens = new();

    // Stand-in: the tree made last; frames run on it.
    public static SceneTree Current { get; private set; }
    public Window Root { get; } = new() { Name = "root" };
    public Node CurrentScene { get; set; }
    public bool QuitRequested { get; private set; }
    internal double PhysicsDelta { get; private set; } = 1.0 / 60;

    public SceneTree()
    {
        Current = this;
        Root.EnterAsRoot(this);
    }

    // Stand-in: runs an action at the start of the next frame; any thread may call it.
    public static void Post(Action action) => posted.Enqueue(action);

    internal static void Defer(GodotObject target, Action call)
    {
        if (Current == null) Report(call);
        else Current.deferred.Add((target, call));
    }

    // Stand-in: one frame in Godot's order; the clock advances by delta.
    public void RunFrame(double delta = 1.0 / 60)
    {
        Current = this;
        PhysicsDelta = delta;
        Time.Clock += delta;
        Input.Frames++;
        Input.InFrame = true;
        try
        {
            while (posted.TryDequeue(out var action)) Report(action);
            Input.Flush(this);
            // Physics runs exactly once per frame with the frame's delta here; Godot steps physics
            // at a fixed tick rate of its own, so one frame may hold none or several physics
            // steps.
            foreach (var n in Nodes()) if (n.physicsProcessing && Alive(n)) Report(() => n._PhysicsProcess(delta));
            Area2D.Step(this);
            foreach (var n in Nodes())
            {
                if (Alive(n)) n.ProcessInternal(delta);
                if (n.processing && Alive(n)) Report(() => n._Process(delta));
            }
            foreach (var t in timers.ToArray())
            {
                if ((t.TimeLeft -= delta) > 0) continue;
                timers.Remove(t);
                t.EmitSignal(SceneTreeTimer.SignalName.Timeout);
            }
            foreach (var t in tweens.ToArray()) if (!t.Step(delta)) tweens.Remove(t);
            FlushDeferred();
            foreach (var n in deleteQueue.ToArray()) if (IsInstanceValid(n)) n.FreeObject();
            deleteQueue.Clear();
        }
        finally { Input.InFrame = false; }
    }

    // Stand-in: runs frames of 1/60 s for the given time.
    public void RunSeconds(double seconds)
    {
        for (int i = (int)Math.Round(seconds * 60); i > 0; i--) RunFrame();
    }

    void FlushDeferred()
    {
        for (int i = 0; i < deferred.Count; i++)
            if (IsInstanceValid(deferred[i].Target)) Report(deferred[i].Call);
        deferred.Clear();
    }

    static bool Alive(Node n) => IsInstanceValid(n) && n.CanProcess();

    // Every node of the tree, in tree order.
    internal List<Node> Nodes()
    {
        var list = new List<Node>();
        Root.Collect(list);
        return list;
    }

    internal void QueueDelete(Node node) => deleteQueue.Add(node);

    internal Tween AddTween(Tween tween)
    {
        tweens.Add(tween);
        return tween;
    }

    /// <summary>
    /// processAlways, processInPhysics and ignoreTimeScale are ignored here, so every timer ticks
    /// in the frame step; in Godot they choose whether the timer runs while the tree is paused,
    /// ticks in the physics step and follows the time scale.
    /// </summary>
    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        var timer = new SceneTreeTimer { TimeLeft = timeSec };
        timers.Add(timer);
        return timer;
    }

    public Collections.Array<Node> GetNodesInGroup(StringName group)
    {
        var result = new Collections.Array<Node>();
        foreach (var n in Nodes()) if (n.IsInGroup(group)) result.Add(n);
        return result;
    }

    public Node GetFirstNodeInGroup(StringName group) => Nodes().FirstOrDefault(n => n.IsInGroup(group));

    public void CallGroup(StringName group, StringName method, params Variant[] args)
    {
        foreach (var n in GetNodesInGroup(group)) if (n.HasMethod(method)) n.Call(method, args);
    }

    /// <summary>
    /// The exit code is dropped and nothing ends here, since the host only reads QuitRequested;
    /// Godot's quit ends the main loop and exits the process with that code.
    /// </summary>
    public void Quit(int exitCode = 0) => QuitRequested = true;

    // The current scene leaves the tree now; the new one is added at the end of the frame (Godot 4.4).
    public Error ChangeSceneToFile(string path)
    {
        var scene = ResourceLoader.Exists(path) ? ResourceLoader.Load<PackedScene>(path) : null;
        if (scene == null) { GD.PrintErr($"ERROR: Cannot change scene: \"{path}\" can't be loaded."); return Error.Failed; }
        var old = CurrentScene;
        if (old != null)
        {
            old.GetParent()?.RemoveChild(old);
            old.QueueFree();
        }
        CurrentScene = null;
        Defer(this, () =>
        {
            var node = scene.Instantiate();
            Root.AddChild(node);
            CurrentScene = node;
        });
        return Error.Ok;
    }

    public Error ReloadCurrentScene() =>
        CurrentScene == null ? Error.Failed : ChangeSceneToFile(CurrentScene.SceneFilePath);
}

public partial class SceneTreeTimer : RefCounted
{
    [Signal] public delegate void TimeoutEventHandler();

    internal double TimeLeft;
}

public partial class Viewport : Node
{
    internal static bool InputHandled;
    World2D world;

    public void SetInputAsHandled() => InputHandled = true;

    public World2D GetWorld2D()
    {
        var root = GetTree()?.Root ?? this;
        return root.world ??= new World2D();
    }
}

public partial class Window : Viewport
{
    public bool Visible { get; set; } = true;

    public void PopupCentered(Vector2I? minsize = null) => Visible = true;
}

public partial class Timer : Node
{
    [Signal] public delegate void TimeoutEventHandler();

    double timeLeft;
    bool running;

    public double WaitTime { get; set; } = 1.0;
    public bool OneShot { get; set; }
    public bool Autostart { get; set; }
    public bool Paused { get; set; }

    public void Start(double timeSec = -1)
    {
        if (!IsInsideTree) { GD.PrintErr("ERROR: Unable to start the timer because it's not inside the scene tree. Either add it or set autostart to true."); return; }
        if (timeSec > 0) WaitTime = timeSec;
        timeLeft = WaitTime;
        running = true;
    }

    public void Stop() => running = false;

    internal override void OnReady()
    {
        if (!Autostart) return;
        Start();
        Autostart = false;
    }

    internal override void ProcessInternal(double delta)
    {
        if (!running || Paused || (timeLeft -= delta) >= 0) return;
        if (OneShot) running = false;
        else timeLeft += WaitTime;
        EmitSignal(SignalName.Timeout);
    }
}

public static class Time
{
    static readonly double start = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    // Stand-in: seconds of frames run so far.
    public static double Clock { get; internal set; }

    /// <summary>
    /// This counts simulated frame time only; Godot's GetTicksMsec returns real milliseconds since
    /// the engine started.
    /// </summary>
    public static ulong GetTicksMsec() => (ulong)(Clock * 1000);
    public static double GetUnixTimeFromSystem() => start + Clock;
}
