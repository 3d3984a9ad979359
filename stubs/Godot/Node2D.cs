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

    /// <summary>The position in the world: the parent canvas items' transforms applied to Position.</summary>
    public Vector2 GlobalPosition
    {
        get => GetParent() is CanvasItem parent ? parent.GetGlobalTransform() * Position : Position;
        set => Position = GetParent() is CanvasItem parent ? parent.GetGlobalTransform().AffineInverse() * value : value;
    }

    /// <summary>Turns a point in the world into this node's space.</summary>
    public Vector2 ToLocal(Vector2 globalPoint)
    {
        var point = GetParent() is CanvasItem parent ? parent.GetGlobalTransform().AffineInverse() * globalPoint : globalPoint;
        return (point - Position).Rotated(-Rotation) / Scale;
    }
}
