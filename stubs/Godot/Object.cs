// Stands in for Godot's object model: GodotObject (calls, properties and signals by name), RefCounted,
// Callable, StringName and NodePath.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Godot;

public partial class GodotObject : IDisposable
{
    const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
    static readonly ConcurrentDictionary<(Type, string, int), MethodInfo> methods = new();
    static readonly ConcurrentDictionary<(Type, string), MemberInfo> members = new();
    static readonly ConcurrentDictionary<(Type, string), bool> declaredSignals = new();
    static ulong lastId = 1000;

    ulong id = ++lastId;
    Dictionary<string, List<Callable>> signals = new();
    Variant script;
    bool hasScript;
    internal bool freed, queued;

    protected void AddSignalHandler(StringName signal, Delegate handler) => Connect(signal, new Callable(handler));
    protected void RemoveSignalHandler(StringName signal, Delegate handler) => Disconnect(signal, new Callable(handler));

    public Variant Call(StringName method, params Variant[] args)
    {
        // A freed object's C# wrapper is disposed in Godot 4.4, so calls through it throw.
        if (freed) throw new ObjectDisposedException(GetType().Name);
        var m = FindMethod(GetType(), method, args.Length);
        if (m != null) return Invoke(m.GetParameters(), v => m.Invoke(this, v), args);
        var p = method.ToString();
        if ((p.StartsWith("set_") && args.Length == 1 || p.StartsWith("get_") && args.Length == 0) && FindMember(GetType(), p[4..]) != null)
        {
            if (args.Length == 0) return Get(p[4..]);
            Set(p[4..], args[0]);
            return default;
        }
        GD.PrintErr($"ERROR: Invalid call. Nonexistent function '{method}' in base '{GetType().Name}'.");
        return default;
    }

    public Variant CallDeferred(StringName method, params Variant[] args)
    {
        SceneTree.Defer(this, () => Call(method, args));
        return default;
    }

    public bool HasMethod(StringName method) => FindMethod(GetType(), method, -1) != null;

    public void Set(StringName property, Variant value)
    {
        var parts = property.ToString().Split(':');
        if (parts.Length == 1) { SetMember(this, parts[0], value); return; }
        var outer = GetMember(this, parts[0]);
        object boxed = outer.Value;
        if (boxed == null || !SetMember(boxed, parts[1], value)) return;
        SetMember(this, parts[0], new Variant(boxed));
    }

    public Variant Get(StringName property)
    {
        var parts = property.ToString().Split(':');
        var v = GetMember(this, parts[0]);
        return parts.Length == 1 || v.Value == null ? v : GetMember(v.Value, parts[1]);
    }

    public void SetDeferred(StringName property, Variant value) => SceneTree.Defer(this, () => Set(property, value));

    public Error EmitSignal(StringName signal, params Variant[] args)
    {
        if (!HasSignal(signal))
        {
            GD.PrintErr($"ERROR: Can't emit non-existing signal \"{signal}\".");
            return Error.Failed;
        }
        if (!signals.TryGetValue(signal, out var list)) return Error.Ok;
        foreach (var c in list.ToArray())
        {
            if (!c.IsAlive) { list.Remove(c); continue; }
            if (list.Contains(c)) c.Invoke(args);
        }
        return Error.Ok;
    }

    public Error Connect(StringName signal, Callable callable, uint flags = 0)
    {
        if (!HasSignal(signal))
        {
            GD.PrintErr($"ERROR: In Object of type '{GetType().Name}': Attempt to connect nonexistent signal '{signal}' to callable.");
            return Error.Failed;
        }
        if (IsConnected(signal, callable))
        {
            GD.PrintErr($"ERROR: Signal '{signal}' is already connected to given callable in '{GetType().Name}'.");
            return Error.Failed;
        }
        if (!signals.TryGetValue(signal, out var list)) signals[signal] = list = new();
        // The flags argument is ignored, so deferred and one-shot connections behave as plain ones
        // here, unlike Godot.
        list.Add(callable);
        return Error.Ok;
    }

