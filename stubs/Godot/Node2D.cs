// Stand-in for the Godot engine (not the engine): 2D nodes and their transforms, written from the calls in src/.
namespace Godot;

/// <summary>A 2D node: position, rotation and scale relative to its parent.</summary>
public partial class Node2D : CanvasItem
{
    public Vector2 Position { get; set; }
    public float Rotation { get; set; }
    public Vector2 Scale { get; set; } = Vector2.One;
    public float Skew { get; set; }

    public float RotationDegrees
    {
        get => Mathf.RadToDeg(Rotation);
        set => Rotation = Mathf.DegToRad(value);
    }

    /// <summary>The position in the world: the parent 2D nodes' transforms applied to Position.</summary>
    public Vector2 GlobalPosition
    {
        get => GetParent() is Node2D parent ? parent.ToGlobal(Position) : Position;
        set => Position = GetParent() is Node2D parent ? parent.ToLocal(value) : value;
    }

    /// <summary>Turns a point in this node's space into the world's.</summary>
    public Vector2 ToGlobal(Vector2 localPoint)
    {
        var point = (localPoint * Scale).Rotated(Rotation) + Position;
        return GetParent() is Node2D parent ? parent.ToGlobal(point) : point;
    }

    /// <summary>Turns a point in the world into this node's space.</summary>
    public Vector2 ToLocal(Vector2 globalPoint)
    {
        var point = GetParent() is Node2D parent ? parent.ToLocal(globalPoint) : globalPoint;
        return (point - Position).Rotated(-Rotation) / Scale;
    }
}
