// Part of the stand-in for Godot's C# API: Mathf, Vector2, Vector2I, Rect2, Rect2I, Color, Colors, RandomNumberGenerator.
using System;
using System.Globalization;

namespace Godot;

public static partial class Mathf
{
    public const float Pi = MathF.PI;
    /// <summary>
    /// Private in this stub, while Godot's Mathf.Tau is public; here only LerpAngle uses it.
    /// </summary>
    const float Tau = 2 * MathF.PI;

    /// <summary>
    /// This stub has only float and int overloads, while Godot's Mathf also has double ones, so a
    /// call here with a double argument does not compile.
    /// </summary>
    public static float Abs(float s) => Math.Abs(s);
    public static int Abs(int s) => Math.Abs(s);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Cos(float s) => MathF.Cos(s);
    public static float DegToRad(float deg) => deg * (Pi / 180f);
    public static float Floor(float s) => MathF.Floor(s);
    public static int FloorToInt(float s) => (int)MathF.Floor(s);
    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
    public static float LerpAngle(float from, float to, float weight)
    {
        float difference = (to - from) % Tau;
        float distance = (2 * difference % Tau) - difference;
        return from + distance * weight;
    }
    public static float LinearToDb(float linear) => (float)(Math.Log(linear) * 8.6858896380650365530225783783321);
    public static float Log(float s) => MathF.Log(s);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static int Max(int a, int b) => Math.Max(a, b);
    public static float Min(float a, float b) => Math.Min(a, b);
    public static int Min(int a, int b) => Math.Min(a, b);
    public static float Round(float s) => MathF.Round(s);
    public static int RoundToInt(float s) => (int)MathF.Round(s);
    public static float Sin(float s) => MathF.Sin(s);
    public static float SmoothStep(float from, float to, float weight)
    {
        if (Math.Abs(from - to) < 1e-06f) return from;
        float x = Math.Clamp((weight - from) / (to - from), 0f, 1f);
        return x * x * (3 - 2 * x);
    }
    public static float Sqrt(float s) => MathF.Sqrt(s);
}

public partial struct Vector2 : IEquatable<Vector2>
{
    public float X;
    public float Y;

    public Vector2(float x, float y) { X = x; Y = y; }

    public static Vector2 Zero => new(0, 0);
    public static Vector2 One => new(1, 1);
    public static Vector2 Right => new(1, 0);
    public static Vector2 Down => new(0, 1);

    public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
    public readonly float DistanceTo(Vector2 to) => (to - this).Length();
    public readonly Vector2 Normalized()
    {
        float length = Length();
        return length == 0 ? Zero : new Vector2(X / length, Y / length);
    }
    public readonly Vector2 Lerp(Vector2 to, float weight) => new(Mathf.Lerp(X, to.X, weight), Mathf.Lerp(Y, to.Y, weight));
    public readonly Vector2 MoveToward(Vector2 to, float delta)
    {
        Vector2 vd = to - this;
        float len = vd.Length();
        return len <= delta || len < 1e-06f ? to : this + vd * (delta / len);
    }
    public readonly Vector2 Rotated(float angle)
    {
        float sine = MathF.Sin(angle), cosi = MathF.Cos(angle);
        return new Vector2(X * cosi - Y * sine, X * sine + Y * cosi);
    }

    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator -(Vector2 v) => new(-v.X, -v.Y);
    public static Vector2 operator *(Vector2 v, float s) => new(v.X * s, v.Y * s);
    public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
    public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);

    public readonly bool Equals(Vector2 other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object obj) => obj is Vector2 v && Equals(v);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() =>
        $"({X.ToString(CultureInfo.InvariantCulture)}, {Y.ToString(CultureInfo.InvariantCulture)})";
}

public partial struct Vector2I
{
    /// <summary>
    /// Unlike Godot's Vector2I, this stub has no == or != and no operator but +, so comparing two
    /// of them with == does not compile.
    /// </summary>
    public int X;
    public int Y;

    public Vector2I(int x, int y) { X = x; Y = y; }

    public static Vector2I operator +(Vector2I a, Vector2I b) => new(a.X + b.X, a.Y + b.Y);
}

public partial struct Rect2
{
    public Rect2(float x, float y, float width, float height)
    {
        Position = new Vector2(x, y);
        Size = new Vector2(width, height);
    }

    public Vector2 Position { get; set; }
    public Vector2 Size { get; set; }

    public readonly Vector2 GetCenter() => Position + Size * 0.5f;
    public readonly bool HasPoint(Vector2 point) =>
        point.X >= Position.X && point.Y >= Position.Y && point.X < Position.X + Size.X && point.Y < Position.Y + Size.Y;
}

public partial struct Rect2I
{
    /// <summary>
    /// Only these two properties; Godot's Rect2I also has constructors and methods that this stub
    /// lacks.
    /// </summary>
    public Vector2I Position { get; set; }
    public Vector2I Size { get; set; }
}

public partial struct Color
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
}

public static partial class Colors
{
    public static Color Black => new(0, 0, 0);
    public static Color Cyan => new(0, 1, 1);
    public static Color Gold => new(1, 215 / 255f, 0);
    public static Color Gray => new(190 / 255f, 190 / 255f, 190 / 255f);
    public static Color LightGray => new(211 / 255f, 211 / 255f, 211 / 255f);
    public static Color Purple => new(160 / 255f, 32 / 255f, 240 / 255f);
    public static Color Red => new(1, 0, 0);
    public static Color White => new(1, 1, 1);
    public static Color Yellow => new(1, 1, 0);
}

public partial class RandomNumberGenerator : RefCounted
{
    Random random = new();

    public float RandfRange(float from, float to) => from + (float)random.NextDouble() * (to - from);
    public void Randomize() => random = new Random();
}
