// Stand-in for the Godot engine (not the engine): the HUD's controls, canvas transforms and GUI signals, written from the calls in src/.
using System;

namespace Godot;

public partial class Panel : Control { }

public partial class CenterContainer : Container { }

public partial class GridContainer
{
    public int Columns { get; set; } = 1;
}

public partial class Button
{
    public Texture2D? Icon { get; set; }
}

/// <summary>A 2D affine transform: the images of the x and y axes, and the origin.</summary>
public readonly record struct Transform2D(Vector2 X, Vector2 Y, Vector2 Origin)
{
    internal static readonly Transform2D Identity = new(new Vector2(1, 0), new Vector2(0, 1), Vector2.Zero);

    /// <summary>Scales, then rotates, then moves to the position (a node's local transform).</summary>
    internal static Transform2D Of(float rotation, Vector2 scale, Vector2 position)
        => new(new Vector2(scale.X, 0).Rotated(rotation), new Vector2(0, scale.Y).Rotated(rotation), position);

    public static Vector2 operator *(Transform2D t, Vector2 v) => t.X * v.X + t.Y * v.Y + t.Origin;

    /// <summary>This transform applied after the child's: child space into this one's parent space.</summary>
    internal Transform2D Then(Transform2D child) => new(this * child.X - Origin, this * child.Y - Origin, this * child.Origin);

    public Transform2D AffineInverse()
    {
        var det = X.X * Y.Y - X.Y * Y.X;
        var ix = new Vector2(Y.Y, -X.Y) / det;
        var iy = new Vector2(-Y.X, X.X) / det;
        return new Transform2D(ix, iy, -(ix * Origin.X + iy * Origin.Y));
    }
}

/// <summary>An axis-aligned rectangle.</summary>
public readonly record struct Rect2(Vector2 Position, Vector2 Size)
{
    public bool HasPoint(Vector2 point)
        => point.X >= Position.X && point.Y >= Position.Y && point.X < Position.X + Size.X && point.Y < Position.Y + Size.Y;
}

public partial class CanvasItem
{
    /// <summary>The item's own transform in its parent's space.</summary>
    internal virtual Transform2D LocalTransform => Transform2D.Identity;

    /// <summary>From the item's space to the canvas: the transforms of it and its canvas-item parents.</summary>
    public Transform2D GetGlobalTransform()
        => GetParent() is CanvasItem parent ? parent.GetGlobalTransform().Then(LocalTransform) : LocalTransform;

    /// <summary>Here the same as GetGlobalTransform: the stand-in's canvas layers and cameras do not move what they draw.</summary>
    public Transform2D GetGlobalTransformWithCanvas() => GetGlobalTransform();
}

public partial class Node2D
{
    internal override Transform2D LocalTransform => Transform2D.Of(Rotation, Scale, Position);
}

public partial class Control
{
    public enum SizeFlags { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }

    public new class SignalName : CanvasItem.SignalName
    {
        public static readonly StringName GuiInput = "gui_input";
        public static readonly StringName Resized = "resized";
        public static readonly StringName MinimumSizeChanged = "minimum_size_changed";
    }

    public Vector2 Scale { get; set; } = Vector2.One;
    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
    public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;

    /// <summary>The resized signal: emitted when Size is set to another value.</summary>
    public event Action Resized
    {
        add => Connect(SignalName.Resized, Callable.From(value));
        remove => Disconnect(SignalName.Resized, Callable.From(value));
    }

    /// <summary>
    /// The minimum_size_changed signal: emitted when CustomMinimumSize is set to another value, and
    /// on a container when its children come or go or change theirs. The stand-in works out no
    /// minimum size from the children.
    /// </summary>
    public event Action MinimumSizeChanged
    {
        add => Connect(SignalName.MinimumSizeChanged, Callable.From(value));
        remove => Disconnect(SignalName.MinimumSizeChanged, Callable.From(value));
    }

    private bool _minimumSizeUpdating;

    /// <summary>
    /// Grows the size to the custom minimum size, as the engine lets no control be smaller, and emits
    /// minimum_size_changed here, then on the containers above, whose minimum sizes follow their
    /// children's. As in the engine, it follows once at the end of the frame, inside the tree.
    /// </summary>
    public void UpdateMinimumSize()
    {
        if (_minimumSizeUpdating) return;
        _minimumSizeUpdating = true;
        Callable.From(() =>
        {
            _minimumSizeUpdating = false;
            if (!IsInstanceValid(this) || !IsInsideTree()) return;
            Size = Size.Max(CustomMinimumSize);
            EmitSignal(SignalName.MinimumSizeChanged);
            (GetParent() as Container)?.UpdateMinimumSize();
        }).CallDeferred();
    }

    /// <summary>The gui_input signal: emitted with an input event aimed at this control.</summary>
    public event Action<InputEvent> GuiInput
    {
        add => Connect(SignalName.GuiInput, Callable.From(value));
        remove => Disconnect(SignalName.GuiInput, Callable.From(value));
    }

    internal override Transform2D LocalTransform => Transform2D.Of(0, Scale, Position);

    public Vector2 GlobalPosition => GetGlobalTransform().Origin;

    /// <summary>The control's rectangle on the canvas, scaled as drawn.</summary>
    public Rect2 GetGlobalRect()
    {
        var transform = GetGlobalTransform();
        return new Rect2(transform.Origin, transform * Size - transform.Origin);
    }
}

[Flags]
public enum MouseButtonMask { Left = 1 }

public partial class InputEventMouse
{
    /// <summary>The buttons held while the event happened.</summary>
    public MouseButtonMask ButtonMask { get; set; }
}
