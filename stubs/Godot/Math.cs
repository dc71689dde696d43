// Stand-in for the Godot 4 engine API, written for this project; not Godot's code.
using System;

namespace Godot;

public struct Vector2 : IEquatable<Vector2>
{
    public float X, Y;
    public Vector2(float x, float y) { X = x; Y = y; }
    public static Vector2 Zero => new(0, 0);
    public static Vector2 One => new(1, 1);
    public static Vector2 Left => new(-1, 0);
    public static Vector2 Right => new(1, 0);
    public static Vector2 Up => new(0, -1);
    public static Vector2 Down => new(0, 1);
    public Vector2 Round() => new(MathF.Round(X), MathF.Round(Y));
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator -(Vector2 a) => new(-a.X, -a.Y);
    public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.X * b.X, a.Y * b.Y);
    public static Vector2 operator *(Vector2 a, float s) => new(a.X * s, a.Y * s);
    public static Vector2 operator *(float s, Vector2 a) => new(a.X * s, a.Y * s);
    public static Vector2 operator /(Vector2 a, float s) => new(a.X / s, a.Y / s);
    public static bool operator ==(Vector2 a, Vector2 b) => a.X == b.X && a.Y == b.Y;
    public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
    public static explicit operator Vector2I(Vector2 v) => new((int)v.X, (int)v.Y);
    public bool Equals(Vector2 o) => this == o;
    public override bool Equals(object? o) => o is Vector2 v && this == v;
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => $"({X:0.##}, {Y:0.##})";
}

public struct Vector2I : IEquatable<Vector2I>
{
    public int X, Y;
    public Vector2I(int x, int y) { X = x; Y = y; }
    public static Vector2I Zero => new(0, 0);
    public static Vector2I Left => new(-1, 0);
    public static Vector2I Right => new(1, 0);
    public static Vector2I Up => new(0, -1);
    public static Vector2I Down => new(0, 1);
    public static Vector2I operator +(Vector2I a, Vector2I b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2I operator -(Vector2I a, Vector2I b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2I operator *(Vector2I a, Vector2I b) => new(a.X * b.X, a.Y * b.Y);
    public static Vector2I operator *(Vector2I a, int s) => new(a.X * s, a.Y * s);
    public static Vector2I operator /(Vector2I a, int s) => new(a.X / s, a.Y / s);
    public static bool operator ==(Vector2I a, Vector2I b) => a.X == b.X && a.Y == b.Y;
    public static bool operator !=(Vector2I a, Vector2I b) => !(a == b);
    public static implicit operator Vector2(Vector2I v) => new(v.X, v.Y);
    public bool Equals(Vector2I o) => this == o;
    public override bool Equals(object? o) => o is Vector2I v && this == v;
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => $"({X}, {Y})";
}

public struct Rect2I
{
    public Vector2I Position, Size;
    public Rect2I(Vector2I position, Vector2I size) { Position = position; Size = size; }
    public Vector2I End => Position + Size;
    public override string ToString() => $"[P: {Position}, S: {Size}]";
}

/// <summary>A 2D affine transform: basis columns X and Y, and the Origin.</summary>
public struct Transform2D
{
    public Vector2 X, Y, Origin;
    public Transform2D(Vector2 x, Vector2 y, Vector2 origin) { X = x; Y = y; Origin = origin; }
    public Transform2D(float rotation, Vector2 origin) : this(rotation, Vector2.One, origin) { }
    internal Transform2D(float rotation, Vector2 scale, Vector2 origin)
    {
        X = new Vector2(MathF.Cos(rotation), MathF.Sin(rotation)) * scale.X;
        Y = new Vector2(-MathF.Sin(rotation), MathF.Cos(rotation)) * scale.Y;
        Origin = origin;
    }
    public static Transform2D Identity => new(Vector2.Right, Vector2.Down, Vector2.Zero);
    public static Vector2 operator *(Transform2D t, Vector2 v) => t.X * v.X + t.Y * v.Y + t.Origin;
    public static Transform2D operator *(Transform2D a, Transform2D b) =>
        new(a.X * b.X.X + a.Y * b.X.Y, a.X * b.Y.X + a.Y * b.Y.Y, a * b.Origin);
    /// <summary>
    /// With a zero determinant this stub divides by zero and yields infinite or NaN components,
    /// whereas Godot's AffineInverse throws InvalidOperationException.
    /// </summary>
    public Transform2D AffineInverse()
    {
        float det = X.X * Y.Y - Y.X * X.Y;
        var x = new Vector2(Y.Y, -X.Y) / det;
        var y = new Vector2(-Y.X, X.X) / det;
        var inverse = new Transform2D(x, y, Vector2.Zero);
        inverse.Origin = -(inverse * Origin);
        return inverse;
    }
}

public struct Color
{
    public float R, G, B, A;
    public Color(float r, float g, float b, float a = 1) { R = r; G = g; B = b; A = a; }
    public override string ToString() => $"({R}, {G}, {B}, {A})";
}

public static class Colors
{
    public static Color White => new(1, 1, 1);
    public static Color Transparent => new(1, 1, 1, 0);
}

public static class Mathf
{
    public static float DegToRad(float deg) => deg * MathF.PI / 180;
    public static double MoveToward(double from, double to, double delta) =>
        Math.Abs(to - from) <= delta ? to : from + Math.Sign(to - from) * delta;
    public static bool IsZeroApprox(float s) => Math.Abs(s) < 1e-6f;
}
