// Stand-in for the Godot engine (not the engine): canvas items and GUI controls, written from the calls in src/.
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public enum HorizontalAlignment { Left, Center, Right, Fill }
public enum VerticalAlignment { Top, Center, Bottom, Fill }

/// <summary>A node that is drawn.</summary>
public partial class CanvasItem : Node
{
    private bool _visible = true;

    public new class SignalName : Node.SignalName
    {
        public static readonly StringName VisibilityChanged = "visibility_changed";
    }

    /// <summary>The visibility_changed signal: emitted when Visible changes.</summary>
    public event System.Action VisibilityChanged
    {
        add => Connect(SignalName.VisibilityChanged, Callable.From(value));
        remove => Disconnect(SignalName.VisibilityChanged, Callable.From(value));
    }

    public bool Visible
    {
        get => _visible;
        set => SetAndEmit(ref _visible, value, SignalName.VisibilityChanged);
    }

    public void Show() => Visible = true;

    public void Hide() => Visible = false;

    public int ZIndex { get; set; }
    public Material? Material { get; set; }
    public Color Modulate { get; set; } = Colors.White;
    public Color SelfModulate { get; set; } = Colors.White;

    /// <summary>The world of the tree the item is in.</summary>
    public World2D GetWorld2D() => GetTree().World;

    /// <summary>The pointer's position in the world (the stand-in draws with no camera offset).</summary>
    public Vector2 GetGlobalMousePosition() => GetViewport().MousePosition;
}

/// <summary>A GUI control: minimum size, theme overrides, input.</summary>
public partial class Control : CanvasItem
{
    public enum MouseFilterEnum { Stop, Pass, Ignore }

    private protected readonly Dictionary<StringName, int> _themeOverrides = new();

    private Vector2 _customMinimumSize, _size;

    public Vector2 CustomMinimumSize
    {
        get => _customMinimumSize;
        set
        {
            if (_customMinimumSize == value) return;
            _customMinimumSize = value;
            UpdateMinimumSize();
        }
    }

    public Vector2 Position { get; set; }

    public Vector2 Size
    {
        get => _size;
        set => SetAndEmit(ref _size, value, SignalName.Resized);
    }

    public MouseFilterEnum MouseFilter { get; set; }

    /// <summary>Takes the keyboard focus; the stand-in has no keyboard, so it keeps no focus.</summary>
    public void GrabFocus() { }

    public void AddThemeConstantOverride(StringName name, int constant) => _themeOverrides[name] = constant;

    public void AddThemeFontSizeOverride(StringName name, int fontSize) => _themeOverrides[name] = fontSize;

    public virtual void _GuiInput(InputEvent @event) { }

    /// <summary>Marks the event being handled as consumed.</summary>
    public void AcceptEvent() => InputEvent.Current?.Accept();
}

/// <summary>A control that holds others; its minimum size changes as its children come and go.</summary>
public partial class Container : Control
{
    public Container()
    {
        var changed = Callable.From<Node>(_ => OnChildrenChanged());
        Connect(Node.SignalName.ChildEnteredTree, changed);
        Connect(Node.SignalName.ChildExitingTree, changed);
    }

    /// <summary>A child came or went: the minimum size follows at once; as in the engine, the layout on the next frame.</summary>
    private void OnChildrenChanged()
    {
        UpdateMinimumSize();
        Callable.From(() =>
        {
            if (IsInstanceValid(this)) Arrange(GetChildren().OfType<Control>().Where(c => c.Visible && !c.IsQueuedForDeletion()).ToList());
        }).CallDeferred();
    }

    /// <summary>Places the visible children; a plain container leaves them where they are.</summary>
    private protected virtual void Arrange(List<Control> children) { }

    /// <summary>The theme's constant, or the engine's default of 4.</summary>
    private protected int Separation(StringName name) => _themeOverrides.GetValueOrDefault(name, 4);
}

/// <summary>
/// Lays its visible controls out in <see cref="Columns"/> columns, row by row, each cell as large as
/// the largest of them, the theme's "h_separation" and "v_separation" apart.
/// </summary>
public partial class GridContainer : Container
{
    private protected override void Arrange(List<Control> children)
    {
        var cell = children.Aggregate(Vector2.Zero, (largest, child) => largest.Max(child.Size.Max(child.CustomMinimumSize)));
        var step = cell + new Vector2(Separation("h_separation"), Separation("v_separation"));
        for (var i = 0; i < children.Count; i++) children[i].Position = new Vector2(i % Columns, i / Columns) * step;
    }
}

