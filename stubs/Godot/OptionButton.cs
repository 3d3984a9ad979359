// Stand-in for the Godot engine (not the engine): the option button, written from the calls in src/.
using System.Collections.Generic;

namespace Godot;

/// <summary>A button that drops down a list of items, each with an id; Selected is an item index (-1 for none).</summary>
public partial class OptionButton : Button
{
    private readonly List<int> _ids = new();

    public int Selected { get; set; } = -1;

    public new class SignalName : BaseButton.SignalName
    {
        /// <summary>An item chosen from the list, with its index (setting Selected does not emit it).</summary>
        public static readonly StringName ItemSelected = "item_selected";
    }

    private readonly List<string> _labels = new();

    /// <summary>Adds an item; an id of -1 takes the item's index.</summary>
    public void AddItem(string label, int id = -1)
    {
        _ids.Add(id == -1 ? _ids.Count : id);
        _labels.Add(label);
    }

    public int ItemCount => _ids.Count;

    public string GetItemText(int idx) => _labels[idx];

    public int GetItemId(int idx) => _ids[idx];

    public int GetItemIndex(int id) => _ids.IndexOf(id);

    /// <summary>Selects the item at the index (-1 selects none).</summary>
    public void Select(int idx) => Selected = idx;

    /// <summary>The id of the selected item, or -1 when none is selected.</summary>
    public int GetSelectedId() => Selected < 0 ? -1 : _ids[Selected];
}
