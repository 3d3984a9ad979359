// Stand-in for the Godot engine (not the engine): text fields, option lists, menus and dialogs, written from the calls in src/.
using System.Collections.Generic;

namespace Godot;

/// <summary>A one-line text field.</summary>
public partial class LineEdit : Control
{
    public string Text { get; set; } = "";
}

public partial class BaseButton
{
    /// <summary>Sets ButtonPressed without emitting toggled.</summary>
    public void SetPressedNoSignal(bool pressed) => _buttonPressed = pressed;
}

/// <summary>A window: the root, a popup or a dialog.</summary>
public partial class Window
{
    public bool Visible { get; set; } = true;

    /// <summary>Shows the window in the middle of its parent.</summary>
    public void PopupCentered(Vector2I? minsize = null) => Visible = true;
}

/// <summary>A menu of items, each with a label and an id; choosing one emits id_pressed with its id.</summary>
public partial class PopupMenu : Window
{
    private readonly List<(string Label, int Id)> _items = new();

    public new class SignalName : Window.SignalName
    {
        public static readonly StringName IdPressed = "id_pressed";
    }

    /// <summary>The id_pressed signal, with the chosen item's id.</summary>
    public event System.Action<long> IdPressed
    {
        add => Connect(SignalName.IdPressed, Callable.From(value));
        remove => Disconnect(SignalName.IdPressed, Callable.From(value));
    }

    public void AddItem(string label, int id = -1) => _items.Add((label, id < 0 ? _items.Count : id));

    public int ItemCount => _items.Count;

    public string GetItemText(int index) => _items[index].Label;

    public int GetItemId(int index) => _items[index].Id;

    public void Clear(bool freeSubmenus = false) => _items.Clear();
}

/// <summary>A button that opens its popup menu.</summary>
public partial class MenuButton : Button
{
    private readonly PopupMenu _popup = new() { Visible = false };

    public PopupMenu GetPopup() => _popup;
}

/// <summary>A dialog with a message and an OK button; hidden until popped up.</summary>
public partial class AcceptDialog : Window
{
    public AcceptDialog() => Visible = false;

    public string DialogText { get; set; } = "";
}
