using System;
using Gnostica.Game.Hub;
using Godot;

/// <summary>
/// One row of the open games list (scene available_game.tscn): the game's name, owner and seats in
/// the %Name, %Owner and %Seats cells. The row is a toggle button; pressing it selects or
/// deselects the game.
/// </summary>
public partial class AvailableGame : Button
{
    /// <summary>Raised when the player selects or deselects the row.</summary>
    public event EventHandler<AvailableGameSelectionEventArgs>? SelectionToggled;

    /// <summary>The game the row shows; set before the row enters the tree.</summary>
    public GameReference GameReference { get; set; } = null!;

    public override void _Ready()
    {
        ToggleMode = true;
        GetNode<Label>("%Name").Text = GameReference.Name;
        GetNode<Label>("%Owner").Text = GameReference.Owner?.DisplayName ?? "";
        GetNode<Label>("%Seats").Text = GameReference.Seats.ToString();
        Toggled += OnToggled;
    }

    /// <summary>Unselects the row without raising SelectionToggled: the list deselects it when another row is chosen.</summary>
    public void Deselect() => SetPressedNoSignal(false);

    private void OnToggled(bool toggledOn) =>
        SelectionToggled?.Invoke(this, new AvailableGameSelectionEventArgs { IsSelected = toggledOn, Source = this });

    /// <summary>Whether the row is now selected, and the row.</summary>
    public class AvailableGameSelectionEventArgs : EventArgs
    {
        public bool IsSelected { get; init; }
        public AvailableGame Source { get; init; } = null!;
    }
}
