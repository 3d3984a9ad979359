// Stand-in for the Godot engine (not the engine): its value types, written from the calls in src/.
using System;
using System.Globalization;

namespace Godot;

/// <summary>An interned name; here a plain string.</summary>
public sealed record StringName(string Value)
{
    public static implicit operator StringName(string value) => new(value);
    public static implicit operator string(StringName name) => name.Value;
    public override string ToString() => Value;
}

/// <summary>A path to a node ("a/b", "..", "%Unique") or, after ':', to a property.</summary>
public sealed record NodePath(string Path)
{
    public static implicit operator NodePath(string path) => new(path);
    public override string ToString() => Path;
}

/// <summary>Any engine value.</summary>
public readonly partial record struct Variant(object? Obj)
{
    public override string ToString() => Obj?.ToString() ?? "";
}

public readonly partial record struct Vector2I(int X, int Y)
{
    public static implicit operator Vector2(Vector2I v) => new(v.X, v.Y);
}

public readonly partial record struct Vector2(float X, float Y)
{
    public static readonly Vector2 Zero = new(0, 0);
    public static readonly Vector2 One = new(1, 1);

    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator -(Vector2 a) => new(-a.X, -a.Y);
    public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.X * b.X, a.Y * b.Y);
    public static Vector2 operator *(Vector2 a, float f) => new(a.X * f, a.Y * f);
    public static Vector2 operator *(float f, Vector2 a) => a * f;
    public static Vector2 operator /(Vector2 a, Vector2 b) => new(a.X / b.X, a.Y / b.Y);
    public static Vector2 operator /(Vector2 a, float f) => new(a.X / f, a.Y / f);

    public float Length() => MathF.Sqrt(X * X + Y * Y);

    public float DistanceTo(Vector2 to) => (to - this).Length();

    /// <summary>The larger of each component.</summary>
    public Vector2 Max(Vector2 with) => new(MathF.Max(X, with.X), MathF.Max(Y, with.Y));

    public Vector2 Rotated(float angle) => new(X * MathF.Cos(angle) - Y * MathF.Sin(angle), X * MathF.Sin(angle) + Y * MathF.Cos(angle));
}

/// <summary>An RGBA colour with components from 0 to 1.</summary>
public readonly partial record struct Color(float R, float G, float B, float A = 1f)
{
    /// <summary>Reads "#rrggbb" or "#rrggbbaa".</summary>
    public static Color FromHtml(string rgba)
    {
        var hex = rgba.TrimStart('#');
        float Part(int i) => int.Parse(hex.Substring(i, 2), NumberStyles.HexNumber) / 255f;
        return new Color(Part(0), Part(2), Part(4), hex.Length >= 8 ? Part(6) : 1f);
    }

    /// <summary>The colour moved toward black by the amount (0 to 1).</summary>
    public Color Darkened(float amount) => new(R * (1 - amount), G * (1 - amount), B * (1 - amount), A);

    /// <summary>The colour moved toward white by the amount (0 to 1).</summary>
    public Color Lightened(float amount) => new(R + (1 - R) * amount, G + (1 - G) * amount, B + (1 - B) * amount, A);
}

/// <summary>The named colours that src/ uses.</summary>
public static partial class Colors
{
    public static readonly Color Transparent = new(1, 1, 1, 0);
    public static readonly Color White = new(1, 1, 1);
    public static readonly Color Black = new(0, 0, 0);
    public static readonly Color Gray = Color.FromHtml("#bebebe");
    public static readonly Color WebGray = Color.FromHtml("#808080");
    public static readonly Color LimeGreen = Color.FromHtml("#32cd32");
    public static readonly Color Gold = Color.FromHtml("#ffd700");
    public static readonly Color Green = Color.FromHtml("#00ff00");
    public static readonly Color LightGray = Color.FromHtml("#d3d3d3");
    public static readonly Color LightGreen = Color.FromHtml("#90ee90");
    public static readonly Color Red = Color.FromHtml("#ff0000");
    public static readonly Color Yellow = Color.FromHtml("#ffff00");
}

/// <summary>Marks a property the editor may set.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public partial class ExportAttribute : Attribute { }

/// <summary>Makes a class known to the editor.</summary>
[AttributeUsage(AttributeTargets.Class)]
public partial class GlobalClassAttribute : Attribute { }
