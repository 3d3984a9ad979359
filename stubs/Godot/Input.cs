// Stand-in for the Godot engine (not the engine): input events, written from the calls in src/.
namespace Godot;

public enum MouseButton { None = 0, Left = 1, Right = 2, Middle = 3, WheelUp = 4, WheelDown = 5, WheelLeft = 6, WheelRight = 7 }

public partial class InputEvent : Resource
{
    /// <summary>The event being delivered, so that a control can accept it.</summary>
    internal static InputEvent? Current { get; set; }

    public bool IsAccepted { get; private set; }

    internal void Accept() => IsAccepted = true;
}

public partial class InputEventMouse : InputEvent
{
    public Vector2 Position { get; set; }
}

public partial class InputEventMouseMotion : InputEventMouse { }

public partial class InputEventMouseButton : InputEventMouse
{
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
}
