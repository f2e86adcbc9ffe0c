// Stands in for Godot.Variant: a value of any Godot type, with Godot's conversions and text forms.
using System;
using System.Collections;
using System.Globalization;
using System.Linq;

namespace Godot;

public partial struct Variant : IEquatable<Variant>
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    readonly object value;

    // Numbers are kept as long or double and StringName as string, as Godot's Variant does.
    internal Variant(object value) => this.value = value;

    internal object Value => value;

    internal static Variant From(object o) => o switch
    {
        null => default,
        Variant v => v,
        bool or string or long or double => new(o),
        float f => new((double)f),
        Enum e => new(Convert.ToInt64(e, Inv)),
        sbyte or byte or short or ushort or int or uint or ulong => new(Convert.ToInt64(o, Inv)),
        StringName s => new(s.ToString()),
        _ => new(o),
    };

    internal static object Default(Type t) => t.IsValueType && t != typeof(void) ? Activator.CreateInstance(t) : null;

    public bool AsBool() => value switch
    {
        null => false,
        bool b => b,
        long l => l != 0,
        double d => d != 0,
        string s => s.Length > 0,
        _ => true,
    };

    /// <summary>
    /// A string that is not wholly a number gives 0 here; Godot's to_float reads a leading number,
    /// so "3abc" gives 3 there.
    /// </summary>
    public double AsDouble() => value switch
    {
        long l => l,
        double d => d,
        bool b => b ? 1 : 0,
        string s => double.TryParse(s, NumberStyles.Float, Inv, out var d) ? d : 0,
        _ => 0,
    };

    public float AsSingle() => (float)AsDouble();

    public int AsInt32() => value is long l ? (int)l : (int)AsDouble();

    public string AsString() => Text(value, false);

    public Collections.Dictionary AsGodotDictionary() => value as Collections.Dictionary ?? new();

    public Collections.Array AsGodotArray()
    {
        if (value is Collections.Array a) return a;
        var result = new Collections.Array();
        if (value is IEnumerable e and not string and not Collections.Dictionary)
            foreach (var o in e) result.Add(From(o));
        return result;
    }

    public GodotObject AsGodotObject() => value as GodotObject;

    public override string ToString() => AsString();

    public bool Equals(Variant o) => Equals(value, o.value);
    public override bool Equals(object o) => o is Variant v && Equals(v);
    public override int GetHashCode() => value?.GetHashCode() ?? 0;

    internal object ConvertTo(Type t)
    {
        if (t == typeof(Variant)) return this;
        if (value == null) return Default(t);
        if (t.IsInstanceOfType(value)) return value;
        t = Nullable.GetUnderlyingType(t) ?? t;
        if (t.IsEnum) return Enum.ToObject(t, value is long l ? l : (long)AsDouble());
        switch (Type.GetTypeCode(t))
        {
            case TypeCode.Boolean: return AsBool();
            case TypeCode.String: return AsString();
            case TypeCode.Single: return AsSingle();
            case TypeCode.Double: return AsDouble();
            case >= TypeCode.SByte and <= TypeCode.UInt64: return Convert.ChangeType(value is long n ? n : (long)AsDouble(), t, Inv);
        }
        if (t == typeof(StringName)) return (StringName)AsString();
        if (t == typeof(NodePath)) return (NodePath)AsString();
        if (t == typeof(Collections.Dictionary)) return AsGodotDictionary();
        if (t == typeof(Collections.Array)) return AsGodotArray();
        if (t == typeof(string[])) return AsGodotArray().Select(v => v.AsString()).ToArray();
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Collections.Array<>))
        {
            var list = Activator.CreateInstance(t);
            var add = t.GetMethod("Add");
            foreach (var v in AsGodotArray()) add.Invoke(list, new[] { v.ConvertTo(t.GetGenericArguments()[0]) });
            return list;
        }
        return Default(t);
    }

    // Godot's text of a value: whole floats keep ".0" on their own; inside containers strings are quoted.
    internal static string Text(object o, bool nested) => o switch
    {
        null => nested ? "null" : "<null>",
        bool b => b ? "true" : "false",
        long l => l.ToString(Inv),
        double d => Real(d, true),
        string s => nested ? "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"" : s,
        Collections.Dictionary d => d.Count == 0 ? "{  }" : "{ " + string.Join(", ", d.Select(p => Text(p.Key.value, true) + ": " + Text(p.Value.value, true))) + " }",
        IEnumerable e and not Collections.Dictionary => "[" + string.Join(", ", e.Cast<object>().Select(x => Text(From(x).value, true))) + "]",
        _ => o.ToString(),
    };

    internal static string Real(double d, bool trailing)
    {
        if (d == Math.Truncate(d) && Math.Abs(d) < 9.2e18) return ((long)d).ToString(Inv) + (trailing ? ".0" : "");
        int decimals = 14 - (Math.Abs(d) > 10 ? (int)Math.Floor(Math.Log10(Math.Abs(d))) : 0);
        return d.ToString("F" + Math.Clamp(decimals, 0, 99), Inv).TrimEnd('0').TrimEnd('.');
    }

    public static implicit operator Variant(bool v) => new(v);
    public static implicit operator Variant(int v) => new((long)v);
    public static implicit operator Variant(long v) => new(v);
    public static implicit operator Variant(float v) => new((double)v);
    public static implicit operator Variant(double v) => new(v);
    public static implicit operator Variant(string v) => new(v);
    public static implicit operator Variant(string[] v) => new(v);
    public static implicit operator Variant(byte[] v) => new(v);
    public static implicit operator Variant(Vector2 v) => new(v);
    public static implicit operator Variant(Color v) => new(v);
    public static implicit operator Variant(GodotObject v) => new(v);
    public static implicit operator Variant(Collections.Dictionary v) => new(v);
    public static implicit operator Variant(Collections.Array v) => new(v);
}
