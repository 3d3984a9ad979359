// Stand-in for the Godot engine (not the engine): process modes, tree signals and the small helpers the tabletop calls, written from the calls in src/.
namespace Godot;

public partial class Node
{
    public enum ProcessModeEnum { Inherit, Pausable, WhenPaused, Always, Disabled }

    private bool? _processUnhandledInput;

    /// <summary>Disabled stops the node and, through Inherit, its children from processing and taking input.</summary>
    public ProcessModeEnum ProcessMode { get; set; }

    public new partial class SignalName
    {
        public static readonly StringName TreeExiting = "tree_exiting";
    }

    /// <summary>The tree_exiting signal: the node is about to leave the tree.</summary>
    public event System.Action TreeExiting
    {
        add => Connect(SignalName.TreeExiting, Callable.From(value));
        remove => Disconnect(SignalName.TreeExiting, Callable.From(value));
    }

    public T GetParent<T>() where T : class => (T)(object)GetParent()!;

    /// <summary>_UnhandledInput reaches a node that overrides it, unless turned off here.</summary>
    public void SetProcessUnhandledInput(bool enable) => _processUnhandledInput = enable;

    internal bool CanProcess() => ProcessMode switch
    {
        ProcessModeEnum.Disabled => false,
        ProcessModeEnum.Inherit => GetParent()?.CanProcess() ?? true,
        _ => true,
    };

    internal bool IsProcessingUnhandledInput() => _processUnhandledInput ?? Overrides(GetType(), nameof(_UnhandledInput));
}

public partial class Viewport
{
    public Vector2 GetMousePosition() => MousePosition;

    /// <summary>The part of the world the viewport shows: the window's size from the origin.</summary>
    public Rect2 GetVisibleRect() => new(Vector2.Zero, GetTree().Root.Size);
}

public partial class Control
{
    public void SetPosition(Vector2 position, bool keepOffsets = false) => Position = position;

    public Vector2 GetMinimumSize() => CustomMinimumSize;
}

public partial class Camera2D
{
    public bool Enabled { get; set; } = true;
}

public partial class Sprite2D
{
    public bool Centered { get; set; } = true;
}

public partial class Label
{
    public bool ClipText { get; set; }
}

public partial class HSeparator : Control { }

public partial class ScrollBar : Range
{
    public double MaxValue { get; set; }
    public double Page { get; set; }
}

public partial class VScrollBar : ScrollBar { }

/// <summary>A scrolling view; the stand-in lays nothing out, so its content never overflows.</summary>
public partial class ScrollContainer
{
    private readonly VScrollBar _vScrollBar = new();

    public int ScrollVertical { get; set; }

    public VScrollBar GetVScrollBar() => _vScrollBar;
}

public static partial class OS
{
    /// <summary>The stand-in is a debug build when it is compiled as one.</summary>
    public static bool IsDebugBuild()
    {
#if DEBUG
        return true;
#else
        return false;
#endif
    }
}

public readonly partial record struct Vector2
{
    public Vector2 Lerp(Vector2 to, float weight) => this + (to - this) * weight;
}

public readonly partial record struct Vector2I
{
    public static Vector2I operator /(Vector2I v, int d) => new(v.X / d, v.Y / d);
}
