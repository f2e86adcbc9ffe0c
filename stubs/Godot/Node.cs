// Stands in for Godot.Node: children and names, paths, groups, entering and leaving the tree, process modes,
// freeing and duplicating.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Godot;

public partial class Node : GodotObject
{
    /// <summary>
    /// Godot's ProcessModeEnum also has Pausable (1) and WhenPaused (2); this stub lacks them, and
    /// CanProcess knows no pause, so any mode but Disabled lets a node process.
    /// </summary>
    public enum ProcessModeEnum { Inherit, Always = 3, Disabled }
    public enum InternalMode { Disabled }

    static int serial;
    List<Node> children = new();
    HashSet<string> groups = new();
    Node parent;
    SceneTree tree;
    StringName name = "";
    int blocked;
    bool readyNotified, readyFirst = true;
    internal bool processing, physicsProcessing;

    public StringName Name
    {
        get => name;
        set
        {
            // This stub keeps the given characters and changes only an empty or duplicate name,
            // while Godot replaces characters that node names may not contain.
            name = value ?? "";
            parent?.ValidateChildName(this);
        }
    }

    public ProcessModeEnum ProcessMode { get; set; }
    public string SceneFilePath { get; set; } = "";
    internal bool IsInsideTree => tree != null;

    /// <summary>
    /// forceReadableName and the internal mode are ignored in this stub, while Godot uses them for
    /// generated names and internal children.
    /// </summary>
    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        if (node.parent != null) { GD.PrintErr($"ERROR: Can't add child '{node.Name}' to '{Name}', already has a parent '{node.parent.Name}'."); return; }
        for (var n = this; n != null; n = n.parent)
            if (n == node) { GD.PrintErr($"ERROR: Can't add child '{node.Name}' to itself or a descendant."); return; }
        if (blocked > 0) { GD.PrintErr($"ERROR: Parent node is busy setting up children, `add_child()` failed. Consider using `add_child.call_deferred(child)` instead."); return; }
        node.parent = this;
        ValidateChildName(node);
        children.Add(node);
        if (tree == null) return;
        node.PropagateEnterTree(tree);
        if (readyNotified) node.PropagateReady();
    }

    public void RemoveChild(Node node)
    {
        if (node?.parent != this) { GD.PrintErr($"ERROR: Cannot remove child '{node?.Name}' as it is not a child of '{Name}'."); return; }
        if (blocked > 0) { GD.PrintErr("ERROR: Parent node is busy adding/removing children, `remove_child()` can't be called at this time. Consider using `remove_child.call_deferred(child)` instead."); return; }
        if (tree != null) node.PropagateExitTree();
        children.Remove(node);
        node.parent = null;
    }

    void ValidateChildName(Node child)
    {
        if (child.name != "" && !children.Any(c => c != child && c.name == child.name)) return;
        child.name = "@" + (child.name != "" ? child.name.ToString() : EngineClass(child)) + "@" + ++serial;
    }

    static string EngineClass(Node n)
    {
        var t = n.GetType();
        while (t.Assembly != typeof(Node).Assembly) t = t.BaseType;
        return t.Name;
    }

    /// <summary>
    /// In this stub, entering only sets the tree, with no _EnterTree call and no tree_entered or
    /// child_entered_tree signal, unlike Godot.
    /// </summary>
    void PropagateEnterTree(SceneTree t)
    {
        tree = t;
        blocked++;
        foreach (var c in children.ToArray()) c.PropagateEnterTree(t);
        blocked--;
    }

    void PropagateReady()
    {
        readyNotified = true;
        blocked++;
        foreach (var c in children.ToArray()) c.PropagateReady();
        blocked--;
        if (!readyFirst) return;
        readyFirst = false;
        processing = physicsProcessing = true;
        OnReady();
        Report(_Ready);
    }

    void PropagateExitTree()
    {
        blocked++;
        for (int i = children.Count - 1; i >= 0; i--) if (i < children.Count) children[i].PropagateExitTree();
        blocked--;
        Report(_ExitTree);
        readyNotified = false;
        tree = null;
    }

    // Makes a tree's root window part of it.
    internal void EnterAsRoot(SceneTree t)
    {
        PropagateEnterTree(t);
        PropagateReady();
    }

    internal virtual void OnReady() { }
    internal virtual void ProcessInternal(double delta) { }

    internal override void FreeObject()
    {
        parent?.RemoveChild(this);
        foreach (var c in children.ToArray())
        {
            RemoveChild(c);
            c.FreeObject();
        }
        base.FreeObject();
    }

    public Node GetNode(NodePath path)
    {
        var node = Resolve(path.ToString());
        if (node == null) GD.PrintErr($"ERROR: Node not found: \"{path}\" (relative to \"{PathText()}\").");
        return node;
    }

    public T GetNode<T>(NodePath path) where T : class => (T)(object)GetNode(path);
    public T GetNodeOrNull<T>(NodePath path) where T : class => Resolve(path.ToString()) as T;
    public bool HasNode(NodePath path) => Resolve(path.ToString()) != null;

    Node Resolve(string path)
    {
        if (path == "") return null;
        var node = this;
        if (path.StartsWith('/'))
        {
            if (tree == null) return null;
            node = null;
        }
        foreach (var part in path.Split('/', System.StringSplitOptions.RemoveEmptyEntries))
        {
            if (node == null) node = part == tree.Root.name ? tree.Root : null;
            else if (part == "..") node = node.parent;
            else if (part != ".") node = node.children.FirstOrDefault(c => c.name == part);
            if (node == null) return null;
        }
        return node;
    }

    string PathText()
    {
        var names = new List<string>();
        for (var n = this; n != null; n = n.parent) names.Insert(0, n.name);
        return (tree != null ? "/" : "") + string.Join("/", names);
    }

    public Node GetParent() => parent;
    public T GetParent<T>() where T : class => (T)(object)parent;
    public Collections.Array<Node> GetChildren(bool includeInternal = false)
    {
        var result = new Collections.Array<Node>();
        foreach (var c in children) result.Add(c);
        return result;
    }

    /// <summary>
    /// An index out of range gives null here with no error printed, while Godot's GetChild reports
    /// the bad index.
    /// </summary>
    public Node GetChild(int idx, bool includeInternal = false) =>
        (idx < 0 ? idx + children.Count : idx) is var i && i >= 0 && i < children.Count ? children[i] : null;

    public int GetChildCount(bool includeInternal = false) => children.Count;

    // Depth first, as Godot's find_child; every node here counts as owned.
    public Node FindChild(string pattern, bool recursive = true, bool owned = true)
    {
        var regex = new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$");
        foreach (var c in children)
        {
            if (regex.IsMatch(c.name)) return c;
            var found = recursive ? c.FindChild(pattern, true, owned) : null;
            if (found != null) return found;
        }
        return null;
    }

    public SceneTree GetTree()
    {
        if (tree == null) GD.PrintErr($"ERROR: Node '{Name}' is not inside the scene tree (GetTree() is null).");
        return tree;
    }

    public Viewport GetViewport()
    {
        if (tree == null) return null;
        var n = this;
        while (n is not Viewport) n = n.parent;
        return (Viewport)n;
    }

    public void AddToGroup(StringName group, bool persistent = false) => groups.Add(group);
    public void RemoveFromGroup(StringName group) => groups.Remove(group);
    public bool IsInGroup(StringName group) => groups.Contains(group);

    public void QueueFree()
    {
        if (queued || freed) return;
        queued = true;
        (tree ?? SceneTree.Current)?.QueueDelete(this);
        if (tree == null && SceneTree.Current == null) FreeObject();
    }

    public void SetProcess(bool enable) => processing = enable;
    public void SetPhysicsProcess(bool enable) => physicsProcessing = enable;

    public Tween CreateTween() => (tree ?? SceneTree.Current).AddTween(new Tween(this));

    // A copy of the same type and property values, with copies of the children; not in any tree.
    public Node Duplicate(int flags = 15)
    {
        // flags are ignored in this stub, which always copies groups, while Godot's duplicate
        // flags choose whether signals, groups and scripts are copied.
        var copy = (Node)CloneObject();
        copy.children = new();
        copy.groups = new(groups);
        copy.parent = null;
        copy.tree = null;
        copy.blocked = 0;
        copy.readyNotified = false;
        copy.readyFirst = true;
        foreach (var c in children) copy.AddChild(c.Duplicate(flags));
        return copy;
    }

    internal bool CanProcess()
    {
        if (tree == null) return false;
        for (var n = this; n != null; n = n.parent)
            if (n.ProcessMode != ProcessModeEnum.Inherit) return n.ProcessMode != ProcessModeEnum.Disabled;
        return true;
    }

    // This node and its descendants in tree order.
    internal void Collect(List<Node> list)
    {
        list.Add(this);
        foreach (var c in children) c.Collect(list);
    }

    public override string ToString() => name == "" ? base.ToString() : name + ":" + base.ToString();

    public virtual void _Ready() { }
    public virtual void _ExitTree() { }
    public virtual void _Process(double delta) { }
    public virtual void _PhysicsProcess(double delta) { }
    public virtual void _Input(InputEvent @event) { }
    public virtual void _UnhandledInput(InputEvent @event) { }
}