    public void Disconnect(StringName signal, Callable callable)
    {
        if (!signals.TryGetValue(signal, out var list) || !list.Remove(callable))
            GD.PrintErr($"ERROR: Attempt to disconnect a nonexistent connection from '{GetType().Name}'. Signal: '{signal}'.");
    }

    public bool IsConnected(StringName signal, Callable callable) =>
        signals.TryGetValue(signal, out var list) && list.Contains(callable);

    public bool HasSignal(StringName signal) =>
        signals.ContainsKey(signal) || declaredSignals.GetOrAdd((GetType(), signal), k =>
        {
            for (var t = k.Item1; t != null; t = t.BaseType)
                if (t.GetNestedType(k.Item2 + "EventHandler", BindingFlags.Public | BindingFlags.NonPublic)?
                    .GetCustomAttributes().Any(a => a is SignalAttribute) == true) return true;
            return false;
        });

    public Collections.Array<Collections.Dictionary> GetSignalConnectionList(StringName signal)
    {
        var result = new Collections.Array<Collections.Dictionary>();
        if (signals.TryGetValue(signal, out var list))
            foreach (var c in list.Where(c => c.IsAlive))
                result.Add(new Collections.Dictionary { ["signal"] = signal.ToString(), ["callable"] = new Variant(c), ["flags"] = 0 });
        return result;
    }

    public static bool IsInstanceValid(GodotObject instance) => instance != null && !instance.freed;

    internal virtual void FreeObject() => freed = true;

    /// <summary>
    /// Empty body: disposing does nothing here, while in Godot it releases the wrapper's link to
    /// the native object.
    /// </summary>
    public void Dispose() { }

    public bool IsQueuedForDeletion() => queued;

    /// <summary>
    /// Always false, as no metadata is stored, unlike Godot, which returns true for metadata set
    /// with SetMeta.
    /// </summary>
    public bool HasMeta(StringName name) => false;

    // A script class (one not in this assembly) reports the CSharpScript res://src/<Class>.cs unless SetScript replaced it.
    public Variant GetScript()
    {
        if (hasScript) return script;
        if (GetType().Assembly == typeof(GodotObject).Assembly) return default;
        var path = $"res://src/{GetType().Name}.cs";
        return ResourceLoader.Cached(path, () => new CSharpScript { ResourcePath = path });
    }

    public void SetScript(Variant script)
    {
        this.script = script;
        hasScript = true;
    }

    public override string ToString()
    {
        var t = GetType();
        while (t.Assembly != typeof(GodotObject).Assembly) t = t.BaseType;
        return $"<{t.Name}#{id}>";
    }

    // A member-wise copy with its own signal table (Node.Duplicate).
    internal GodotObject CloneObject()
    {
        var o = (GodotObject)MemberwiseClone();
        o.signals = new();
        o.id = ++lastId;
        o.freed = o.queued = false;
        return o;
    }

    internal static string Pascal(string name) =>
        string.Concat(name.Split('_').Where(s => s.Length > 0).Select(s => char.ToUpperInvariant(s[0]) + s[1..]));

    internal static MethodInfo FindMethod(Type type, string name, int argc) => methods.GetOrAdd((type, name, argc), k =>
    {
        foreach (var n in new[] { k.Item2, Pascal(k.Item2) })
            for (var t = k.Item1; t != null; t = t.BaseType)
                foreach (var m in t.GetMethods(All))
                {
                    if (m.Name != n || m.IsGenericMethodDefinition) continue;
                    var ps = m.GetParameters();
                    if (argc < 0 || argc <= ps.Length && ps.Skip(argc).All(p => p.HasDefaultValue)) return m;
                }
        return null;
    });

