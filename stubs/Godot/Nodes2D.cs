// Part of the stand-in for Godot's C# API: 2D nodes (sprites, camera, physics bodies and shapes with plain movement and overlap signals, navigation, tile maps) and the 2D world.
using System.Collections.Generic;
using System.Linq;
using Godot.Collections;

namespace Godot;

public partial class Sprite2D : Node2D
{
    public Texture2D Texture { get; set; }
    public bool Centered { get; set; } = true;
    public Vector2 Offset { get; set; }
    public bool FlipH { get; set; }
    public bool FlipV { get; set; }
}

public partial class AnimatedSprite2D : Node2D
{
    [Signal] public delegate void AnimationFinishedEventHandler();

    bool playing;
    int frame;
    double progress, customSpeed = 1;

    public SpriteFrames SpriteFrames { get; set; }
    public StringName Animation { get; set; } = "default";
    public bool FlipH { get; set; }
    public bool FlipV { get; set; }

    public void Play(StringName name = null, float customSpeed = 1f, bool fromEnd = false)
    {
        if (name == null || name.ToString() == "") name = Animation;
        if (SpriteFrames?.Anims.ContainsKey(name) != true) { GD.PrintErr($"ERROR: There is no animation with name '{name}'."); return; }
        playing = true;
        this.customSpeed = customSpeed;
        if (name != Animation || frame >= SpriteFrames.Anims[name].Frames - 1 && progress >= 1) (frame, progress) = (0, 0);
        Animation = name;
    }

    public void Stop() => (playing, frame, progress, customSpeed) = (false, 0, 0, 1);

    public bool IsPlaying() => playing;

    // Godot's internal process: frames advance by fps; at the end a looping animation starts over and any other
    // pauses on its last frame and emits AnimationFinished.
    internal override void ProcessInternal(double delta)
    {
        if (!playing || SpriteFrames?.Anims.GetValueOrDefault(Animation) is not { Frames: > 0 } anim) return;
        double speed = anim.Speed * customSpeed;
        for (int i = 0; delta > 0 && speed > 0 && i <= anim.Frames; i++)
        {
            if (progress >= 1)
            {
                if (frame < anim.Frames - 1) frame++;
                else if (anim.Loop) frame = 0;
                else
                {
                    playing = false;
                    EmitSignal(SignalName.AnimationFinished);
                    return;
                }
                progress = 0;
            }
            double step = System.Math.Min((1 - progress) / speed, delta);
            progress += step * speed;
            delta -= step;
        }
    }
}

public partial class SpriteFrames : Resource
{
    internal sealed class Anim { public int Frames; public double Speed = 5; public bool Loop = true; }

    internal readonly System.Collections.Generic.Dictionary<string, Anim> Anims = new() { ["default"] = new() };

    public void AddAnimation(StringName anim) => Anims[anim] = new Anim();
    public void SetAnimationLoop(StringName anim, bool loop) => Anims[anim].Loop = loop;
    public void SetAnimationSpeed(StringName anim, double fps) => Anims[anim].Speed = fps;
    /// <summary>
    /// Only the frame count is kept: the texture, duration and position are ignored, so every frame
    /// lasts the same time and has no image, unlike Godot, which stores each frame's texture and
    /// relative duration.
    /// </summary>
    public void AddFrame(StringName anim, Texture2D texture, float duration = 1f, int atPosition = -1) => Anims[anim].Frames++;
}

public partial class Camera2D : Node2D
{
    public bool Enabled { get; set; } = true;
    public Vector2 Zoom { get; set; } = Vector2.One;
    public bool PositionSmoothingEnabled { get; set; }
    public float PositionSmoothingSpeed { get; set; } = 5f;
}

public partial class Marker2D : Node2D { }

public partial class CollisionObject2D : Node2D
{
    public uint CollisionLayer { get; set; } = 1;
    public uint CollisionMask { get; set; } = 1;

    // In the physics space: in the tree and processing (Godot's default disable mode takes disabled or paused
    // objects out of the space).
    internal bool InSpace => IsInstanceValid(this) && CanProcess();

    // Enabled circle and rectangle shapes of the direct CollisionShape2D children; scale and rotation are ignored.
    internal IEnumerable<CollisionShape2D> Shapes() =>
        GetChildren().OfType<CollisionShape2D>().Where(s => !s.Disabled && s.Shape is CircleShape2D or RectangleShape2D);

    // Whether shape b, whose centre is offset by d from shape a's centre, touches shape a.
    internal static bool Touch(Shape2D a, Vector2 d, Shape2D b) => (a, b) switch
    {
        (CircleShape2D c, CircleShape2D e) => d.Length() <= c.Radius + e.Radius,
        (RectangleShape2D r, RectangleShape2D q) => System.Math.Abs(d.X) <= (r.Size.X + q.Size.X) / 2 && System.Math.Abs(d.Y) <= (r.Size.Y + q.Size.Y) / 2,
        (CircleShape2D c, RectangleShape2D r) => CircleRect(c.Radius, d, r.Size),
        (RectangleShape2D r, CircleShape2D c) => CircleRect(c.Radius, -d, r.Size),
        _ => false,
    };

    static bool CircleRect(float radius, Vector2 d, Vector2 size) =>
        new Vector2(Mathf.Clamp(0, d.X - size.X / 2, d.X + size.X / 2), Mathf.Clamp(0, d.Y - size.Y / 2, d.Y + size.Y / 2)).Length() <= radius;
}

public partial class PhysicsBody2D : CollisionObject2D { }

