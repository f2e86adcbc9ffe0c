// Stand-in for Godot's runner: boots the game (Boot) and takes one typed command a line:
// show, click PATH, type PATH TEXT, set PATH PROPERTY VALUE, key NAME, hold ACTION SECONDS,
// wait SECONDS, restart (quit and start the game again on the same backend stand-in), quit. Between commands
// the game stands still.
using System.Diagnostics;
using System.Globalization;
using Godot;

using var first = Boot.Start();
var boot = first;
var tree = boot.Tree;
Console.WriteLine($"Backend stand-in at {boot.Server.BaseUrl}. Commands: show, click, type, set, key, hold, wait, restart, quit");
string line;
while (!tree.QuitRequested && (line = Console.ReadLine()) != null)
{
    var words = line.Trim().Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    try
    {
        switch (words[0])
        {
            case "show": Show(boot.Main, ""); break;
            case "click":
                var button = boot.Main.GetNode<Button>(words[1]);
                if (button.IsVisibleInTree()) button.Click(); else Console.WriteLine($"{words[1]} is not visible");
                tree.RunFrame();
                break;
            // Setting Text this way does not emit text_changed here, just as in Godot, where only
            // real typing sends it, so a script listening for that signal sees nothing.
            case "type": boot.Main.GetNode<LineEdit>(words[1]).Text = line.Trim().Split(' ', 3)[2]; tree.RunFrame(); break;
            case "set": boot.Main.GetNode(words[1]).Set(words[2], ParseValue(words[3])); tree.RunFrame(); break;
            case "key": boot.PressKey(Enum.Parse<Godot.Key>(words[1], true)); break;
            case "hold":
                Input.ActionPress(words[1]);
                RunRealTime(double.Parse(words[2], CultureInfo.InvariantCulture));
                Input.ActionRelease(words[1]);
                tree.RunFrame();
                break;
            case "wait": RunRealTime(double.Parse(words[1], CultureInfo.InvariantCulture)); break;
            case "restart": boot = Boot.Start(first.Server); tree = boot.Tree; break;
            case "quit": return;
            default: Console.WriteLine($"unknown command: {words[0]}"); break;
        }
    }
    catch (Exception e) when (e is IndexOutOfRangeException or FormatException or NullReferenceException or InvalidCastException or ArgumentException)
    {
        Console.WriteLine($"cannot do '{line}': {e.Message}");
    }
}

void RunRealTime(double seconds)
{
    var clock = Stopwatch.StartNew();
    for (int frame = 1; frame <= seconds * 60; frame++)
    {
        tree.RunFrame();
        Thread.Sleep(Math.Max(0, (int)(frame * 1000 / 60.0 - clock.ElapsedMilliseconds)));
    }
}

static Variant ParseValue(string text)
{
    if (bool.TryParse(text, out bool b)) return b;
    if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) return i;
    if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
    return text;
}

static void Show(Node node, string path)
{
    if (node is CanvasItem item && !item.Visible || node is CanvasLayer layer && !layer.Visible) return;
    if (node is Window window && path != "" && !window.Visible) return;
    switch (node)
    {
        case Button button: Console.WriteLine($"{path}: Button \"{button.Text}\"{(button.Disabled ? " [disabled]" : "")}"); break;
        case Label label: Console.WriteLine($"{path}: Label \"{label.Text}\""); break;
        case LineEdit edit: Console.WriteLine($"{path}: LineEdit \"{edit.Text}\""); break;
        case AcceptDialog dialog: Console.WriteLine($"{path}: Dialog \"{dialog.DialogText}\""); break;
    }
    foreach (var child in node.GetChildren()) Show(child, path == "" ? child.Name.ToString() : $"{path}/{child.Name}");
}
