// Stand-in for the Godot engine (not the engine): the maths helpers, written from the calls in src/.
using System;

namespace Godot;

/// <summary>The maths helpers that src/ calls.</summary>
public static partial class Mathf
{
    public static float DegToRad(float deg) => deg * (MathF.PI / 180f);

    public static float RadToDeg(float rad) => rad * (180f / MathF.PI);

    public static float Abs(float s) => Math.Abs(s);
}