/// <summary>
/// Lays its visible controls out one after another, each at its size (or minimum size), the theme's
/// "separation" apart: along a row in an HBoxContainer, down a column in a VBoxContainer.
/// </summary>
public partial class BoxContainer : Container
{
    private protected override void Arrange(List<Control> children)
    {
        var vertical = this is VBoxContainer;
        var at = 0f;
        foreach (var child in children)
        {
            child.Position = vertical ? new Vector2(0, at) : new Vector2(at, 0);
            var size = child.Size.Max(child.CustomMinimumSize);
            at += (vertical ? size.Y : size.X) + Separation("separation");
        }
    }
}

public partial class HBoxContainer : BoxContainer { }
public partial class VBoxContainer : BoxContainer { }
public partial class MarginContainer : Container { }
public partial class PanelContainer : Container { }
public partial class ScrollContainer : Container { }

public partial class TabContainer : Container
{
    /// <summary>Sets a tab's icon; the stand-in draws no tabs.</summary>
    public void SetTabIcon(int tabIdx, Texture2D? icon) { }
}

/// <summary>A layer drawn apart from its parents; it does not inherit their visibility.</summary>
public partial class CanvasLayer : Node
{
    public bool Visible { get; set; } = true;
    public int Layer { get; set; } = 1;
}

public partial class BaseButton : Control
{
    public bool Disabled { get; set; }
    public bool ToggleMode { get; set; }
    private bool _buttonPressed;

    /// <summary>The pressed state; setting it to a new value emits toggled (SetPressedNoSignal does not).</summary>
    public bool ButtonPressed
    {
        get => _buttonPressed;
        set => SetAndEmit(ref _buttonPressed, value, SignalName.Toggled, value);
    }

    public new class SignalName : Control.SignalName
    {
        public static readonly StringName Pressed = "pressed";
        public static readonly StringName Toggled = "toggled";
    }

    /// <summary>The pressed signal: the scene or the host emits it.</summary>
    public event System.Action Pressed
    {
        add => Connect(SignalName.Pressed, Callable.From(value));
        remove => Disconnect(SignalName.Pressed, Callable.From(value));
    }

    /// <summary>The toggled signal, with the new state.</summary>
    public event System.Action<bool> Toggled
    {
        add => Connect(SignalName.Toggled, Callable.From(value));
        remove => Disconnect(SignalName.Toggled, Callable.From(value));
    }
}

public partial class Button : BaseButton
{
    public string Text { get; set; } = "";
}

/// <summary>A button that toggles a check mark.</summary>
public partial class CheckBox : Button
{
    public CheckBox() => ToggleMode = true;
}

public partial class Label : Control
{
    public string Text { get; set; } = "";
    public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }
    public TextServer.AutowrapMode AutowrapMode { get; set; }
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
}

public partial class RichTextLabel : Control
{
    public string Text { get; set; } = "";

    public new class SignalName : Control.SignalName
    {
        /// <summary>A link in the text clicked, with its meta value.</summary>
        public static readonly StringName MetaClicked = "meta_clicked";
    }
}

public partial class ColorRect : Control
{
    public Color Color { get; set; } = Colors.White;
}

public partial class TextureRect : Control
{
    public enum ExpandModeEnum { KeepSize, IgnoreSize, FitWidth, FitWidthProportional, FitHeight, FitHeightProportional }
    public enum StretchModeEnum { Scale, Tile, Keep, KeepCentered, KeepAspect, KeepAspectCentered, KeepAspectCovered }

    public StretchModeEnum StretchMode { get; set; }
    public Texture2D? Texture { get; set; }
    public ExpandModeEnum ExpandMode { get; set; }
}

/// <summary>The text server's settings.</summary>
public static partial class TextServer
{
    public enum OverrunBehavior { NoTrimming, TrimChar, TrimWord, TrimEllipsis, TrimWordEllipsis }
    public enum AutowrapMode { Off, Arbitrary, Word, WordSmart }
}
