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
    /// <summary>
    /// Whether the event presses the action: an action event names it outright, a mouse button
    /// press is one of the action's events in project.godot's input map.
    /// </summary>
    public bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false) => IsPressed() && this switch
    {
        InputEventAction named => named.Action == action,
        InputEventMouseButton button => System.Text.RegularExpressions.Regex.IsMatch(ProjectSettings.GetSetting("input/" + action).ToString(),
            $@"InputEventMouseButton,""button_index"":{(int)button.ButtonIndex}\b"),
        _ => false,
    };

    public virtual bool IsPressed() => false;
}

public partial class InputEventMouseButton
{
    public override bool IsPressed() => Pressed;
}

public partial class InputEventAction
{
    public override bool IsPressed() => Pressed;
}