    internal static Variant Invoke(ParameterInfo[] ps, Func<object[], object> call, Variant[] args)
    {
        var values = new object[ps.Length];
        for (int i = 0; i < ps.Length; i++)
            values[i] = i < args.Length ? args[i].ConvertTo(ps[i].ParameterType)
                : ps[i].HasDefaultValue ? ps[i].DefaultValue : Variant.Default(ps[i].ParameterType);
        object result = null;
        Report(() => result = call(values));
        return Variant.From(result);
    }

    // Exceptions from script code are printed and the engine carries on, as Godot does.
    internal static void Report(Action action)
    {
        try { action(); }
        catch (Exception e)
        {
            while (e is TargetInvocationException { InnerException: not null }) e = e.InnerException;
            GD.PrintErr($"ERROR: {e}");
        }
    }

    static MemberInfo FindMember(Type type, string name) => members.GetOrAdd((type, name), k =>
    {
        foreach (var n in new[] { Pascal(k.Item2), k.Item2 })
            for (var t = k.Item1; t != null; t = t.BaseType)
            {
                var m = (MemberInfo)t.GetProperty(n, All) ?? t.GetField(n, All);
                if (m != null) return m;
            }
        return null;
    });

    internal static bool SetMember(object target, string name, Variant value)
    {
        switch (FindMember(target.GetType(), name))
        {
            case PropertyInfo p when p.GetSetMethod(true) != null: p.SetValue(target, value.ConvertTo(p.PropertyType)); return true;
            case FieldInfo f: f.SetValue(target, value.ConvertTo(f.FieldType)); return true;
        }
        GD.PrintErr($"ERROR: No property '{name}' to set on {target.GetType().Name}.");
        return false;
    }

    internal static Variant GetMember(object target, string name) => FindMember(target.GetType(), name) switch
    {
        PropertyInfo p => Variant.From(p.GetValue(target)),
        FieldInfo f => Variant.From(f.GetValue(target)),
        _ => default,
    };
}

public partial class RefCounted : GodotObject { }

public readonly struct Callable : IEquatable<Callable>
{
    readonly GodotObject target;
    readonly StringName method;
    readonly Delegate function;

    public Callable(GodotObject target, StringName method) { this.target = target; this.method = method; function = null; }
    internal Callable(Delegate function) { target = null; method = null; this.function = function; }

    public static Callable From(Action action) => new(action);
    public static Callable From<T0>(Action<T0> action) => new(action);
    public static Callable From<TResult>(Func<TResult> func) => new(func);

    // False once the object it calls into is freed (Godot then drops the connection).
    internal bool IsAlive => (target ?? function?.Target as GodotObject) is not { } o || GodotObject.IsInstanceValid(o);

    internal Variant Invoke(params Variant[] args)
    {
        if (function != null) return GodotObject.Invoke(function.GetType().GetMethod("Invoke").GetParameters(), function.DynamicInvoke, args);
        if (GodotObject.IsInstanceValid(target)) return target.Call(method, args);
        GD.PrintErr($"ERROR: Attempt to call '{method}' on a freed instance.");
        return default;
    }

    public bool Equals(Callable o) => target == o.target && method == o.method && Equals(function, o.function);
    public override bool Equals(object o) => o is Callable c && Equals(c);
    public override int GetHashCode() => HashCode.Combine(target, method?.ToString(), function);
}

public sealed class StringName
{
    readonly string name;

    StringName(string name) => this.name = name ?? "";

    public static implicit operator StringName(string s) => s == null ? null : new(s);
    public static implicit operator string(StringName n) => n?.name;
    public static bool operator ==(StringName a, StringName b) => a?.name == b?.name;
    public static bool operator !=(StringName a, StringName b) => !(a == b);
    public override bool Equals(object o) => o is StringName n && n.name == name;
    public override int GetHashCode() => name.GetHashCode();
    public override string ToString() => name;
}

public sealed class NodePath
{
    readonly string path;

    NodePath(string path) => this.path = path ?? "";

    public static implicit operator NodePath(string s) => new(s);
    public override string ToString() => path;
}
