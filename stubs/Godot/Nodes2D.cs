// Part of the stand-in for Godot's C# API: 2D nodes (sprites, camera, physics bodies and shapes, navigation, tile maps) and the 2D world.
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

    public SpriteFrames SpriteFrames { get; set; }
    public StringName Animation { get; set; } = "default";
    public bool FlipH { get; set; }
    public bool FlipV { get; set; }

    public void Play(StringName name = null, float customSpeed = 1f, bool fromEnd = false)
    {
        if (name != null && name.ToString() != "") Animation = name;
        playing = true;
    }

    public void Stop() => playing = false;

    public bool IsPlaying() => playing;
}

public partial class SpriteFrames : Resource
{
    internal sealed class Anim { public int Frames; public double Speed = 5; public bool Loop = true; }

    internal readonly System.Collections.Generic.Dictionary<string, Anim> Anims = new() { ["default"] = new() };

    public void AddAnimation(StringName anim) => Anims[anim] = new Anim();
    public void SetAnimationLoop(StringName anim, bool loop) => Anims[anim].Loop = loop;
    public void SetAnimationSpeed(StringName anim, double fps) => Anims[anim].Speed = fps;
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
}

public partial class PhysicsBody2D : CollisionObject2D { }

public partial class Area2D : CollisionObject2D
{
    [Signal] public delegate void AreaEnteredEventHandler(Area2D area);
    [Signal] public delegate void BodyEnteredEventHandler(Node2D body);
    [Signal] public delegate void BodyExitedEventHandler(Node2D body);

    public bool Monitoring { get; set; } = true;
    public bool Monitorable { get; set; } = true;
}

public partial class CharacterBody2D : PhysicsBody2D
{
    public Vector2 Velocity { get; set; }

    public bool MoveAndSlide() => false;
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

    public TileData GetCellTileData(Vector2I coords) => null;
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
    public Array<Dictionary> IntersectPoint(PhysicsPointQueryParameters2D parameters, int maxResults = 32) => new();
}

public partial class PhysicsPointQueryParameters2D : RefCounted
{
    public Vector2 Position { get; set; }
    public uint CollisionMask { get; set; } = uint.MaxValue;
}

public partial class AnimationMixer : Node { }

public partial class AnimationPlayer : AnimationMixer { }
