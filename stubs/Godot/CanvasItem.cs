// Part of the stand-in for Godot's C# API: CanvasItem, Node2D, Control and its widgets, CanvasLayer, AcceptDialog, styles.
namespace Godot;

public enum HorizontalAlignment { Center = 1 }

public enum VerticalAlignment { Center = 1 }

public partial class TextServer : RefCounted
{
    public enum AutowrapMode { WordSmart = 3 }
}

public partial class CanvasItem : Node
{
    public bool Visible { get; set; } = true;
    public Color Modulate { get; set; } = Colors.White;
    public int ZIndex { get; set; }

    // Stand-in: visible, and no CanvasItem, CanvasLayer or Window above it hidden.
    public bool IsVisibleInTree()
    {
        for (Node n = this; n != null; n = n.GetParent())
            if (n is CanvasItem { Visible: false } or CanvasLayer { Visible: false } or Window { Visible: false }) return false;
        return true;
    }
}

public partial class Node2D : CanvasItem
{
    public Vector2 Position { get; set; }
    public float Rotation { get; set; }
    public Vector2 Scale { get; set; } = Vector2.One;

    public Vector2 GlobalPosition
    {
        get => GetParent() is Node2D p ? p.LocalToGlobal(Position) : Position;
        set => Position = GetParent() is Node2D p ? p.GlobalToLocal(value) : value;
    }

    public float GlobalRotation
    {
        get => GetParent() is Node2D p ? p.GlobalRotation + Rotation : Rotation;
        set => Rotation = GetParent() is Node2D p ? value - p.GlobalRotation : value;
    }

    Vector2 LocalToGlobal(Vector2 local)
    {
        Vector2 inParent = Position + new Vector2(local.X * Scale.X, local.Y * Scale.Y).Rotated(Rotation);
        return GetParent() is Node2D p ? p.LocalToGlobal(inParent) : inParent;
    }

    Vector2 GlobalToLocal(Vector2 global)
    {
        Vector2 v = ((GetParent() is Node2D p ? p.GlobalToLocal(global) : global) - Position).Rotated(-Rotation);
        return new Vector2(Scale.X == 0 ? 0 : v.X / Scale.X, Scale.Y == 0 ? 0 : v.Y / Scale.Y);
    }
}

public partial class Control : CanvasItem
{
    public enum MouseFilterEnum { Stop = 0, Ignore = 2 }

    [System.Flags]
    public enum SizeFlags { Fill = 1, Expand = 2, ExpandFill = 3 }

    public Vector2 Position { get; set; }
    public Vector2 Scale { get; set; } = Vector2.One;
    public float AnchorLeft { get; set; }
    public float AnchorTop { get; set; }
    public float AnchorRight { get; set; }
    public float AnchorBottom { get; set; }
    public float OffsetLeft { get; set; }
    public float OffsetTop { get; set; }
    public float OffsetRight { get; set; }
    public float OffsetBottom { get; set; }
    public Vector2 CustomMinimumSize { get; set; }
    public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;
    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
    public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;

    static readonly Font DefaultFont = new();

    public void AddThemeColorOverride(StringName name, Color color) { }
    public void AddThemeConstantOverride(StringName name, int constant) { }
    public void AddThemeFontSizeOverride(StringName name, int fontSize) { }
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) { }
    public Font GetThemeDefaultFont() => DefaultFont;
}

public partial class BaseButton : Control
{
    [Signal] public delegate void PressedEventHandler();

    public bool Disabled { get; set; }

    // Stand-in: a user's click.
    public void Click()
    {
        if (!Disabled) EmitSignal(SignalName.Pressed);
    }
}

public partial class Button : BaseButton
{
    public string Text { get; set; } = "";
}

public partial class Label : Control
{
    public string Text { get; set; } = "";
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    public TextServer.AutowrapMode AutowrapMode { get; set; }
}

public partial class LineEdit : Control
{
    public string Text { get; set; } = "";
}

public partial class TextureRect : Control
{
    public enum ExpandModeEnum { FitWidthProportional = 3 }
    public enum StretchModeEnum { KeepAspectCentered = 5 }

    public Texture2D Texture { get; set; }
    public ExpandModeEnum ExpandMode { get; set; }
    public StretchModeEnum StretchMode { get; set; }
}

public partial class Panel : Control { }

public partial class Container : Control { }

public partial class BoxContainer : Container { }

public partial class VBoxContainer : BoxContainer { }

public partial class HBoxContainer : BoxContainer { }

public partial class CenterContainer : Container { }

public partial class GridContainer : Container { }

public partial class TabContainer : Container
{
    [Signal] public delegate void TabChangedEventHandler(long tab);

    int currentTab;

    public int CurrentTab
    {
        get => currentTab;
        set
        {
            if (value == currentTab) return;
            currentTab = value;
            ShowCurrentTab();
            EmitSignal(SignalName.TabChanged, (long)value);
        }
    }

    public override void _Ready() => ShowCurrentTab();

    // Only the current tab's page is shown, as Godot does.
    void ShowCurrentTab()
    {
        int i = 0;
        foreach (Node child in GetChildren())
            if (child is Control page) page.Visible = i++ == currentTab;
    }
}

public partial class Range : Control
{
    [Signal] public delegate void ValueChangedEventHandler(double value);

    double value;

    public double Value
    {
        get => value;
        set
        {
            if (value == this.value) return;
            this.value = value;
            EmitSignal(SignalName.ValueChanged, value);
        }
    }
}

public partial class Slider : Range
{
    [Signal] public delegate void DragStartedEventHandler();
    [Signal] public delegate void DragEndedEventHandler(bool valueChanged);

    public bool Editable { get; set; } = true;
}

public partial class HSlider : Slider { }

public partial class CanvasLayer : Node
{
    public int Layer { get; set; } = 1;
    public bool Visible { get; set; } = true;
}

public partial class AcceptDialog : Window
{
    public AcceptDialog() => Visible = false;

    public string DialogText { get; set; } = "";
}

public partial class StyleBox : Resource { }

public partial class StyleBoxFlat : StyleBox
{
    public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f);
    public Color BorderColor { get; set; } = new(0.8f, 0.8f, 0.8f);
    public int BorderWidthLeft { get; set; }
    public int BorderWidthTop { get; set; }
    public int BorderWidthRight { get; set; }
    public int BorderWidthBottom { get; set; }
    public int CornerRadiusTopLeft { get; set; }
    public int CornerRadiusTopRight { get; set; }
    public int CornerRadiusBottomRight { get; set; }
    public int CornerRadiusBottomLeft { get; set; }
    public Color ShadowColor { get; set; } = new(0, 0, 0, 0.6f);
    public int ShadowSize { get; set; }
}

public partial class Font : Resource { }
