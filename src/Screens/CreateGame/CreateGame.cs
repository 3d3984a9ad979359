using System;
using Gnostica.Client.Networking;
using Godot;

namespace Gnostica.Client.Screens.CreateGame;
using Game = Gnostica.Game.Game;

/// <summary>
/// The CreateGame class handles the logic for creating new games. It is a
/// sub-screen of the JoinGame screen. The game name, password and number of
/// seats entered on this screen are sent to the game hub, which creates the
/// game.
/// </summary>
public partial class CreateGame : Node2D
{
    /// <summary>
    /// This signal happens after the server creates the game.
    /// </summary>
    public event EventHandler<GameReferenceEventArgs>? GameCreated;

    /// <summary>
    /// This signal is raised whenever this screen is closed.
    /// </summary>
    public event EventHandler? ScreenClosed;

    /// <summary>
    /// This instance variable stores the LineEdit Node associated with the
    /// game name value.
    /// </summary>
    private LineEdit _nameTextBox = null!;

    /// <summary>
    /// This instance variable stores the LineEdit Node associated with the
    /// game password value.
    /// </summary>
    private LineEdit _passwordTextBox = null!;

    /// <summary>
    /// This instance variable stores the dropdown node which determines the
    /// number of seats that the game will have to be joined/played by players
    /// on.
    /// </summary>
    private OptionButton _seatsDropdown = null!;

    /// <summary>
    /// This instance variable stores the button Node associated with the go
    /// back/close button of this sub-screen.
    /// </summary>
    private Button _closeButton = null!;

    /// <summary>
    /// This instance variable stores the MarginContainer within which the other
    /// nodes are contained.
    /// </summary>
    private MarginContainer _contentContainer = null!;

    /// <summary>
    /// The AcceptDialog popup instance handling failed game creation.
    /// </summary>
    private AcceptDialog _creationFailedDialog = null!;

    /// <summary>
    /// The audio stream which is played when accepting an action (selecting a
    /// dropdown item, etc).
    /// </summary>
    private AudioStreamPlayer _uiAcceptSfx = null!;

    /// <summary>
    /// The audio stream which is played when the back button is pressed.
    /// </summary>
    private AudioStreamPlayer _uiBackSfx = null!;

    /// <summary>
    /// The audio stream which is played when a primary action (submitting
    /// credentials, creating game, joining game, etc) action is successful.
    /// </summary>
    private AudioStreamPlayer _uiPrimarySfx = null!;

    /// <summary>
    /// The networking client that handles sending and receive requests to and from the Gnostica gRPC server.
    /// </summary>
    private readonly GameHubClient _gameHubClient = new();

    /// <summary>
    /// Called when the node enters the scene tree for the first time. We set up
    /// the node instance variables, bind event handlers, and lay out the screen.
    /// </summary>
    public override void _Ready()
    {
        Input.SetCustomMouseCursor(ResourceLoader.Load<Texture>("res://assets/cursors/player_default.png"));
        _nameTextBox = GetNode<LineEdit>("%Name");
        _passwordTextBox = GetNode<LineEdit>("%Password");
        _seatsDropdown = GetNode<OptionButton>("%Seats");
        _closeButton = GetNode<Button>("%Close");
        _contentContainer = GetNode<MarginContainer>("%Content");
        _creationFailedDialog = GetNode<AcceptDialog>("%CreationFailedDialog");
        _uiAcceptSfx = GetNode<AudioStreamPlayer>("%UIAcceptSfx");
        _uiBackSfx = GetNode<AudioStreamPlayer>("%UIBackSfx");
        _uiPrimarySfx = GetNode<AudioStreamPlayer>("%UIPrimarySfx");

        // Both hub events are unsubscribed in _ExitTree, so the hub never calls back into a screen
        // that has left the tree.
        _gameHubClient.GameCreated += OnGameCreated;
        _gameHubClient.GameCreationFailed += OnGameCreationFailed;

        // Do this once so it happens automatically the first time.
        OnWindowResized();

        // Connect window resize event
        GetTree().Root.SizeChanged += OnWindowResized;
    }

    /// <summary>
    /// Removes our subscriptions to game creation events from the hub and to
    /// window resizing when we are no longer referenced in the scene tree.
    /// </summary>
    public override void _ExitTree()
    {
        _gameHubClient.GameCreated -= OnGameCreated;
        _gameHubClient.GameCreationFailed -= OnGameCreationFailed;
        GetTree().Root.SizeChanged -= OnWindowResized;
    }

    /// <summary>
    /// This method is bound to the create game button's "pressed" event. It
    /// plays the primary sound and asks the game hub to create a game with the
    /// entered name, password and number of seats.
    /// </summary>
    private void OnCreateGameButtonPressed()
    {
        // Each item's id holds its seat count; with nothing selected (-1) nothing is sent.
        var seats = _seatsDropdown.GetSelectedId();
        if (seats < 1)
        {
            return;
        }
        _uiPrimarySfx.Play();
        _gameHubClient.CreateGame(_nameTextBox.Text, _passwordTextBox.Text, (uint)seats);
    }

    /// <summary>
    /// This method is bound to the created notification from the hub. It
    /// raises the GameCreated event on the main thread.
    /// </summary>
    private void OnGameCreated(object? sender, GameReferenceEventArgs e)
    {
        // The hub may raise this off the main thread, so the event is deferred to run on the main
        // thread where listeners can touch nodes.
        Callable.From(() => GameCreated?.Invoke(this, e)).CallDeferred();
    }

    /// <summary>
    /// Handler for creation failed logic.
    /// </summary>
    private void OnGameCreationFailed(object? sender, EventArgs e)
    {
        Game.LogError("Failed to create game.");
        // Deferred for the same reason: popping up a dialog is a node operation that must happen
        // on the main thread.
        Callable.From(() => _creationFailedDialog.PopupCentered()).CallDeferred();
    }

    /// <summary>
    /// Handler for closing logic.
    /// </summary>
    private void OnCloseClicked()
    {
        _uiBackSfx.Play();
        // Only raises the event; freeing or hiding this screen is left to whoever listens.
        ScreenClosed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Centres the content container in the window and pins the close button near the top-right
    /// corner.
    /// </summary>
    private void OnWindowResized()
    {
        Vector2I viewportSize = GetTree().Root.Size;

        // Integer-vector arithmetic against the container's size; for example a 1920x1080 window
        // and a 800x600 container give a position of (560, 240).
        _contentContainer.Position = (viewportSize - _contentContainer.Size) / 2;

        // Keeps the button's right edge 64 pixels from the window's right edge and its top 32
        // pixels down, whatever the window width.
        _closeButton.Position = new(viewportSize.X - _closeButton.Size.X - 64, 32);
    }
}
