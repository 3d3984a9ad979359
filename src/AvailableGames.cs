/*
 * Shows a table of joinable games, one row per game reference, and keeps track of the single
 * selected row. Setting GameReferences clears the old rows, then builds a row from the loaded
 * scene for each reference and subscribes to its selection toggle. The toggle handler keeps at
 * most one row selected and raises SelectedGameChanged. Clear keeps only the header row and
 * unsubscribes from the rows it removes.
 */
using Gnostica.Game.Hub;
using Godot;
using System;

public partial class AvailableGames : VBoxContainer
{
    /// <summary>
    /// Child name that Clear skips when removing, so the column headers survive each refresh.
    /// </summary>
    private const string HEADER_ROW = "AvailableGameHeaders";

    private GameReference[] _gameReferences = [];
    private AvailableGame _selectedGame;
    private PackedScene _availableGameScene;
    private StyleBoxFlat _tableCellStylebox;

    public event EventHandler SelectedGameChanged;

    public GameReference[] GameReferences
    {
        get => _gameReferences;
        set
        {
            // Clear runs before the new array is stored, so a selection from the previous list is
            // dropped and reported first.
            Clear();
            _gameReferences = value;

            foreach (var gameReference in _gameReferences)
            {
                var availableGame = _availableGameScene.Instantiate<AvailableGame>();
                availableGame.GameReference = gameReference;
                availableGame.SelectionToggled += OnGameSelectionToggled;
                AddChild(availableGame);
            }
        }
    }

    public AvailableGames()
    {
        _availableGameScene = ResourceLoader.Load<PackedScene>("res://scenes/screens/join_game/available_game.tscn", cacheMode: ResourceLoader.CacheMode.Reuse);
        _tableCellStylebox = new StyleBoxFlat()
        {
            BorderColor = new Color("#153312"),
            BorderWidthBottom = 1,
            BorderWidthLeft = 1,
            BorderWidthRight = 1,
            BorderWidthTop = 1,
            ContentMarginLeft = 10,
            DrawCenter = false
        };
    }

    private void OnGameSelectionToggled(object _, AvailableGame.AvailableGameSelectionEventArgs e)
    {
        if (e.IsSelected)
        {
            // Selecting row B while A is selected calls A.Deselect and then records B.
            if (_selectedGame != null && _selectedGame != e.Source)
            {
                _selectedGame.Deselect();
            }
            _selectedGame = e.Source;
        }
        else if (_selectedGame == e.Source)
        {
            // Only the tracked row's own deselect clears the selection; a deselect from another
            // row leaves it.
            _selectedGame = null;
        }

        // Raised on every toggle, even when the tracked selection did not change.
        SelectedGameChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Clear()
    {
        foreach (var child in GetChildren())
        {
            if (child is AvailableGame ag)
            {
                ag.SelectionToggled -= OnGameSelectionToggled;
            }
            if (!child.Name.Equals(HEADER_ROW))
            {
                RemoveChild(child);
                child.QueueFree();
            }
        }
        // A selection that goes with its row is a change like any other, so listeners hear of it.
        if (_selectedGame == null) return;
        _selectedGame = null;
        SelectedGameChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ShowError(string errorMessage)
    {
        Clear();
        // An empty array adds no rows, so only the header and the error label remain.
        GameReferences = [];

        var errorLabel = new Label() {
            Text = errorMessage,
            SizeFlagsHorizontal = SizeFlags.Fill
        };
        // Gives the label the bordered table-cell look built in the constructor.
        errorLabel.AddThemeStyleboxOverride("normal", _tableCellStylebox);
        AddChild(errorLabel);
    }

    public GameReference GetSelectedGame()
    {
        return _selectedGame?.GameReference;
    }

    public override void _ExitTree()
    {
        // Unsubscribes from the remaining rows when this node leaves the tree.
        Clear();
    }
}
