// Stand-in for the Godot engine (not the engine): the 2D camera and the input actions that move it, written from the calls in src/.
namespace Godot;

/// <summary>A 2D camera; the stand-in draws nothing, so it only holds where it looks and its zoom.</summary>
public partial class Camera2D : Node2D
{
    public Vector2 Zoom { get; set; } = Vector2.One;
}

/// <summary>An input action (project.godot's input map) pressed or released, as a host or test pushes it.</summary>
public partial class InputEventAction : InputEvent
{
    public StringName Action { get; set; } = "";
    public bool Pressed { get; set; }
}

public partial class InputEvent
{
    /// <summary>Whether the event presses the action; the stand-in's events name their action outright.</summary>
    public bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false)
        => this is InputEventAction { Pressed: true } pressed && pressed.Action == action;

    public virtual bool IsPressed() => false;
}

public partial class InputEventMouseButton
{
    public override bool IsPressed() => Pressed;
}
