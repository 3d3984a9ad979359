// Stand-in for the Godot engine (not the engine): the lobby's toggles, icon lists and cursor, written from the calls in src/.
namespace Godot;

/// <summary>A button that toggles a switch.</summary>
public partial class CheckButton : Button
{
    public CheckButton() => ToggleMode = true;
}

public static partial class Input
{
    /// <summary>The last image given to SetCustomMouseCursor (the stand-in shows no cursor).</summary>
    public static Resource? CustomMouseCursor { get; private set; }
}

public partial class Control
{
    /// <summary>Overrides a theme colour; the stand-in draws nothing, so it keeps none.</summary>
    public void AddThemeColorOverride(StringName name, Color color) { }
}

public partial class OptionButton
{
    private readonly PopupMenu _popup = new() { Visible = false };

    /// <summary>The list the button drops down.</summary>
    public PopupMenu GetPopup() => _popup;

    /// <summary>Adds an item with an icon; an id of -1 takes the item's index.</summary>
    public void AddIconItem(Texture2D texture, string label, int id = -1) => AddItem(label, id);

    /// <summary>Removes the item at the index; an index out of range is reported as an error and nothing changes.</summary>
    public void RemoveItem(int idx)
    {
        if (idx < 0 || idx >= _ids.Count)
        {
            GD.PrintErr($"OptionButton.RemoveItem: index {idx} is out of bounds ({_ids.Count} items).");
            return;
        }
        _ids.RemoveAt(idx);
        _labels.RemoveAt(idx);
    }

    /// <summary>Removes every item; nothing is selected then.</summary>
    public void Clear()
    {
        _ids.Clear();
        _labels.Clear();
        Selected = -1;
    }
}

public partial class PopupMenu
{
    /// <summary>Limits an item's icon width; the stand-in draws nothing.</summary>
    public void SetItemIconMaxWidth(int index, int width) { }

    /// <summary>Tints an item's icon; the stand-in draws nothing.</summary>
    public void SetItemIconModulate(int index, Color modulate) { }
}
