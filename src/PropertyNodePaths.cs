/*
 * Holds shared NodePath constants for the node properties that tweens animate, so callers pass one
 * path object rather than a string. A colon path such as "position:y" or "modulate:a" addresses a
 * single component of a vector or colour property.
 */
using Godot;

namespace Gnostica.Client;

/// <summary>The node properties that tweens animate.</summary>
public static class PropertyNodePaths
{
    public static readonly NodePath Position = "position";
    public static readonly NodePath PositionY = "position:y";
    public static readonly NodePath GlobalPosition = "global_position";
    public static readonly NodePath Rotation = "rotation";
    public static readonly NodePath Scale = "scale";
    public static readonly NodePath ScaleX = "scale:x";
    public static readonly NodePath Skew = "skew";
    public static readonly NodePath Zoom = "zoom";
    public static readonly NodePath ModulateAlpha = "modulate:a";
}