public partial class Area2D : CollisionObject2D
{
    [Signal] public delegate void AreaEnteredEventHandler(Area2D area);
    [Signal] public delegate void BodyEnteredEventHandler(Node2D body);
    [Signal] public delegate void BodyExitedEventHandler(Node2D body);

    public bool Monitoring { get; set; } = true;
    public bool Monitorable { get; set; } = true;

    readonly List<CollisionObject2D> inside = new();

    // Stand-in for the physics step, run by the tree once a frame after _PhysicsProcess: each area in the tree
    // compares what it overlaps now with the last step and emits exits, then entries (bodies, then areas).
    internal static void Step(SceneTree tree)
    {
        var nodes = tree.Nodes();
        var objects = nodes.OfType<CollisionObject2D>().Where(o => o.InSpace).ToList();
        foreach (var area in nodes.OfType<Area2D>())
        {
            var now = area.InSpace && area.Monitoring
                ? objects.Where(o => o != area && (area.CollisionMask & o.CollisionLayer) != 0 && o is not Area2D { Monitorable: false } && area.Overlaps(o)).ToList()
                : new();
            foreach (var o in area.inside.Except(now).ToList())
            {
                area.inside.Remove(o);
                if (IsInstanceValid(area) && IsInstanceValid(o) && o is not Area2D) area.EmitSignal(SignalName.BodyExited, o);
            }
            foreach (var o in now.Except(area.inside).OrderBy(o => o is Area2D).ToList())
            {
                if (!IsInstanceValid(area) || !IsInstanceValid(o) || !o.InSpace) continue;
                area.inside.Add(o);
                area.EmitSignal(o is Area2D ? SignalName.AreaEntered : SignalName.BodyEntered, o);
            }
        }
    }

    bool Overlaps(CollisionObject2D other) =>
        Shapes().Any(a => other.Shapes().Any(b => Touch(a.Shape, b.GlobalPosition - a.GlobalPosition, b.Shape)));
}

public partial class CharacterBody2D : PhysicsBody2D
{
    public Vector2 Velocity { get; set; }

    // No collision solving: the body moves by Velocity over the physics step.
    public bool MoveAndSlide()
    {
        GlobalPosition += Velocity * (float)(SceneTree.Current?.PhysicsDelta ?? 1.0 / 60);
        // Always false, unlike Godot, which returns true when the body collided during the move.
        return false;
    }
}

public partial class RigidBody2D : PhysicsBody2D { }

public partial class StaticBody2D : PhysicsBody2D { }

public partial class CollisionShape2D : Node2D
{
    public Shape2D Shape { get; set; }
    public bool Disabled { get; set; }
}

public partial class Shape2D : Resource { }

public partial class CircleShape2D : Shape2D
{
    public float Radius { get; set; } = 10f;
}

public partial class RectangleShape2D : Shape2D
{
    public Vector2 Size { get; set; } = new(20, 20);
}

public partial class NavigationAgent2D : Node
{
    public Vector2 TargetPosition { get; set; }
    public float PathDesiredDistance { get; set; } = 20f;
    public float TargetDesiredDistance { get; set; } = 10f;
}

public partial class TileMapLayer : Node2D
{
    public TileSet TileSet { get; set; }

    /// <summary>
    /// Gives null for every cell, unlike Godot, which returns the TileData of a painted cell.
    /// </summary>
    public TileData GetCellTileData(Vector2I coords) => null;
    /// <summary>
    /// Always an empty rectangle at the origin, unlike Godot, which gives the bounds of the cells
    /// in use.
    /// </summary>
    public Rect2I GetUsedRect() => default;

    public Vector2I LocalToMap(Vector2 localPosition)
    {
        Vector2I size = TileSet?.TileSize ?? new Vector2I(16, 16);
        return new Vector2I(Mathf.FloorToInt(localPosition.X / size.X), Mathf.FloorToInt(localPosition.Y / size.Y));
    }

    public Vector2 MapToLocal(Vector2I mapPosition)
    {
        Vector2I size = TileSet?.TileSize ?? new Vector2I(16, 16);
        return new Vector2((mapPosition.X + 0.5f) * size.X, (mapPosition.Y + 0.5f) * size.Y);
    }
}

public partial class TileSet : Resource
{
    public Vector2I TileSize { get; set; } = new(16, 16);
}

public partial class TileData : GodotObject { }

public partial class World2D : Resource
{
    public PhysicsDirectSpaceState2D DirectSpaceState { get; } = new();
}

public partial class PhysicsDirectSpaceState2D : GodotObject
{
    // Bodies (not areas, as Godot's default) of the current tree on the query's layers with a shape holding the point.
    public Array<Dictionary> IntersectPoint(PhysicsPointQueryParameters2D parameters, int maxResults = 32)
    {
        var result = new Array<Dictionary>();
        var nodes = SceneTree.Current?.Nodes() ?? new List<Node>();
        foreach (var body in nodes.OfType<PhysicsBody2D>().Where(b => b.InSpace && (b.CollisionLayer & parameters.CollisionMask) != 0))
            foreach (var shape in body.Shapes().Where(s => result.Count < maxResults && CollisionObject2D.Touch(s.Shape, parameters.Position - s.GlobalPosition, new CircleShape2D { Radius = 0 })))
                result.Add(new Dictionary { ["collider"] = body });
        return result;
    }
}

public partial class PhysicsPointQueryParameters2D : RefCounted
{
    public Vector2 Position { get; set; }
    public uint CollisionMask { get; set; } = uint.MaxValue;
}

public partial class AnimationMixer : Node { }

public partial class AnimationPlayer : AnimationMixer { }
