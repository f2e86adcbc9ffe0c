// Stands in for Godot's Tween and its tweeners: steps run in sequence (or in parallel), values move linearly
// (ease and transition are accepted), the tree advances it each frame and it dies with the node it is bound to.
using System.Collections.Generic;

namespace Godot;

public partial class Tween : RefCounted
{
    public enum EaseType { Out = 1, InOut = 2 }
    public enum TransitionType { Cubic = 7 }

    readonly Node bound;
    readonly List<List<Tweener>> steps = new();
    int step, loops = 1, loopsDone;
    bool parallel, defaultParallel, started, dead;

    internal Tween(Node bound) => this.bound = bound;

    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration) =>
        Append(new PropertyTweener(@object, property.ToString(), finalVal, duration));

    public MethodTweener TweenMethod(Callable method, Variant from, Variant to, double duration) =>
        Append(new MethodTweener(method, from, to, duration));

    public CallbackTweener TweenCallback(Callable callback) => Append(new CallbackTweener(callback));

    public Tween Parallel()
    {
        parallel = true;
        return this;
    }

    public Tween SetParallel(bool parallel = true)
    {
        defaultParallel = this.parallel = parallel;
        return this;
    }

    public Tween SetLoops(int loops = 0)
    {
        this.loops = loops;
        return this;
    }

    public void Kill() => dead = true;

    T Append<T>(T tweener) where T : Tweener
    {
        if (!parallel || steps.Count == 0) steps.Add(new());
        parallel = defaultParallel;
        steps[^1].Add(tweener);
        return tweener;
    }

    // One frame of the tween; false once it is finished or dead (the tree then drops it).
    internal bool Step(double delta)
    {
        if (dead || !IsInstanceValid(bound)) return false;
        if (!bound.CanProcess()) return true;
        if (steps.Count == 0) { GD.PrintErr("ERROR: Tween without commands, aborting."); return false; }
        if (!started)
        {
            started = true;
            Start();
        }
        double rem = delta, loopStart = -1;
        while (rem > 0 && !dead)
        {
            bool active = false;
            double left = rem;
            foreach (var t in steps[step])
            {
                double d = rem;
                active |= t.Step(ref d);
                if (d < left) left = d;
            }
            rem = left;
            if (active) continue;
            if (++step < steps.Count) { Start(); continue; }
            if (++loopsDone == loops)
            {
                // No finished signal exists or fires here; Godot's Tween emits finished when its
                // last loop ends.
                dead = true;
                return false;
            }
            // Godot emits loop_finished at this point before the next loop starts; this tween has
            // no such signal.
            step = 0;
            Start();
            if (rem == loopStart) { GD.PrintErr("ERROR: Infinite loop detected. Check set_loops() description for more info."); break; }
            loopStart = rem;
        }
        return !dead;
    }

    void Start()
    {
        foreach (var t in steps[step]) t.Start();
    }
}

public abstract partial class Tweener : RefCounted
{
    protected double Elapsed, Delay;
    protected bool Done;

    internal virtual void Start()
    {
        Elapsed = 0;
        Done = false;
    }

    // Advances by delta; delta becomes the time left over once it finishes. True while it still runs.
    internal abstract bool Step(ref double delta);

    /// <summary>
    /// Only Vector2, Color and numbers move here; any other type keeps its start value until weight
    /// reaches 1, whereas Godot also interpolates types such as Vector3 and Rect2.
    /// </summary>
    internal static Variant Lerp(Variant from, Variant to, double weight) => (from.Value, to.Value) switch
    {
        (Vector2 a, Vector2 b) => a + (b - a) * (float)weight,
        (Color a, Color b) => new Color(a.R + (b.R - a.R) * (float)weight, a.G + (b.G - a.G) * (float)weight,
            a.B + (b.B - a.B) * (float)weight, a.A + (b.A - a.A) * (float)weight),
        (long or double, long or double) => from.AsDouble() + (to.AsDouble() - from.AsDouble()) * weight,
        _ => weight < 1 ? from : to,
    };

    // Moves from..to over duration after the delay; set gets each value.
    protected bool Run(ref double delta, double duration, System.Action<double> set)
    {
        if (Done) return false;
        Elapsed += delta;
        if (Elapsed < Delay) { delta = 0; return true; }
        double time = Elapsed - Delay;
        if (time < duration)
        {
            set(time / duration);
            delta = 0;
            return true;
        }
        set(1);
        Done = true;
        delta = time - duration;
        return false;
    }
}

public partial class PropertyTweener : Tweener
{
    readonly GodotObject target;
    readonly string property;
    readonly Variant final;
    readonly double duration;
    Variant initial;
    Variant? from;
    bool needInitial;

    internal PropertyTweener(GodotObject target, string property, Variant final, double duration)
    {
        (this.target, this.property, this.final, this.duration) = (target, property, final, duration);
    }

    internal override void Start()
    {
        base.Start();
        needInitial = true;
    }

    internal override bool Step(ref double delta)
    {
        if (!IsInstanceValid(target)) { Done = true; return false; }
        if (needInitial && Elapsed + delta >= Delay)
        {
            initial = from ?? target.Get(property);
            needInitial = false;
        }
        return Run(ref delta, duration, w => target.Set(property, w >= 1 ? final : Lerp(initial, final, w)));
    }

    public PropertyTweener SetDelay(double delay)
    {
        Delay = delay;
        return this;
    }

    public PropertyTweener SetEase(Tween.EaseType ease) => this;

    public PropertyTweener From(Variant value)
    {
        from = value;
        return this;
    }
}

public partial class MethodTweener : Tweener
{
    readonly Callable method;
    readonly Variant from, to;
    readonly double duration;

    internal MethodTweener(Callable method, Variant from, Variant to, double duration)
    {
        (this.method, this.from, this.to, this.duration) = (method, from, to, duration);
    }

    internal override bool Step(ref double delta)
    {
        if (!method.IsAlive) { Done = true; return false; }
        return Run(ref delta, duration, w => method.Invoke(w >= 1 ? to : Lerp(from, to, w)));
    }

    public MethodTweener SetDelay(double delay)
    {
        Delay = delay;
        return this;
    }

    public MethodTweener SetEase(Tween.EaseType ease) => this;
    public MethodTweener SetTrans(Tween.TransitionType trans) => this;
}

public partial class CallbackTweener : Tweener
{
    readonly Callable callback;

    /// <summary>
    /// Unlike Godot's CallbackTweener, this one has no SetDelay, so a callback can be put off only
    /// by earlier steps in the sequence.
    /// </summary>
    internal CallbackTweener(Callable callback) => this.callback = callback;

    internal override bool Step(ref double delta)
    {
        if (!callback.IsAlive) { Done = true; return false; }
        return Run(ref delta, 0, w => callback.Invoke());
    }
}
