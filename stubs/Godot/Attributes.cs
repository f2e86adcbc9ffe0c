// Part of the stand-in for Godot's C# API: the script attributes, PropertyHint and the Error enum.
using System;

namespace Godot;

public enum PropertyHint { None = 0 }

public enum Error { Ok = 0, Failed = 1 }

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed partial class ExportAttribute : Attribute
{
    public ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "") { }
}

[AttributeUsage(AttributeTargets.Delegate)]
public sealed partial class SignalAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Class)]
public sealed partial class GlobalClassAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Class)]
public sealed partial class IconAttribute : Attribute
{
    public IconAttribute(string path) { }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed partial class ScriptPathAttribute : Attribute
{
    public ScriptPathAttribute(string path) { }
}
