// Part of the stand-in for Godot's C# API: textures, audio streams and players, AudioServer, DisplayServer and OS.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Godot;

public partial class Texture : Resource { }

public partial class Texture2D : Texture
{
    readonly int width, height;

    // Stand-in: the loader passes a PNG's size.
    public Texture2D(int width = 0, int height = 0) { this.width = width; this.height = height; }

    public virtual Vector2 GetSize() => new(width, height);
    public int GetWidth() => (int)GetSize().X;
    public int GetHeight() => (int)GetSize().Y;
}

public partial class AtlasTexture : Texture2D
{
    public Texture2D Atlas { get; set; }
    public Rect2 Region { get; set; }

    public override Vector2 GetSize() => Region.Size != Vector2.Zero ? Region.Size : Atlas?.GetSize() ?? Vector2.Zero;
}

public partial class AudioStream : Resource
{
    readonly double length;
    private protected bool? loops;

    // Stand-in: the loader passes the sound's length in seconds.
    internal AudioStream(double length = 0) => this.length = length;

    // Stand-in: Godot's Ogg/MP3 import option "loop" (off by default), read from the file's .import [params].
    internal bool Loops => loops ??= ResourcePath != "" && File.Exists(ImportFile)
        && Regex.IsMatch(File.ReadAllText(ImportFile), @"^loop=true\s*$", RegexOptions.Multiline);

    string ImportFile => ResourceLoader.Globalize(ResourcePath) + ".import";

    // Stand-in: moves a playback on; false once a stream that does not loop has reached its end.
    internal bool Advance(ref double position, double delta) => (position += delta) < length || Loops;
}

public partial class AudioStreamOggVorbis : AudioStream
{
    internal AudioStreamOggVorbis(double length) : base(length) { }

    // The import option "loop" gives the resource's starting value, as Godot's importer does.
    public bool Loop { get => Loops; set => loops = value; }
}

public partial class AudioStreamPlayer : Node
{
    AudioStream stream;
    double position;

    // Setting a stream stops the playback, as Godot does.
    public AudioStream Stream { get => stream; set { stream = value; Playing = false; } }
    public float VolumeDb { get; set; }
    public StringName Bus { get; set; } = "Master";
    public bool Playing { get; private set; }

    public void Play(float fromPosition = 0f) => (Playing, position) = (stream != null, fromPosition);
    public void Stop() => Playing = false;

    // Stand-in: the stream plays on the frame clock while the node can process.
    internal override void ProcessInternal(double delta)
    {
        if (!Playing || stream.Advance(ref position, delta)) return;
        Playing = false;
    }
}

public partial class AudioStreamPlayer2D : Node2D
{
    [Signal] public delegate void FinishedEventHandler();

    AudioStream stream;
    double position;

    public AudioStream Stream { get => stream; set { stream = value; Playing = false; } }
    public float VolumeDb { get; set; }
    public float PitchScale { get; set; } = 1f;
    public float MaxDistance { get; set; } = 2000f;
    public float Attenuation { get; set; } = 1f;
    public StringName Bus { get; set; } = "Master";
    public bool Playing { get; private set; }

    public void Play(float fromPosition = 0f) => (Playing, position) = (stream != null, fromPosition);
    public void Stop() => Playing = false;

    // As AudioStreamPlayer's, and Finished is emitted at the end; the pitch scales the playback speed.
    internal override void ProcessInternal(double delta)
    {
        if (!Playing || stream.Advance(ref position, delta * PitchScale)) return;
        Playing = false;
        EmitSignal(SignalName.Finished);
    }
}

public static partial class AudioServer
{
    static List<(string Name, float VolumeDb)> buses;

    // Master, then the buses of res://default_bus_layout.tres when the project has one.
    static List<(string Name, float VolumeDb)> Buses()
    {
        if (buses != null) return buses;
        buses = new() { ("Master", 0f) };
        string path = Path.Combine(ResourceLoader.ProjectRoot, "default_bus_layout.tres");
        if (!File.Exists(path)) return buses;
        foreach (Match m in Regex.Matches(File.ReadAllText(path), @"^bus/(\d+)/(name|volume_db)\s*=\s*&?""?([^""\r\n]*)""?", RegexOptions.Multiline))
        {
            int i = int.Parse(m.Groups[1].Value);
            while (buses.Count <= i) buses.Add(("", 0f));
            buses[i] = m.Groups[2].Value == "name"
                ? (m.Groups[3].Value, buses[i].VolumeDb)
                : (buses[i].Name, float.Parse(m.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture));
        }
        return buses;
    }

    public static int GetBusIndex(StringName busName) => Buses().FindIndex(b => b.Name == busName.ToString());

    public static void SetBusVolumeDb(int busIdx, float volumeDb)
    {
        if (busIdx < 0 || busIdx >= Buses().Count) { GD.PrintErr($"AudioServer: no bus {busIdx}"); return; }
        buses[busIdx] = (buses[busIdx].Name, volumeDb);
    }

    public static float GetBusVolumeDb(int busIdx) => busIdx >= 0 && busIdx < Buses().Count ? buses[busIdx].VolumeDb : 0f;
}

public static partial class DisplayServer
{
    public enum WindowMode { Windowed = 0, Fullscreen = 3 }

    static WindowMode mode;

    public static void WindowSetMode(WindowMode mode, int windowId = 0) => DisplayServer.mode = mode;
    public static WindowMode WindowGetMode(int windowId = 0) => mode;
}

public static partial class OS
{
    // Stand-in: the URLs ShellOpen was given, in order.
    public static List<string> OpenedUrls { get; } = new();

    public static Error ShellOpen(string uri)
    {
        GD.Print($"OS.ShellOpen: {uri}");
        OpenedUrls.Add(uri);
        return Error.Ok;
    }
}
