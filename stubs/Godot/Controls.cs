// Stand-in for the Godot engine (not the engine): canvas items and GUI controls, written from the calls in src/.
using System.Collections.Generic;

namespace Godot;

public enum HorizontalAlignment { Left, Center, Right, Fill }
public enum VerticalAlignment { Top, Center, Bottom, Fill }

/// <summary>A node that is drawn.</summary>
public partial class CanvasItem : Node
{
    public bool Visible { get; set; } = true;
    public int ZIndex { get; set; }
}

/// <summary>A GUI control: minimum size, theme overrides, input.</summary>
public class Control : CanvasItem
{
    private readonly Dictionary<StringName, int> _themeOverrides = new();

    public Vector2 CustomMinimumSize { get; set; }

    public void AddThemeConstantOverride(StringName name, int constant) => _themeOverrides[name] = constant;

    public void AddThemeFontSizeOverride(StringName name, int fontSize) => _themeOverrides[name] = fontSize;

    public virtual void _GuiInput(InputEvent @event) { }

    /// <summary>Marks the event being handled as consumed.</summary>
    public void AcceptEvent() => InputEvent.Current?.Accept();
}

public class Container : Control { }
public class BoxContainer : Container { }
public class HBoxContainer : BoxContainer { }
public class VBoxContainer : BoxContainer { }
public class MarginContainer : Container { }
public class PanelContainer : Container { }
public class ScrollContainer : Container { }

public class TabContainer : Container
{
    private readonly Dictionary<int, Texture2D?> _icons = new();

    public void SetTabIcon(int tabIdx, Texture2D? icon) => _icons[tabIdx] = icon;

    public Texture2D? GetTabIcon(int tabIdx) => _icons.GetValueOrDefault(tabIdx);
}

public class Label : Control
{
    public string Text { get; set; } = "";
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
}

public class RichTextLabel : Control
{
    public string Text { get; set; } = "";
}

public class ColorRect : Control
{
    public Color Color { get; set; } = Colors.White;
}

public class TextureRect : Control
{
    public enum ExpandModeEnum { KeepSize, IgnoreSize, FitWidth, FitWidthProportional, FitHeight, FitHeightProportional }

    public Texture2D? Texture { get; set; }
    public ExpandModeEnum ExpandMode { get; set; }
}
