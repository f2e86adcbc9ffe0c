// Stands in for Godot's Resource, ResourceLoader (registered scene stand-ins and real res:// files, cached),
// PackedScene, Script, CSharpScript, GD and FileAccess.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Godot;

public partial class Resource : RefCounted
{
    public string ResourcePath { get; set; } = "";
    public string ResourceName { get; set; } = "";

    public string GetPath() => ResourcePath;
}

public partial class Script : Resource { }

public partial class CSharpScript : Script { }

public partial class PackedScene : Resource
{
    public enum GenEditState { Disabled }

    internal Func<Node> Build;

    public Node Instantiate(GenEditState editState = GenEditState.Disabled)
    {
        var node = Build();
        node.SceneFilePath = ResourcePath;
        return node;
    }

    public T Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class => (T)(object)Instantiate(editState);
}

public static class ResourceLoader
{
    public enum CacheMode { Reuse = 1 }

    static readonly Dictionary<string, Func<Node>> scenes = new();
    static readonly Dictionary<string, Resource> cache = new();

    // Stand-in: the folder holding project.godot, found from the working directory or the program's folder.
    public static string ProjectRoot { get; set; } = FindProjectRoot();

    static string FindProjectRoot()
    {
        foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
            for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "project.godot"))) return d.FullName;
        return Directory.GetCurrentDirectory();
    }

    // Stand-in: a PackedScene at resPath whose Instantiate() calls build.
    public static void RegisterScene(string resPath, Func<Node> build)
    {
        scenes[resPath] = build;
        cache.Remove(resPath);
    }

    public static bool Exists(string path, string typeHint = "") =>
        cache.ContainsKey(path) || scenes.ContainsKey(path) || File.Exists(Globalize(path));

    /// <summary>
    /// typeHint and cacheMode are ignored and every load goes through the cache, unlike Godot,
    /// where other cache modes bypass or replace the cached copy.
    /// </summary>
    public static T Load<T>(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class => (T)(object)Load(path);

    internal static Resource Load(string path)
    {
        if (cache.TryGetValue(path, out var cached)) return cached;
        string file = Globalize(path);
        Resource res = scenes.TryGetValue(path, out var build) ? new PackedScene { Build = build }
            : !File.Exists(file) ? null
            : Path.GetExtension(file).ToLowerInvariant() switch
            {
                ".png" => ReadPng(file),
                ".wav" => new AudioStream(SoundLength(File.ReadAllBytes(file))),
                ".ogg" => new AudioStreamOggVorbis(SoundLength(File.ReadAllBytes(file))),
                ".tres" => ReadTres(file),
                ".cs" => new CSharpScript(),
                _ => null,
            };
        if (res == null) { GD.PrintErr($"ERROR: Failed loading resource: {path}."); return null; }
        res.ResourcePath = path;
        return cache[path] = res;
    }

    internal static Resource Cached(string path, Func<Resource> make) => cache.TryGetValue(path, out var r) ? r : cache[path] = make();

    internal static string Globalize(string path) => path.StartsWith("res://") ? Path.Combine(ProjectRoot, path[6..]) : path;

    static Texture2D ReadPng(string file)
    {
        var b = new byte[24];
        using (var f = File.OpenRead(file)) f.ReadExactly(b);
        int Be(int at) => b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];
        // Unlike Godot, which loads the imported texture, this reads the PNG file itself and keeps
        // only the width and height from its header.
        return new Texture2D(Be(16), Be(20));
    }

    // Seconds of sound in a RIFF WAVE (data size / byte rate) or an Ogg Vorbis file (last granule / sample rate).
    static double SoundLength(byte[] b)
    {
        int Find(string tag, int from) => b.AsSpan(from).IndexOf(Encoding.ASCII.GetBytes(tag)) is var n && n >= 0 ? from + n : -1;
        if (Find("RIFF", 0) == 0)
        {
            int fmt = Find("fmt ", 12), data = Find("data", 12);
            return fmt < 0 || data < 0 ? 0 : (double)BitConverter.ToUInt32(b, data + 4) / BitConverter.ToUInt32(b, fmt + 16);
        }
        int head = Find("\u0001vorbis", 0), last = b.AsSpan().LastIndexOf("OggS"u8);
        return head < 0 || last < 0 ? 0 : (double)BitConverter.ToInt64(b, last + 6) / BitConverter.ToUInt32(b, head + 12);
    }

    // A Godot text resource: [ext_resource]s, [sub_resource]s and the [resource], whose "script" picks the C# class.
    static Resource ReadTres(string file)
    {
        var ext = new Dictionary<string, Resource>();
        var sub = new Dictionary<string, Resource>();
        Resource current = null;
        string subId = null;
        var lines = File.ReadAllLines(file);
        for (int n = 0; n < lines.Length; n++)
        {
            var line = lines[n].Trim();
            if (line == "" || line.StartsWith(';')) continue;
            if (line.StartsWith('['))
            {
                var attrs = Regex.Matches(line, @"(\w+)=(""[^""]*""|[^\s\]]+)").ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value.Trim('"'));
                var tag = Regex.Match(line, @"^\[(\w+)").Groups[1].Value;
                subId = tag == "sub_resource" ? attrs["id"] : null;
                if (tag == "ext_resource") ext[attrs["id"]] = Load(attrs["path"]);
                else if (subId != null) sub[subId] = current = Create(attrs.GetValueOrDefault("type"));
                else if (tag == "gd_resource") current = Create(attrs.GetValueOrDefault("script_class") ?? attrs.GetValueOrDefault("type"));
                else if (tag == "resource") current = Create(null, current);
                continue;
            }
            int eq = line.IndexOf('=');
            if (eq < 0 || current == null) continue;
            var key = line[..eq].Trim();
            var text = line[(eq + 1)..];
            while (Depth(text) > 0 && n + 1 < lines.Length) text += "\n" + lines[++n];
            // Keys with a slash are dropped here, while Godot applies them as property paths, such
            // as metadata entries.
            if (key.Contains('/')) continue;
            var value = new ValueReader(text, false, (word, args) => word switch
            {
                "ExtResource" => ext.GetValueOrDefault(args[0].AsString()),
                "SubResource" => sub.GetValueOrDefault(args[0].AsString()),
                _ => default,
            }).ReadAll();
            if (key == "script")
            {
                var cls = Path.GetFileNameWithoutExtension((value.AsGodotObject() as Resource)?.ResourcePath ?? "");
                if (current.GetType().Name != cls) current = Create(cls, current);
                if (subId != null) sub[subId] = current;
            }
            else GodotObject.SetMember(current, key, value);
        }
        return current;
    }

    static int Depth(string text)
    {
        int depth = 0;
        bool str = false;
        for (int k = 0; k < text.Length; k++)
        {
            char c = text[k];
            if (str) { if (c == '\\') k++; else if (c == '"') str = false; }
            else if (c == '"') str = true;
            else if (c is '{' or '[' or '(') depth++;
            else if (c is '}' or ']' or ')') depth--;
        }
        return depth;
    }

    // An instance of the Resource class with that name (a script class of any loaded assembly, or an engine class).
    static Resource Create(string className, Resource fallback = null)
    {
        var type = className == null ? null : AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(a => { try { return a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
            .FirstOrDefault(t => t.Name == className && typeof(Resource).IsAssignableFrom(t) && !t.IsAbstract);
        return type != null ? (Resource)Activator.CreateInstance(type) : fallback ?? new Resource();
    }
}

public static class GD
{
    static readonly Random random = new();

    public static void Print(string what) => Console.WriteLine(what);
    public static void PrintErr(string what) => Console.Error.WriteLine(what);
    public static float Randf() => random.NextSingle();
    public static double RandRange(double from, double to) => from + random.NextDouble() * (to - from);
    public static int RandRange(int from, int to) => random.Next(Math.Min(from, to), Math.Max(from, to) + 1);
    public static Resource Load(string path) => ResourceLoader.Load(path);
    public static T Load<T>(string path) where T : class => ResourceLoader.Load<T>(path);
}

public partial class FileAccess : RefCounted
{
    public enum ModeFlags { Read = 1 }

    string file;

    public static bool FileExists(string path) => File.Exists(ResourceLoader.Globalize(path));

    public static FileAccess Open(string path, ModeFlags flags) => FileExists(path) ? new FileAccess { file = ResourceLoader.Globalize(path) } : null;

    /// <summary>
    /// skipCr is ignored, so carriage returns stay in the text, unlike Godot, which drops them when
    /// it is true.
    /// </summary>
    public string GetAsText(bool skipCr = false) => File.ReadAllText(file);
}
