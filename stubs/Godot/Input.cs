// Stands in for Godot's Input singleton (actions from project.godot's [input] map plus the built-in ui_* actions)
// and the input events, delivered to _Input then _UnhandledInput as Godot's viewport does.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Godot;

public static class Input
{
    static readonly Dictionary<string, long> pressedFrame = new();
    static readonly Queue<InputEvent> queue = new();
    static Dictionary<string, long[]> actionKeys;
    internal static long Frames;
    internal static bool InFrame;

    public static bool IsActionPressed(StringName action, bool exactMatch = false) => pressedFrame.ContainsKey(action);

    public static bool IsActionJustPressed(StringName action, bool exactMatch = false) =>
        pressedFrame.TryGetValue(action, out var frame) && frame == Frames;

    // Stand-in: a press made between frames counts as made in the next frame.
    public static void ActionPress(StringName action, float strength = 1f)
    {
        if (!pressedFrame.ContainsKey(action)) pressedFrame[action] = InFrame ? Frames : Frames + 1;
    }

    public static void ActionRelease(StringName action) => pressedFrame.Remove(action);

    // Stand-in: queued and delivered at the start of the next frame, as Godot's buffered input is.
    public static void ParseInputEvent(InputEvent inputEvent) => queue.Enqueue(inputEvent);

    internal static void Flush(SceneTree tree)
    {
        while (queue.Count > 0)
        {
            var e = queue.Dequeue();
            if (e is InputEventKey key)
                foreach (var action in ActionKeys().Where(a => a.Value.Contains((long)key.Keycode)).Select(a => a.Key))
                    if (key.Pressed) ActionPress(action); else ActionRelease(action);
            var nodes = tree.Nodes();
            nodes.Reverse();
            Viewport.InputHandled = false;
            foreach (var n in nodes)
                if (!Viewport.InputHandled && GodotObject.IsInstanceValid(n) && n.CanProcess()) GodotObject.Report(() => n._Input(e));
            foreach (var n in nodes)
                if (!Viewport.InputHandled && GodotObject.IsInstanceValid(n) && n.CanProcess()) GodotObject.Report(() => n._UnhandledInput(e));
        }
    }

    // Action -> key codes: Godot's built-in ui_accept/ui_select/ui_cancel, then project.godot's [input] (physical_keycode or keycode).
    static Dictionary<string, long[]> ActionKeys()
    {
        if (actionKeys != null) return actionKeys;
        actionKeys = new()
        {
            ["ui_accept"] = new[] { (long)Key.Enter, (long)Key.KpEnter, (long)Key.Space },
            ["ui_select"] = new[] { (long)Key.Space },
            ["ui_cancel"] = new[] { (long)Key.Escape },
        };
        var file = Path.Combine(ResourceLoader.ProjectRoot, "project.godot");
        if (!File.Exists(file)) return actionKeys;
        var text = File.ReadAllText(file);
        var section = Regex.Match(text, @"^\[input\]\s*$(.*?)(?=^\[|\z)", RegexOptions.Multiline | RegexOptions.Singleline).Groups[1].Value;
        foreach (Match m in Regex.Matches(section, @"^(\w+)=\{(.*?)^\}", RegexOptions.Multiline | RegexOptions.Singleline))
            actionKeys[m.Groups[1].Value] = Regex.Matches(m.Groups[2].Value, @"Object\(InputEventKey,[^)]*")
                .Select(o => Regex.Match(o.Value, @"""physical_keycode"":(\d+)").Groups[1].Value is var p && p != "0" && p != ""
                    ? long.Parse(p) : long.Parse(Regex.Match(o.Value, @"""keycode"":(\d+)").Groups[1].Value))
                .ToArray();
        return actionKeys;
    }
}

public enum Key : long
{
    Space = 32, Escape = 4194305, Enter = 4194309, KpEnter = 4194310,
    Left = 4194319, Up = 4194320, Right = 4194321, Down = 4194322,
    A = 65, D = 68, J = 74, R = 82, S = 83, W = 87,
}

public partial class InputEvent : Resource { }

public partial class InputEventFromWindow : InputEvent { }

public partial class InputEventWithModifiers : InputEventFromWindow { }

public partial class InputEventKey : InputEventWithModifiers
{
    public Key Keycode { get; set; }
    public bool Pressed { get; set; }
    public bool Echo { get; set; }
}

public partial class InputEventMouse : InputEventWithModifiers { }

public partial class InputEventMouseButton : InputEventMouse { }
