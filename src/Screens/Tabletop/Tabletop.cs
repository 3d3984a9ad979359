/*
 * Drives the client's game table as a Godot node. It turns server game-state messages into board,
 * hand, stash, auction and opponent views, and turns the local player's moves into actions sent
 * back over a GameClient. Incoming updates are re-posted with CallDeferred and then handled one at
 * a time under a semaphore. Each is passed to the phase handler chosen by GameState.Phase, and
 * those handlers call back into the internal methods here. Full-state methods rebuild every view
 * from GameState, while the patch methods merge partial states before and after their animations.
 * The node also broadcasts the local cursor on a physics-frame interval and eases other players'
 * cursor sprites toward the positions it receives.
 */
using Godot;
using Gnostica.Game;
using Gnostica.Game.Hub;
using Gnostica.Client.Components.Card;
using Gnostica.Client.Components.Minion;
using Gnostica.Client.Components.Wasteland;
using Gnostica.Client.Components;
using Gnostica.Client.Screens.Tabletop.PhaseHandlers;
using Gnostica.Client.Networking;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Player = Gnostica.Game.Player;
using Card = Gnostica.Client.Components.Card.Card;
using Minion = Gnostica.Client.Components.Minion.Minion;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Gnostica.Client.Screens.Tabletop;
using Game = Gnostica.Game.Game;

public partial class Tabletop : Node2D
{
    //% Nodes

    internal CanvasLayer HudLayer { get; private set; } = null!;

    internal Hand Hand { get; private set; } = null!;

    internal Stash Stash { get; private set; } = null!;

    internal Deck Deck { get; private set; } = null!;

    internal Discard Discard { get; private set; } = null!;

    internal HBoxContainer OtherPlayers { get; private set; } = null!;

    internal Panel CardPlayPanel { get; private set; } = null!;

    internal CardPlayZone CardPlayZone { get; private set; } = null!;

    internal CardPlayZone AuctionCardPlayZone { get; private set; } = null!;

    internal OtherPlayersPanel OtherPlayersPanel { get; private set; } = null!;

    internal HintPanel HintPanel { get; private set; } = null!;

    internal Auction AuctionPanel { get; private set; } = null!;

    //% Resources

    internal GameState GameState { get; private set; } = new GameState();

    /// <summary>
    /// The local user's entry in GameState.Players. It is reassigned by full overwrites, victory
    /// and any patch that carries players, and IsSelf, the hand, the stash and TakeTurn all read
    /// it.
    /// </summary>
    internal Player Self { get; private set; } = null!;

    /// <summary>
    /// Raised by OnCloseGamePressed after the network is disconnected; the Tabletop does not free
    /// itself there.
    /// </summary>
    public event EventHandler? ScreenClosed;
    /// <summary>
    /// Raised once the victory overlay has been shown, after input and camera processing were
    /// switched off.
    /// </summary>
    public event EventHandler? GameOverShown;

    /// <summary>
    /// Must be assigned before the node enters the tree, because _Ready hands it to the action
    /// history panel, and before Go, which connects with it.
    /// </summary>
    public GameReference GameReference { get; set; } = null!;

    private Camera2D _camera = null!;
    internal CameraController PlayArea = null!;
    /// <summary>
    /// Offset added to every board coordinate after scaling by the 280-unit space pitch, so board
    /// space (0,0) sits at (11700, 11700) in PlayArea space.
    /// </summary>
    private const int ZERO_COORDINATE = 11700;
    private const int CARD_PADDING = 10;
    /// <summary>
    /// Z index given to cards while they fly between zones, so they draw over the board; cursor
    /// sprites use 200 to stay above them.
    /// </summary>
    internal const int CARD_ZINDEX_DURING_ANIMATION = 100;

    internal const int FULL_STASH = 15;

    private CanvasLayer _tableSurfaceLayer = null!;
    private CanvasLayer _gameLoadingOverlay = null!;
    private ColorRect _shadowPanel = null!;
    private TextureRect _tableSurface = null!;
    private ColorRect _fogShadow = null!;
    private LoadingSpinner _loadingSpinner = null!;
    /// <summary>
    /// Loaded when the field is initialised; the final-turn material is applied to the announce
    /// icon and label whenever the final turn is announced.
    /// </summary>
    private ShaderMaterial _activePlayerMaterial = ResourceLoader.Load<ShaderMaterial>("res://scenes/components/active_player_shader_material.tres");
    private ShaderMaterial _announceFinalTurnMaterial = ResourceLoader.Load<ShaderMaterial>("res://scenes/components/announce_final_turn_shader_material.tres");

    private PackedScene _cardScene = ResourceLoader.Load<PackedScene>("res://scenes/components/card/card.tscn");
    private PackedScene _wastelandScene = ResourceLoader.Load<PackedScene>("res://scenes/components/wasteland/wasteland.tscn");
    private PackedScene _minionScene = ResourceLoader.Load<PackedScene>("res://scenes/components/minion/minion.tscn");
    private PackedScene _minionDropZoneScene = ResourceLoader.Load<PackedScene>("res://scenes/components/minion/drop_zone.tscn");
    private PackedScene _cardDropZoneScene = ResourceLoader.Load<PackedScene>("res://scenes/components/card/drop_zone.tscn");
    private PackedScene _otherPlayerScene = ResourceLoader.Load<PackedScene>("res://scenes/screens/tabletop/other_player.tscn");
    private PackedScene _stashDropZoneScene = ResourceLoader.Load<PackedScene>("res://scenes/components/minion/stash_drop_zone.tscn");
    private PackedScene _otherPlayerDropZoneScene = ResourceLoader.Load<PackedScene>("res://scenes/components/minion/other_player_drop_zone.tscn");
    private PackedScene _cardBrowserScene = ResourceLoader.Load<PackedScene>("res://scenes/screens/tabletop/card_browser.tscn");

    internal static Vector2 ComputeBoardSpacePosition(BoardSpace bs)
    {
        return ComputeBoardSpacePosition(bs.X, bs.Y);
    }

    /// <summary>
    /// Maps grid coordinates to PlayArea pixels at 280 units per space. For example, (-2, 1) gives
    /// x = -560 + 11700 = 11140 and y = 280 + 11700 = 11980.
    /// </summary>
    internal static Vector2 ComputeBoardSpacePosition(int x, int y)
    {
        var xPos = x * 280 + ZERO_COORDINATE;
        var yPos = y * 280 + ZERO_COORDINATE;
        return new Vector2(xPos, yPos);
    }

    /// <summary>
    /// Sent with each full state, and used as the target score for the local score indicator and
    /// for each opponent panel.
    /// </summary>
    private GameLength _gameLength = GameLength.Standard;
    private readonly GameClient _network = new GameClient();
    /// <summary>
    /// Indexed by (int)GamePhase in SwitchPhase and HandleVictory, so the array order must match
    /// the numeric values of GamePhase.
    /// </summary>
    private readonly IGamePhaseHandler[] _phaseHandlers;
    /// <summary>
    /// The handler that receives every non-victory update; it changes only through SwitchPhase or
    /// HandleVictory.
    /// </summary>
    private IGamePhaseHandler _phaseHandler;
    /// <summary>
    /// The other players, starting with the one seated after the local player and wrapping around;
    /// the opponent panels and the auction panel are filled in this order.
    /// </summary>
    private readonly List<Player> _otherPlayersInTurnOrder = new List<Player>();

    private Button _closeGameButton = null!;
    private Button _actionHistoryButton = null!;
    private ActionHistoryPanel _actionHistoryPanel = null!;

    private Panel _playerHandAndMinionsPanel = null!;
    private Panel _deckAndDiscardPanel = null!;
    private GameOverOverlay _gameOverOverlay = null!;
    private Button _announceVictoryButton = null!;
    private TextureRect _announceFinalTurnIcon = null!;
    private Label _announceFinalTurnLabel = null!;
    private PanelContainer _endTurnPanel = null!;
    private Button _undoButton = null!;
    private Button _endTurnButton = null!;

    private PlayerStateIndicator _activePlayerIndicator = null!;
    private TurnGuidancePanel _turnGuidancePanel = null!;
    private ScoreIndicator _scoreIndicator = null!;

    // SFX
    private AudioStreamPlayer _uiAcceptSfx = null!;
    private AudioStreamPlayer _uiBackSfx = null!;
    private AudioStreamPlayer _uiPrimarySfx = null!;
    private AudioStreamPlayer _panelSlideOnTableSfx = null!;
    private AudioStreamPlayer _announceFinalTurnSfx = null!;

    private Tween _panelPositionTween = null!;

    /// <summary>
    /// Starts on the first handler, so the SwitchPhase call in _Ready always has a current handler
    /// to Exit.
    /// </summary>
    public Tabletop()
    {
        _phaseHandlers =
        [
            new UnspecifiedPhaseHandler(this),
            new SetupPhaseHandler(this),
            new AuctionPhaseHandler(this),
            new MainPhaseHandler(this),
            new CompletedPhaseHandler(),
        ];
        _phaseHandler = _phaseHandlers[0];
    }

    /// <summary>
    /// Resolves the scene's unique nodes, wires UI events, sizes the window-dependent layout,
    /// enters the phase handler for the initial GameState and finally subscribes to the network
    /// events.
    /// </summary>
    public override void _Ready()
    {
        PlayArea = GetNode<CameraController>("%PlayArea");
        _tableSurfaceLayer = GetNode<CanvasLayer>("%TableSurface");
        HudLayer = GetNode<CanvasLayer>("%HUDLayer");
        _gameLoadingOverlay = GetNode<CanvasLayer>("%GameLoadingOverlay");

        _closeGameButton = GetNode<Button>("%CloseGameButton");
        _actionHistoryButton = GetNode<Button>("%ActionHistoryButton");
        _actionHistoryPanel = GetNode<ActionHistoryPanel>("%ActionHistoryPanel");
        // The resolvers let the history panel turn player ids into factions and names from
        // whatever GameState holds at the time of the lookup.
        _actionHistoryPanel.GameReference = GameReference;
        _actionHistoryPanel.FactionResolver = ResolveFactionById;
        _actionHistoryPanel.NameResolver = ResolveNameById;
        _actionHistoryButton.Toggled += OnActionHistoryButtonToggled;
        _shadowPanel = GetNode<ColorRect>("%ShadowPanel");
        _loadingSpinner = GetNode<LoadingSpinner>("%LoadingSpinner");
        _tableSurface = GetNode<TextureRect>("%Surface");
        _fogShadow = GetNode<ColorRect>("%Fog");

        Hand = GetNode<Hand>("%Hand");
        Stash = GetNode<Stash>("%Stash");
        Deck = GetNode<Deck>("%Deck");
        Discard = GetNode<Discard>("%Discard");
        Discard.Clicked += OnDiscardClicked;
        OtherPlayers = GetNode<HBoxContainer>("%OtherPlayers");

        _camera = GetNode<Camera2D>("Camera");
        // The camera and the canvas layers follow the node's own visibility; OnVisibilityChanged
        // applies the same sync later.
        _camera.Enabled = Visible;
        _deckAndDiscardPanel = GetNode<Panel>("%DeckAndDiscard");
        CardPlayPanel = GetNode<Panel>("%CardPlayPanel");
        OtherPlayersPanel = GetNode<OtherPlayersPanel>("%OtherPlayersPanel");
        _playerHandAndMinionsPanel = GetNode<Panel>("%PlayerHandAndMinions");
        _activePlayerIndicator = GetNode<PlayerStateIndicator>("%ActivePlayerIndicator");
        _scoreIndicator = GetNode<ScoreIndicator>("%ScoreIndicator");
        AuctionPanel = GetNode<Auction>("%Auction");
        CardPlayZone = GetNode<CardPlayZone>("%CardPlayZone");
        AuctionCardPlayZone = GetNode<CardPlayZone>("%AuctionCardPlayZone");
        HintPanel = GetNode<HintPanel>("%HintPanel");
        _gameOverOverlay = GetNode<GameOverOverlay>("%GameOverOverlay");
        _gameOverOverlay.ExitGameRequested += OnGameOverExitGameRequested;

        _endTurnPanel = GetNode<PanelContainer>("%EndTurnPanel");
        _undoButton = GetNode<Button>("%UndoButton");
        _endTurnButton = GetNode<Button>("%EndTurnButton");
        _announceVictoryButton = GetNode<Button>("%AnnounceVictoryButton");
        _announceFinalTurnIcon = GetNode<TextureRect>("%AnnounceVictoryIcon");
        _announceFinalTurnLabel = GetNode<Label>("%AnnounceVictoryLabel");
        _turnGuidancePanel = GetNode<TurnGuidancePanel>("%TurnGuidancePanel");

        _uiAcceptSfx = GetNode<AudioStreamPlayer>("%UIAcceptSfx");
        _uiBackSfx = GetNode<AudioStreamPlayer>("%UIBackSfx");
        _uiPrimarySfx = GetNode<AudioStreamPlayer>("%UIPrimarySfx");
        _panelSlideOnTableSfx = GetNode<AudioStreamPlayer>("%PanelSlideOnTableSfx");
        _announceFinalTurnSfx = GetNode<AudioStreamPlayer>("%AnnounceFinalTurnSfx");

        var rootSize = GetTree().Root.Size;
        // On a window at least 1440 pixels in both dimensions the zoom is reset to 1; smaller
        // windows keep the zoom set in the scene.
        if (Math.Min(rootSize.X, rootSize.Y) >= 1440)
        {
            _camera.Zoom = Vector2.One;
        }
        // Called once so the layout is right before the first resize event, then subscribed for
        // later resizes.
        OnWindowSizeChanged();
        GetTree().Root.SizeChanged += OnWindowSizeChanged;

        _tableSurfaceLayer.Visible = Visible;
        HudLayer.Visible = Visible;
        _gameLoadingOverlay.Visible = Visible;

        // Exits the constructor's initial handler and enters the one for the phase of the default
        // GameState, also setting the camera lock.
        SwitchPhase();

        _network.GameStateUpdated += OnGameStateUpdated;
        _network.CursorPositionReceived += OnCursorPositionReceived;
    }

    /// <summary>
    /// Detaches from the root's resize signal so the root no longer calls into a node outside the
    /// tree; the network handlers are removed in Dispose instead.
    /// </summary>
    public override void _ExitTree()
    {
        GetTree().Root.SizeChanged -= OnWindowSizeChanged;
        _gameOverOverlay.ExitGameRequested -= OnGameOverExitGameRequested;
    }

    private void OnWindowSizeChanged()
    {
        // The shadow panel and spinner are null-checked because RemoveGameLoadingOverlay clears
        // those references.
        var windowSize = GetTree().Root.Size;

        if (_shadowPanel != null)
        {
            _shadowPanel.Size = windowSize;
        }

        _tableSurface.Size = windowSize;
        _fogShadow.Size = windowSize;
        // Keeps the close button 32 pixels in from the top-right corner; with a 1920-wide window
        // and a 64-wide button it lands at (1824, 32).
        _closeGameButton.Position = new Vector2(windowSize.X - _closeGameButton.Size.X - 32, 32);
        // Centres the action history button horizontally under the close button, 16 pixels below
        // it.
        _actionHistoryButton.Position = new Vector2(
            _closeGameButton.Position.X + (_closeGameButton.Size.X - _actionHistoryButton.Size.X) / 2,
            _closeGameButton.Position.Y + _closeGameButton.Size.Y + 16);
        if (_loadingSpinner != null)
        {
            _loadingSpinner.Position = windowSize / 2;
        }
        // Anchors the turn guidance panel to the bottom-right corner, stacked above the end-turn
        // panel.
        _turnGuidancePanel.SetPosition(new Vector2(windowSize.X - _turnGuidancePanel.Size.X, windowSize.Y - _endTurnPanel.Size.Y - _turnGuidancePanel.Size.Y), false);
    }

    /// <summary>
    /// Opens the game and cursor streams, and enables physics processing so the cursor broadcast in
    /// _PhysicsProcess starts running.
    /// </summary>
    public void Go()
    {
        _network.ConnectToGame(GameReference);
        _network.ConnectCursorStream(GameReference);
        SetPhysicsProcess(true);
    }

    /// <summary>
    /// Cursor updates are considered on every eighth physics frame and sent only after the pointer
    /// has moved more than three units on either axis.
    /// </summary>
    private const int CursorBroadcastInterval = 8;
    private const float CursorMovementThreshold = 3f;
    private int _cursorPhysicsFrameCount = 0;

    /// <summary>
    /// On a qualifying frame the global mouse position is compared with the last one sent. For
    /// example, from (100, 100) a move to (102, 104) is sent, since Y changed by 4, while a move to
    /// (102, 103) is not.
    /// </summary>
    public override void _PhysicsProcess(double delta)
    {
        _cursorPhysicsFrameCount++;
        if (_cursorPhysicsFrameCount % CursorBroadcastInterval == 0)
        {
            var viewport = GetViewport();
            var mousePos = viewport.GetMousePosition();
            // A pointer outside the viewport sends nothing, but the frame counter has already
            // advanced.
            if (!viewport.GetVisibleRect().HasPoint(mousePos))
            {
                return;
            }

            var globalPos = GetGlobalMousePosition();
            if (Mathf.Abs(globalPos.X - _lastCursorPositionSent.X) > CursorMovementThreshold ||
                Mathf.Abs(globalPos.Y - _lastCursorPositionSent.Y) > CursorMovementThreshold)
            {
                _network.SendCursorPosition(new CursorPosition
                {
                    X = globalPos.X,
                    Y = globalPos.Y,
                });
                _lastCursorPositionSent = globalPos;
            }
        }
    }

    /// <summary>
    /// Compares ids rather than object references, because Self is replaced by fresh Player objects
    /// on every update.
    /// </summary>
    private bool IsSelf(Player p) => Self.Id.Equals(p.Id);

    /// <summary>
    /// Serialises the message and schedules HandleGameStateUpdate with CallDeferred, so the work
    /// runs during the main loop's idle time; byte[] is used because a Godot Callable argument must
    /// be a Variant-compatible type.
    /// </summary>
    private void OnGameStateUpdated(object? sender, GameStateUpdate state)
    {
        Callable.From<byte[]>(HandleGameStateUpdate).CallDeferred(state.ToByteArray());
    }

    /// <summary>
    /// Guarded by IsNodeReady because the camera and layers are only resolved in _Ready; the
    /// loading overlay may already have been freed.
    /// </summary>
    private void OnVisibilityChanged()
    {
        if (IsNodeReady())
        {
            _camera.Enabled = Visible;
            _tableSurfaceLayer.Visible = Visible;
            HudLayer.Visible = Visible;
            _gameLoadingOverlay?.Visible = Visible;
        }
    }

    private readonly SemaphoreSlim _gameStateUpdateSemaphore = new SemaphoreSlim(1);
    /// <summary>
    /// Runs as async void from a deferred call. It re-parses the bytes, waits its turn on the
    /// semaphore and releases it in the finally block, even when a handler throws or the victory
    /// path returns early.
    /// </summary>
    private async void HandleGameStateUpdate(byte[] gameStateUpdateProto)
    {
        var state = GameStateUpdate.Parser.ParseFrom(gameStateUpdateProto);
        // Updates are processed one at a time; a handler awaits animations, and without this gate
        // a later update could start patching state while an earlier one is still mid-animation.
        // Per instance; serialises this table's updates.
        await _gameStateUpdateSemaphore.WaitAsync();

        try
        {
            // A victory message skips the phase handler and the follow-up steps entirely, because
            // HandleVictory switches to the completed handler and freezes the table.
            if (state.DataCase == GameStateUpdate.DataOneofCase.VictoryState)
            {
                HandleVictory(state.VictoryState);
                return;
            }

            // The camera bounds are refreshed after the handler, since the handler may have added
            // board spaces. Cursor cleanup then uses the freshly updated connection states, and
            // the history entry is appended last.
            await _phaseHandler.HandleGameStateUpdate(state);
            PlayArea.UpdateCameraBoundaries();
            UpdateCursorSpritesForDisconnects();
            ForwardPartialStateToActionHistory(state);
        }
        finally
        {
            _gameStateUpdateSemaphore.Release();
        }
    }

    /// <summary>
    /// Plays the back sound, closes the network connection and notifies the owner of the screen;
    /// the game-over overlay's exit request takes the same path.
    /// </summary>
    internal void OnCloseGamePressed()
    {
        _uiBackSfx.Play();
        _network.Disconnect();
        ScreenClosed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Adopts the final state, deletes the current game record, cancels hints and hands control to
    /// the completed handler. It does this directly rather than through SwitchPhase, so the camera
    /// lock is left untouched. It then stops camera, cursor broadcast and input processing before
    /// showing the overlay.
    /// </summary>
    private void HandleVictory(VictoryGameState victory)
    {
        GameState = victory.State;
        // First throws if the signed-in user is missing from the final player list.
        Self = GameState.Players.First(player => player.Id == Game.Instance.User.Id);
        CurrentGame.Delete();

        // Player can alt+tab during their turn to dismiss the hints if they want.
        HintPanel.CancelAllHints();

        _phaseHandler.Exit();
        _phaseHandler = _phaseHandlers[(int)GamePhase.Completed];
        _phaseHandler.Enter();

        PlayArea.ProcessMode = ProcessModeEnum.Disabled;
        SetPhysicsProcess(false);
        SetProcessInput(false);
        SetProcessUnhandledInput(false);
        _gameOverOverlay.ShowVictory(victory);
        GameOverShown?.Invoke(this, EventArgs.Empty);
    }

    private void OnGameOverExitGameRequested(object? sender, EventArgs e)
    {
        OnCloseGamePressed();
    }

    private void OnActionHistoryButtonToggled(bool isPressed)
    {
        _actionHistoryPanel.Visible = isPressed;
    }

    /// <summary>
    /// The keyboard shortcut flips the button without emitting Toggled and then calls the handler
    /// directly, so the panel's visibility changes exactly once per key press.
    /// </summary>
    public override void _UnhandledInput(InputEvent @event)
    {
        if (@event.IsActionPressed("toggle_action_history"))
        {
            GetViewport().SetInputAsHandled();
            var newPressed = !_actionHistoryButton.ButtonPressed;
            _actionHistoryButton.SetPressedNoSignal(newPressed);
            OnActionHistoryButtonToggled(newPressed);
        }
    }

    /// <summary>
    /// A linear scan of the current players; an unknown id yields PlayerFaction.Unspecified.
    /// </summary>
    private PlayerFaction ResolveFactionById(string playerId)
    {
        foreach (var p in GameState.Players)
        {
            if (p.Id == playerId)
            {
                return p.Faction;
            }
        }
        return PlayerFaction.Unspecified;
    }

    /// <summary>
    /// Same scan as the faction resolver; an unknown id yields an empty name.
    /// </summary>
    private string ResolveNameById(string playerId)
    {
        foreach (var p in GameState.Players)
        {
            if (p.Id == playerId)
            {
                return p.Name;
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// The network events are detached before the client is disposed, so a late event cannot reach
    /// this node. Phase handlers are disposed only if they implement IDisposable.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _network.GameStateUpdated -= OnGameStateUpdated;
            _network.CursorPositionReceived -= OnCursorPositionReceived;
            _network.Dispose();
            foreach (var phaseHandler in _phaseHandlers)
            {
                (phaseHandler as IDisposable)?.Dispose();
            }
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Refreshes the score, the indicator and the announce button for the local player, and each
    /// opponent panel for the others. It looks those panels up by player id, which relies on
    /// OverwritePlayerStates having created them under that name.
    /// </summary>
    private void UpdatePlayerStates()
    {
        foreach (var player in GameState.Players)
        {
            if (Self.Id.Equals(player.Id))
            {
                _activePlayerIndicator.Player = player;
                SetScore(player);

                // Once the final turn is announced, the toggle is locked pressed and disabled and
                // the glow material applied. Otherwise the toggle is re-enabled, and its pressed
                // state and materials are left as they are.
                if (player.HasAnnouncedFinalTurn)
                {
                    _announceVictoryButton.ButtonPressed = true;
                    _announceVictoryButton.Disabled = true;

                    _announceFinalTurnIcon.Material = _announceFinalTurnMaterial;
                    _announceFinalTurnLabel.Material = _announceFinalTurnMaterial;
                }
                else
                {
                    _announceVictoryButton.Disabled = false;
                }
            }
            else
            {
                var otherPlayerPanel = OtherPlayers.GetNode<OtherPlayer>(player.Id);
                otherPlayerPanel.UpdateInGame(player);
            }
        }
    }

    private void SetScore(Player self)
    {
        _scoreIndicator.CurrentScore = self.PointTotal;
    }

    /// <summary>
    /// Slides the card-play, deck-and-discard and hand panels so they sit left of and below the
    /// current board, optionally panning the camera once the slide finishes.
    /// </summary>
    internal void AdjustPanelPositionsAndPanCamera(bool panCamera)
    {
        var boardSpaces = GameState.Board;
        // An empty board has no extent; Min and Max would throw on it.
        if (boardSpaces.Count == 0)
        {
            return;
        }

        var minX = boardSpaces.Min(bs => bs.X);
        var maxX = boardSpaces.Max(bs => bs.X);
        var minY = boardSpaces.Min(bs => bs.Y);
        var maxY = boardSpaces.Max(bs => bs.Y);

        // The panel goes 570 units left of the leftmost column and 250 below the lowest row. With
        // minX = -1 and maxY = 2 it targets (10850, 12510), which puts deck-and-discard at (10850,
        // 11840) and the hand panel at (11190, 12530).
        var cardPlayPanelTargetPos = new Vector2(minX * 280 + ZERO_COORDINATE - 570, maxY * 280 + ZERO_COORDINATE + 250);
        // The sound and tween only run when the target differs, so an unchanged board causes no
        // movement and no pan.
        if (!cardPlayPanelTargetPos.Equals(CardPlayPanel.Position))
        {
            _panelSlideOnTableSfx.Play();

            // All three panels move in parallel over 0.75 seconds; the Finished handler fires once
            // the last of them arrives.
            _panelPositionTween = CreateTween().SetParallel();
            _panelPositionTween.TweenProperty(CardPlayPanel, PropertyNodePaths.Position, cardPlayPanelTargetPos, 0.75);
            _panelPositionTween.TweenProperty(_deckAndDiscardPanel, PropertyNodePaths.Position, new Vector2(cardPlayPanelTargetPos.X, cardPlayPanelTargetPos.Y - 670), 0.75);
            _panelPositionTween.TweenProperty(_playerHandAndMinionsPanel, PropertyNodePaths.Position, new Vector2(cardPlayPanelTargetPos.X + 340, cardPlayPanelTargetPos.Y + 20), 0.75);
            if (panCamera)
            {
                _panelPositionTween.Finished += PanCameraSoDeckAndHandAreVisible;
            }
        }
    }

    /// <summary>
    /// The camera is locked while the phase is Unspecified or Setup and free in every other phase.
    /// </summary>
    private void SetCameraLock()
    {
        switch (GameState.Phase)
        {
            case GamePhase.Unspecified:
            case GamePhase.Setup:
                PlayArea.CameraLock = CameraController.CameraLockState.Locked;
                break;

            default:
                PlayArea.CameraLock = CameraController.CameraLockState.Unlocked;
                break;
        }
    }

    private void PanCameraSoDeckAndHandAreVisible()
    {
        // Remove event handler and do not set tween to null because we want
        // to be able to manipulate the tween again when the turn ends so we can execute the following lines.
        _panelPositionTween.Finished -= PanCameraSoDeckAndHandAreVisible;

        // Takes the point just outside the card-play panel's bottom-left corner, padded by
        // CARD_PADDING, through PlayArea's global transform. It then shifts by half the window
        // right and up; on a 1920x1080 window that adds (960, -540).
        var cardPlayRectPosition = PlayArea.GetGlobalTransform() * new Vector2(CardPlayPanel.Position.X - CARD_PADDING, CardPlayPanel.Position.Y + CardPlayPanel.Size.Y + CARD_PADDING);
        var screenSize = GetTree().Root.Size;
        var panToPosition = cardPlayRectPosition + new Vector2(screenSize.X / 2.0f, -screenSize.Y / 2.0f);
        PlayArea.PanCameraToPosition(panToPosition);
    }

    /// <summary>
    /// Frees the overlay and clears the references to it and its children, so the resize and
    /// visibility handlers skip them from now on; a second call is harmless.
    /// </summary>
    internal void RemoveGameLoadingOverlay()
    {
        _gameLoadingOverlay?.QueueFree();
        _gameLoadingOverlay = null!;
        _shadowPanel = null!;
        _loadingSpinner = null!;
    }

    /// <summary>
    /// Runs as async void. Discard animations are awaited before the action is sent, and Self is
    /// marked as no longer on turn locally without waiting for the server. Callers swap
    /// ProposedAction for a fresh object right after calling, but this method keeps the reference
    /// it was given, so the sent action is unaffected.
    /// </summary>
    internal async void TakeTurn(PlayerAction action)
    {
        await DiscardActiveCardsIfNecessary(action);
        _uiAcceptSfx.Play();
        // Only the player's id is attached to the action, not the whole player record.
        action.Player = new Player { Id = Self.Id };
        // A pressed announce toggle announces the final turn with the move sent, whichever state
        // made the move's action after the toggle was pressed.
        action.IsAnnouncingFinalTurn = _announceVictoryButton.ButtonPressed;
        Self.IsCurrentTurn = false;
        _network.SendPlayerAction(action);
    }

    /// <summary>
    /// Only card plays from hand or from the board can complete cards in the play zone; any other
    /// action, or one with no Action set, passes straight through.
    /// </summary>
    internal async Task DiscardActiveCardsIfNecessary(PlayerAction action)
    {
        switch (action.Action?.ActionCase)
        {
            case Gnostica.Game.Action.ActionOneofCase.CardFromHand:
                await DiscardCompletedCardsRecursive(action.Action.CardFromHand.Card, action.Action.CardFromHand.MinionActivations);
                break;

            case Gnostica.Game.Action.ActionOneofCase.CardFromBoard:
                await DiscardCompletedCardsRecursive(action.Action.CardFromBoard.Card, action.Action.CardFromBoard.MinionActivations);
                break;
        }
    }

    /// <summary>
    /// Walks the activations depth-first, so drawn cards nested inside inner actions are discarded
    /// before the card that drew them. It only descends into an inner card that has at least one
    /// activation of its own.
    /// </summary>
    private async Task DiscardCompletedCardsRecursive(Gnostica.Game.Card card, RepeatedField<MinionActivation> activations)
    {
        foreach (var activation in activations)
        {
            var innerCard = activation.InnerAction?.InnerCard?.Card;
            var innerActivations = activation.InnerAction?.InnerCard?.MinionActivations;
            if (innerCard != null && innerActivations != null && innerActivations.Count > 0)
            {
                await DiscardCompletedCardsRecursive(innerCard, innerActivations);
            }
        }

        // The card leaves the play zone only when its activations are fully resolved for the count
        // the card expects; otherwise it stays for a later continuation.
        if (activations.AllFullyResolved(card.ExpectedActivationCount()))
        {
            // Special cases...

            // A17* has a special ability:
            // "Place the discarded card into play on top of any space on the board with ability: Grow (select which side to activate)."
            if (card.Id == CardIdentifier.A17Star &&
                activations.Any(activation => activation.Type == MinionActionType.Grow &&
                    activation.CardSource == CardSourceType.Discard &&
                    activation.ReplacementCard?.Id == card.Id))
            {
                // Special case in which the card remains in play.
                CardPlayZone.GetCardNode(card.Id)?.QueueFree();
            }
            else
            {
                // Every completed card other than the A17* case animates to the discard pile.
                await DiscardCardFromCardPlayZone(card.Id);
            }

        }
    }

    /// <summary>
    /// Does nothing when the card is not in the play zone. Otherwise it tweens the node to the
    /// discard pile over half a second, then records the discard and re-lays out the remaining
    /// play-zone cards.
    /// </summary>
    private async Task DiscardCardFromCardPlayZone(CardIdentifier cardId)
    {
        var cardNode = CardPlayZone.GetCardNode(cardId);
        if (cardNode == null)
        {
            return;
        }

        // The discard model only needs the card's id.
        var cardToDiscard = new Gnostica.Game.Card { Id = cardId };
        var targetPosition = Discard.GlobalPosition;
        var tween = CreateTween().SetTrans(Tween.TransitionType.Cubic);
        tween.TweenProperty(cardNode, PropertyNodePaths.GlobalPosition, targetPosition, 0.5);
        await ToSignal(tween, Tween.SignalName.Finished);
        cardNode.WasDiscarded();
        Discard.AddCard(cardToDiscard);

        CardPlayZone.LayoutCards();
    }

    /// <summary>
    /// The name is optional; callers that later find a card by name, such as the play zone, pass or
    /// set the card id's text.
    /// </summary>
    internal Card InstantiateCard(CardIdentifier cardId, string? name = default)
    {
        var card = _cardScene.Instantiate<Card>();
        card.CardId = cardId;
        if (name != null)
        {
            card.Name = name;
        }
        return card;
    }

    /// <summary>
    /// Faction and colour come from the owning player in the current GameState; First throws if the
    /// owner id is missing from it.
    /// </summary>
    internal Minion InstantiateMinion(Gnostica.Game.Minion m)
    {
        var owner = GameState.Players.First(p => p.Id.Equals(m.Id.OwnerId));

        var minion = _minionScene.Instantiate<Minion>();
        minion.Size = m.Size;
        minion.Faction = owner.Faction;
        minion.Color = owner.Color;
        minion.Ordinal = m.Id.Ordinal;
        minion.OwnerId = m.Id.OwnerId;
        minion.Orientation = m.Orientation;
        return minion;
    }

    /// <summary>
    /// Reuses an existing drop zone on the same space unless it is queued for deletion, so repeated
    /// highlighting does not stack zones.
    /// </summary>
    internal DropZoneScene InstantiateMinionDropZone(BoardSpace boardspace)
    {
        var existing = PlayArea.GetChildren(false)
            .OfType<DropZoneScene>()
            .FirstOrDefault(dz => !dz.IsQueuedForDeletion() && dz.BoardSpace.X == boardspace.X && dz.BoardSpace.Y == boardspace.Y);

        if (existing != null)
            return existing;

        var newDropZone = _minionDropZoneScene.Instantiate<DropZoneScene>();
        // Minion drop zones sit at Z index 1 and card drop zones at 2, so card zones draw above
        // minion zones on the same space.
        newDropZone.ZIndex = 1;
        newDropZone.BoardSpace = boardspace;
        newDropZone.Position = ComputeBoardSpacePosition(boardspace.X, boardspace.Y);
        PlayArea.AddChild(newDropZone);

        return newDropZone;
    }

    /// <summary>
    /// Created at the stash's position inside the hand-and-minions panel on every call, with no
    /// reuse.
    /// </summary>
    internal StashDropZone InstantiateStashDropZone()
    {
        var dropZone = _stashDropZoneScene.Instantiate<StashDropZone>();
        dropZone.Position = Stash.Position;
        _playerHandAndMinionsPanel.AddChild(dropZone);
        return dropZone;
    }

    internal OtherPlayerDropZone InstantiateOtherPlayerDropZone(string playerId)
    {
        var dropZone = _otherPlayerDropZoneScene.Instantiate<OtherPlayerDropZone>();
        var otherPlayerPanel = GetOtherPlayerPanel(playerId);

        // Converts the bottom-left corner of the opponent's HUD panel from canvas coordinates into
        // PlayArea's local space, so the zone appears under that panel as laid out at the time of
        // the call.
        var targetPosition = PlayArea.GetGlobalTransformWithCanvas().AffineInverse() * (otherPlayerPanel.GlobalPosition + new Vector2(0, otherPlayerPanel.Size.Y));
        dropZone.Position = targetPosition;
        PlayArea.AddChild(dropZone);
        return dropZone;
    }

    /// <summary>
    /// Same reuse rule as the minion drop zone, keyed on board coordinates.
    /// </summary>
    internal Components.Card.DropZone InstantiateCardDropZone(BoardSpace boardspace)
    {
        var existing = PlayArea.GetChildren(false)
            .OfType<Components.Card.DropZone>()
            .FirstOrDefault(dz => !dz.IsQueuedForDeletion() && dz.BoardSpace.X == boardspace.X && dz.BoardSpace.Y == boardspace.Y);

        if (existing != null)
            return existing;

        var newDropZone = _cardDropZoneScene.Instantiate<Components.Card.DropZone>();
        newDropZone.ZIndex = 2;
        newDropZone.BoardSpace = boardspace;
        newDropZone.Position = ComputeBoardSpacePosition(boardspace.X, boardspace.Y);
        PlayArea.AddChild(newDropZone);
        return newDropZone;
    }

    /// <summary>
    /// The node takes the board space's node name so GetBoardSpaceNode and UpdateWastelandStates
    /// can find it. The BoardSpaces group lets OverwriteBoardState remove it on the next rebuild.
    /// </summary>
    internal Card PlaceCardOnBoard(BoardSpace boardSpace, Gnostica.Game.Card card)
    {
        var cardNode = InstantiateCard(card.Id);
        cardNode.Name = boardSpace.GetNodeName();
        cardNode.Position = ComputeBoardSpacePosition(boardSpace.X, boardSpace.Y);
        cardNode.Face = Card.CardFacing.FaceUp;
        cardNode.AddToGroup(NodeGroupNames.BoardSpaces);
        PlayArea.AddChild(cardNode);

        return cardNode;
    }

    /// <summary>
    /// Named the same way as a board card, so GetBoardSpaceNode finds a wasteland on the same
    /// lookup.
    /// </summary>
    internal Wasteland PlaceWastelandOnBoard(BoardSpace boardSpace)
    {
        var wasteland = _wastelandScene.Instantiate<Wasteland>();
        wasteland.Name = boardSpace.GetNodeName();
        wasteland.Position = ComputeBoardSpacePosition(boardSpace.X, boardSpace.Y);
        PlayArea.AddChild(wasteland);

        return wasteland;
    }

    /// <summary>
    /// Exits the old handler, picks the one for GameState.Phase and sets the camera lock before
    /// entering it, so Enter already sees the new lock state.
    /// </summary>
    internal void SwitchPhase()
    {
        _phaseHandler.Exit();
        _phaseHandler = _phaseHandlers[(int)GameState.Phase];

        SetCameraLock();
        _phaseHandler.Enter();
    }

    /// <summary>
    /// Shows the end-turn panel with its buttons enabled as requested and mirrors the current
    /// ProposedAction in the guidance panel.
    /// </summary>
    internal void ProposePlayerAction(bool canEndTurn, bool canUndo = true)
    {
        _endTurnPanel.Visible = true;
        _endTurnButton.Disabled = !canEndTurn;
        _undoButton.Disabled = !canUndo;

        _turnGuidancePanel.SetPlayerAction(ProposedAction);
    }

    // When set, the Discard button calls this instead of the default CardBrowser flow.
    internal System.Action? DiscardClickedOverride { get; set; }

    /// <summary>
    /// A phase handler may claim the discard click through DiscardClickedOverride. Otherwise a
    /// browser of the discard pile opens on the HUD and frees itself when closed.
    /// </summary>
    private void OnDiscardClicked(object? sender, EventArgs e)
    {
        if (DiscardClickedOverride != null)
        {
            DiscardClickedOverride();
            return;
        }

        var browser = _cardBrowserScene.Instantiate<CardBrowser>();
        browser.Mode = CardBrowserMode.Discard;
        browser.Cards = Discard.Cards;
        browser.PanelClosed += OnDiscardBrowserClosed;
        HudLayer.AddChild(browser);
    }

    /// <summary>
    /// The sender is always the browser subscribed in OnDiscardClicked; the handler is removed
    /// before the browser is freed.
    /// </summary>
    private void OnDiscardBrowserClosed(object? sender, EventArgs e)
    {
        var browser = (CardBrowser)sender!;
        browser.PanelClosed -= OnDiscardBrowserClosed;
        browser.QueueFree();
    }

    /// <summary>
    /// The move being assembled by the phase handlers. It is replaced by a fresh object after every
    /// submit or undo.
    /// </summary>
    internal PlayerAction ProposedAction = new PlayerAction();

    /// <summary>
    /// Shrinks the guidance panel to its minimum size and re-anchors it bottom-right. With a
    /// 1920x1080 window, a 400x200 panel and a 60-high end-turn panel, it lands at (1520, 820).
    /// </summary>
    private void OnGuidancePanelMinimumSizeChanged()
    {
        var minimumSize = _turnGuidancePanel.GetMinimumSize();
        var windowSize = GetTree().Root.Size;

        _turnGuidancePanel.Size = minimumSize;
        _turnGuidancePanel.SetPosition(new Vector2(windowSize.X - _turnGuidancePanel.Size.X, windowSize.Y - _endTurnPanel.Size.Y - _turnGuidancePanel.Size.Y), false);
    }

    /// <summary>
    /// Rebuilds every view from the unchanged GameState before the handler restarts the turn, so
    /// nothing dragged during the abandoned move stays on screen.
    /// </summary>
    private void OnUndoButtonPressed()
    {
        ResetToCurrentState();

        _endTurnPanel.Visible = false;
        // Cleared before the turn restarts, which on a continuation turn proposes the card in
        // progress again.
        ProposedAction = new PlayerAction();
        _turnGuidancePanel.SetPlayerAction(ProposedAction);
        _phaseHandler.RestartTurn();
    }

    /// <summary>
    /// The handler's EndTurn runs before the action is sent; the fresh ProposedAction and the
    /// cleared guidance panel are ready for the next turn.
    /// </summary>
    private void OnEndTurnButtonPressed()
    {
        _endTurnPanel.Visible = false;
        _phaseHandler.EndTurn();

        TakeTurn(ProposedAction);
        ProposedAction = new PlayerAction();
        _turnGuidancePanel.SetPlayerAction(ProposedAction);
    }

    /// <summary>
    /// The same submit sequence as the end-turn button, for handlers that finish a turn without it.
    /// </summary>
    internal void SubmitCurrentTurn()
    {
        _endTurnPanel.Visible = false;
        _phaseHandler.EndTurn();

        TakeTurn(ProposedAction);
        ProposedAction = new PlayerAction();
        _turnGuidancePanel.SetPlayerAction(ProposedAction);
    }

    /// <summary>
    /// Records the flag on the move in progress and toggles the glow; TakeTurn reads the button
    /// again when sending, so the button state wins.
    /// </summary>
    private void OnAnnounceVictoryButtonToggled(bool isPressed)
    {
        ProposedAction.IsAnnouncingFinalTurn = isPressed;

        if (isPressed)
        {
            _announceFinalTurnIcon.Material = _announceFinalTurnMaterial;
            _announceFinalTurnLabel.Material = _announceFinalTurnMaterial;
            PlayAnnounceFinalTurnSfx();
        }
        else
        {
            _announceFinalTurnIcon.Material = null;
            _announceFinalTurnLabel.Material = null;
        }
    }

    internal void PlayAnnounceFinalTurnSfx()
    {
        _announceFinalTurnSfx.Play();
    }

    /// <summary>
    /// Redraws deck, discard, player, auction, board and play-zone views from GameState without
    /// changing GameState itself.
    /// </summary>
    internal void ResetToCurrentState()
    {
        OverwriteDeckAndDiscardStates();
        OverwritePlayerStates();
        OverwriteAuctionState();
        OverwriteBoardState();
        SetActiveCard();
    }

    /// <summary>
    /// Returns the hand's centre in PlayArea space, which is the coordinate space of cards animated
    /// there from the deck.
    /// </summary>
    internal Vector2 GetPlayerHandAnimationTargetPosition()
    {
        return _playerHandAndMinionsPanel.Position + Hand.Position + Hand.Size / 2;
    }

    internal Vector2 GetPlayerHandAnimationTargetPositionOnHudLayer()
    {
        // Returns the hand's centre in canvas coordinates, for cards animated on the HUD layer.
        return Hand.GetGlobalTransformWithCanvas() * (Hand.Size / 2);
    }

    internal Vector2 GetPlayerStashAnimationTargetGlobalPosition()
    {
        return Stash.GlobalPosition + Stash.Size / 2;
    }

    /// <summary>
    /// Matches PlayArea's direct children by board-space node name, returning the card or wasteland
    /// there, or null when none matches.
    /// </summary>
    internal Node2D? GetBoardSpaceNode(BoardSpace bs)
    {
        return PlayArea.GetChildren(false).FirstOrDefault(n => n.Name.Equals(bs.GetNodeName())) as Node2D;
    }

    internal Card? FindCardOnBoard(CardIdentifier cardId)
    {
        return PlayArea.GetChildren(false).OfType<Card>().FirstOrDefault(c => c.CardId == cardId);
    }

    /// <summary>
    /// First throws when no stash minion has this size and ordinal.
    /// </summary>
    internal Minion FindMinionInStash(MinionSize size, uint ordinal)
    {
        return Stash.GetChildren(false).OfType<Minion>().First(m => m.Size == size && m.Ordinal == ordinal);
    }

    /// <summary>
    /// Opponent panels are named by player id when OverwritePlayerStates creates them.
    /// </summary>
    internal OtherPlayer GetOtherPlayerPanel(string playerId)
    {
        return OtherPlayers.GetNode<OtherPlayer>(playerId);
    }

    internal IEnumerable<OtherPlayer> GetAllOtherPlayerPanels()
    {
        return OtherPlayers.GetChildren(includeInternal: false).OfType<OtherPlayer>();
    }

    internal TurnGuidancePanel GetTurnGuidancePanel()
    {
        return _turnGuidancePanel;
    }

    // Remote player cursor sprites: one per connected player, drawn in that
    // player's color and eased towards the last received position.
    private readonly Dictionary<string, Sprite2D> _cursorSprites = new Dictionary<string, Sprite2D>();
    /// <summary>
    /// Latest received position per remote player; _Process moves each sprite toward it.
    /// </summary>
    private readonly Dictionary<string, Godot.Vector2> _cursorTargets = new Dictionary<string, Godot.Vector2>();
    private Godot.Vector2 _lastCursorPositionSent = Godot.Vector2.Zero;
    /// <summary>
    /// Each frame a sprite covers a quarter of the remaining distance: a 100-unit gap shrinks to
    /// 75, then 56.25.
    /// </summary>
    private const float CursorLerpWeight = 0.25f;

    /// <summary>
    /// Deferred with the same byte round-trip as game-state updates.
    /// </summary>
    internal void OnCursorPositionReceived(object? sender, CursorPositionUpdate update)
    {
        Callable.From<byte[]>(HandleCursorPositionUpdate).CallDeferred(update.ToByteArray());
    }

    /// <summary>
    /// Drops updates without a position, echoes of the local player's own cursor, and cursors of
    /// unknown or disconnected players.
    /// </summary>
    private void HandleCursorPositionUpdate(byte[] bytes)
    {
        var update = CursorPositionUpdate.Parser.ParseFrom(bytes);
        if (update.Position == null)
        {
            return;
        }

        // Self can still be null if a cursor update arrives before the first full state.
        if (Self != null && update.PlayerId == Self.Id)
        {
            return;
        }

        var player = GameState.Players.FirstOrDefault(p => p.Id == update.PlayerId);
        if (player == null || !player.IsConnected)
        {
            return;
        }

        var targetGlobal = new Vector2(update.Position.X, update.Position.Y);
        if (!_cursorSprites.TryGetValue(update.PlayerId, out var sprite))
        {
            // A new sprite is placed straight at the first position, so it does not glide in from
            // the origin.
            sprite = CreateCursorSprite(player);
            _cursorSprites[update.PlayerId] = sprite;
            sprite.GlobalPosition = targetGlobal;
        }

        _cursorTargets[update.PlayerId] = targetGlobal;
    }

    /// <summary>
    /// The texture path is built from the lower-cased name of the player's colour, so a colour
    /// named Blue loads player_blue.png. The sprite is parented to the Tabletop and drawn at Z
    /// index 200.
    /// </summary>
    private Sprite2D CreateCursorSprite(Player player)
    {
        var sprite = new Sprite2D();
        var colorName = player.Color.ToString().ToLowerInvariant();
        sprite.Texture = ResourceLoader.Load<Texture2D>($"res://assets/cursors/player_{colorName}.png");
        sprite.Centered = false;
        sprite.Scale = new Vector2(0.8f, 0.8f);
        sprite.ZIndex = 200;
        AddChild(sprite);
        return sprite;
    }

    /// <summary>
    /// Eases every known cursor sprite toward its target once per frame, so the glide speed depends
    /// on the frame rate.
    /// </summary>
    public override void _Process(double delta)
    {
        foreach (var (playerId, sprite) in _cursorSprites)
        {
            if (_cursorTargets.TryGetValue(playerId, out var target))
            {
                sprite.GlobalPosition = sprite.GlobalPosition.Lerp(target, CursorLerpWeight);
            }
        }
    }

    /// <summary>
    /// Frees the sprite and forgets the target of each player now marked disconnected; a later
    /// update from that player creates a new sprite.
    /// </summary>
    internal void UpdateCursorSpritesForDisconnects()
    {
        foreach (var player in GameState.Players)
        {
            if (!player.IsConnected && _cursorSprites.TryGetValue(player.Id, out var sprite))
            {
                sprite.QueueFree();
                _cursorSprites.Remove(player.Id);
                _cursorTargets.Remove(player.Id);
            }
        }
    }

    /// <summary>
    /// Takes the whole server state. It sets the local mouse cursor to the player's colour,
    /// computes the seating order and then rebuilds all views. The order matters, because the
    /// player and auction rebuilds read _otherPlayersInTurnOrder.
    /// </summary>
    internal void OverwriteFullState(GameStateUpdate fullState)
    {
        // Assumes the update's FullState and its State are present.
        var state = fullState.FullState!.State!;

        _gameLength = fullState.GameLength;
        GameState = state;
        Self = state.Players.First(p => p.Id.Equals(Game.Instance.User.Id));

        var gameCursorTexture = ResourceLoader.Load<Texture>($"res://assets/cursors/player_{Self.Color.ToString().ToLowerInvariant()}.png");
        Godot.Input.SetCustomMouseCursor(gameCursorTexture);

        DetermineTurnOrderForOtherPlayers(state.Players);
        Stash.OwningPlayer = Self;
        Hand.OwningPlayer = Self;

        OverwriteDeckAndDiscardStates();
        OverwritePlayerStates();
        OverwriteAuctionState();
        OverwriteBoardState();

        SetActiveCard();
    }

    /// <summary>
    /// Calls to this method only take effect when the DEBUG symbol is defined. Unlike
    /// OverwriteFullState, it leaves the mouse cursor as it is.
    /// </summary>
    [Conditional("DEBUG")]
    internal void ForceOverwriteFullState(GameStateUpdate forcedFullState)
    {
        var state = forcedFullState.ForcedFullState!.State!;

        _gameLength = forcedFullState.GameLength;
        GameState = state;
        Self = state.Players.First(p => p.Id.Equals(Game.Instance.User.Id));

        DetermineTurnOrderForOtherPlayers(state.Players);
        Stash.OwningPlayer = Self;
        Hand.OwningPlayer = Self;

        OverwriteDeckAndDiscardStates();
        OverwritePlayerStates();
        OverwriteAuctionState();
        OverwriteBoardState();

        SetActiveCard();
    }

    /// <summary>
    /// Rotates the player list so it starts with the player after the local one. For [A, B, Self,
    /// C, D]: A and B are appended, Self sets the insert index to 0, C goes in at 0 giving [C, A,
    /// B], and D goes in at 1 giving [C, D, A, B]. Without Self the list keeps the given order.
    /// </summary>
    private void DetermineTurnOrderForOtherPlayers(IList<Player> players)
    {
        _otherPlayersInTurnOrder.Clear();
        var insertIndex = -1;
        foreach (var p in players)
        {
            if (IsSelf(p))
            {
                insertIndex = 0;
                continue;
            }

            if (insertIndex == -1)
            {
                _otherPlayersInTurnOrder.Add(p);
                continue;
            }

            _otherPlayersInTurnOrder.Insert(insertIndex++, p);
        }
    }

    private void OverwriteDeckAndDiscardStates()
    {
        // The views receive copies of the state's lists.
        Deck.Cards = [.. GameState.Deck];
        Discard.Cards = [.. GameState.Discard];
    }

    private void SetActiveCard()
    {
        // ToList copies the children so the loop does not walk a collection while taking its
        // items out. They are taken out at once, as the old board nodes are, so the fresh cards
        // below keep their ids as names, by which the zone finds them.
        foreach (var cardNode in CardPlayZone.GetAllCards().ToList())
        {
            CardPlayZone.RemoveChild(cardNode);
            cardNode.QueueFree();
        }

        // A card played from hand and still in progress is shown in the play zone, and its copy in
        // the hand is removed.
        if (GameState.InProgressAction != null)
        {
            if (GameState.InProgressAction.Action?.ActionCase == Gnostica.Game.Action.ActionOneofCase.CardFromHand)
            {
                var cardToPlay = InstantiateCard(GameState.InProgressAction.Action!.CardFromHand.Card.Id);
                cardToPlay.Name = GameState.InProgressAction.Action!.CardFromHand.Card.Id.ToString();
                cardToPlay.Position = Vector2.Zero;
                cardToPlay.Face = Card.CardFacing.FaceUp;
                CardPlayZone.AddChild(cardToPlay);

                Hand.GetChildren(false).OfType<Card>().FirstOrDefault(c => c.CardId == GameState.InProgressAction.Action.CardFromHand.Card.Id)?.QueueFree();
            }

            // Any case other than a play from hand reads the board play's activations.
            var activations = GameState.InProgressAction.Action?.ActionCase == Gnostica.Game.Action.ActionOneofCase.CardFromHand
                ? GameState.InProgressAction.Action!.CardFromHand.MinionActivations
                : GameState.InProgressAction.Action!.CardFromBoard.MinionActivations;

            foreach (var activation in activations)
            {
                // Only drawn-card activations can put another card into the play zone.
                if (activation.Type == MinionActionType.UseDrawnCard)
                {
                    var innerCard = activation.InnerAction?.InnerCard?.Card;
                    // A missing inner card is not drawn yet, so there is nothing to show.
                    var isPlacedOnTable = innerCard != null && innerCard.Id != CardIdentifier.Unspecified;

                    var innerCardActivations = activation.InnerAction?.InnerCard?.MinionActivations;
                    var innerActivationCount = innerCardActivations?.Count ?? 0;

                    if (isPlacedOnTable)
                    {
                        // The drawn card is shown while its own play is still open, which is when
                        // it has no activations yet or its last activation is a Continuation.
                        if (innerActivationCount == 0 || innerCardActivations!.Last().Type == MinionActionType.Continuation)
                        {
                            var innerCardId = innerCard!.Id;
                            var cardToPlayNode = InstantiateCard(innerCardId);
                            cardToPlayNode.Name = innerCardId.ToString();
                            cardToPlayNode.Face = Card.CardFacing.FaceUp;
                            cardToPlayNode.Position = Vector2.Zero;
                            CardPlayZone.AddChild(cardToPlayNode);
                        }
                    }
                }
            }
        }
        else
        {
            CardPlayZone.Card?.QueueFree();
        }
    }

    /// <summary>
    /// Drops every board-space node and recreates each space from GameState.Board as a card or a
    /// wasteland carrying its minions, then refreshes the camera bounds.
    /// </summary>
    private void OverwriteBoardState()
    {
        var boardSpaces = GameState.Board;

        foreach (var node in GetTree().GetNodesInGroup(NodeGroupNames.BoardSpaces))
        {
            // Old board nodes are taken out at once, so new nodes given the same space names do
            // not collide with them, and then freed with their minions.
            PlayArea.RemoveChild(node);
            node.QueueFree();
        }

        foreach (var boardSpace in boardSpaces)
        {
            if (boardSpace.Card != null)
            {
                var cardOnBoard = PlaceCardOnBoard(boardSpace, boardSpace.Card);

                foreach (var minion in boardSpace.Minions)
                {
                    var minionOnBoard = InstantiateMinion(minion);
                    cardOnBoard.AddMinion(minionOnBoard);
                }

                continue;
            }

            var wasteland = PlaceWastelandOnBoard(boardSpace);
            foreach (var minion in boardSpace.Minions)
            {
                var minionOnBoard = InstantiateMinion(minion);
                wasteland.AddMinion(minionOnBoard);
            }
        }

        PlayArea.UpdateCameraBoundaries();
    }

    /// <summary>
    /// Rebuilds the local hand and stash from Self, and updates or creates one opponent panel per
    /// other player in seating order. Panels are named by player id so later lookups by id find
    /// them.
    /// </summary>
    private void OverwritePlayerStates()
    {
        _scoreIndicator.TargetScore = _gameLength;

        Hand.Clear();
        foreach (var card in Self.Hand)
        {
            Hand.AddCard(card.Id);
        }

        Stash.Clear();
        foreach (var minion in Self.Stash)
        {
            Stash.AddMinion(minion);
        }

        _activePlayerIndicator.Player = Self;
        SetScore(Self);

        foreach (var player in _otherPlayersInTurnOrder)
        {
            var otherPlayerNode = OtherPlayers.GetNodeOrNull<OtherPlayer>(player.Id);
            // First throws if a seated player is missing from GameState.Players.
            var otherPlayer = GameState.Players.First(p => p.Id.Equals(player.Id));
            if (otherPlayerNode != null)
            {
                otherPlayerNode.UpdateInGame(otherPlayer);
            }
            else
            {
                otherPlayerNode = _otherPlayerScene.Instantiate<OtherPlayer>();
                otherPlayerNode.Name = otherPlayer.Id;
                otherPlayerNode.TargetScore = _gameLength;
                otherPlayerNode.Player = otherPlayer;
                OtherPlayers.AddChild(otherPlayerNode);
            }
        }
    }

    /// <summary>
    /// Clears the auction view and refills it from GameState.AuctionPool; with no pool the panel is
    /// left empty.
    /// </summary>
    internal void OverwriteAuctionState(bool consolidateAllCards = false)
    {
        AuctionPanel.SetSelf(Self);
        AuctionPanel.SetOtherPlayers(_otherPlayersInTurnOrder);
        AuctionPanel.ClearCards();

        var auctionPool = GameState.AuctionPool;
        if (auctionPool is null)
        {
            return;
        }

        var firstPlayerIsChosen = GameState.Players.Any(player => player.IsFirstPlayer);
        // Once a first player is chosen, every auction card goes into the pile if consolidation is
        // asked for or the pool has several rounds.
        if (firstPlayerIsChosen && (consolidateAllCards || auctionPool.HasMultipleRounds()))
        {
            AuctionPanel.SetPileCards(auctionPool.GetAllCards());
            return;
        }

        // Before a first player is chosen, completed tie rounds are shown in the pile and their
        // count is passed to GetCurrentRoundCards. After the choice, the count is zero and the
        // pile is empty.
        var completedTieRoundCount = firstPlayerIsChosen ? 0 : auctionPool.GetCompletedTieRoundCount();
        AuctionPanel.SetPileCards(firstPlayerIsChosen ? [] : auctionPool.GetCompletedTieCards());

        // Opponents' bids stay face down until a first player is chosen; the local player's bids
        // are always face up in their own zone.
        var nonSelfDisplayFacing = firstPlayerIsChosen
            ? Card.CardFacing.FaceUp
            : Card.CardFacing.FaceDown;

        foreach (var player in auctionPool.PlayerZones)
        {
            foreach (var card in player.GetCurrentRoundCards(completedTieRoundCount))
            {
                var cardNode = InstantiateCard(card.Id);
                cardNode.Name = card.Id.ToString();
                cardNode.Position = Vector2.Zero;

                if (player.BiddingPlayerId.Equals(Self.Id))
                {
                    cardNode.Face = Card.CardFacing.FaceUp;
                    AuctionCardPlayZone.AddChild(cardNode);
                }
                else
                {
                    cardNode.Face = nonSelfDisplayFacing;
                    AuctionPanel.AddCardForPlayer(player.BiddingPlayerId, cardNode);
                }
            }
        }
    }

    /// <summary>
    /// Replaces GameState and refreshes only the player panels. The board, hand, stash and Self are
    /// not rebuilt here.
    /// </summary>
    internal void ProcessFullStateUpdate(GameStateUpdate gameStateUpdate)
    {
        GameState = gameStateUpdate.FullState!.State!;
        UpdatePlayerStates();
    }

    /// <summary>
    /// Merges the fields a partial state carries, before any animation plays. Phase and sequence
    /// are copied when flagged present, and deck and discard change only on an explicit empty flag
    /// or a non-empty list. The board changes only when the patch carries spaces. InProgressAction
    /// is always overwritten, even with null. Players other than Self wait for
    /// PatchStatePostAnimations.
    /// </summary>
    internal void PatchStatePreAnimations(GameState state)
    {
        if (state.HasPhase)
        {
            GameState.Phase = state.Phase;
        }

        if (state.HasSequence)
        {
            GameState.Sequence = state.Sequence;
        }

        if (state.IsDeckEmpty)
        {
            GameState.Deck.Clear();
            GameState.IsDeckEmpty = state.IsDeckEmpty;
            Deck.Cards = [.. GameState.Deck];
        }

        // A non-empty deck list replaces the old one and clears the empty flag; an empty list on
        // its own means no change.
        if (state.Deck.Count > 0)
        {
            GameState.Deck.Clear();
            GameState.Deck.AddRange(state.Deck);
            GameState.IsDeckEmpty = false;
            Deck.Cards = [.. GameState.Deck];
        }

        if (state.IsDiscardEmpty)
        {
            GameState.Discard.Clear();
            GameState.IsDiscardEmpty = state.IsDiscardEmpty;
            Discard.Cards = [.. GameState.Discard];
        }

        if (state.Discard.Count > 0)
        {
            GameState.Discard.Clear();
            GameState.Discard.AddRange(state.Discard);
            GameState.IsDiscardEmpty = false;
            Discard.Cards = [.. GameState.Discard];
        }

        if (state.Board.Count > 0)
        {
            GameState.Board.Clear();
            GameState.Board.AddRange(state.Board);
        }

        if (state.AuctionPool is not null)
        {
            GameState.AuctionPool = state.AuctionPool;
        }

        GameState.InProgressAction = state.InProgressAction;

        // Self is refreshed early when the patch includes the local player, so animations see the
        // new hand and stash.
        var self = state.Players.FirstOrDefault(p => p.Id.Equals(Game.Instance.User.Id));
        if (self != null)
        {
            Self = self;
        }

        // Adds wastelands for newly empty spaces and moves the panels to the new board extent
        // without panning.
        UpdateWastelandStates();
    }

    /// <summary>
    /// Replaces the whole player list when the patch carries any players, then refreshes every
    /// player view. First throws if the patch lists players but not the local one.
    /// </summary>
    internal void PatchStatePostAnimations(GameState state)
    {
        if (state.Players.Count > 0)
        {
            GameState.Players.Clear();
            GameState.Players.AddRange(state.Players);
            Self = state.Players.First(p => p.Id.Equals(Game.Instance.User.Id));
        }

        UpdatePlayerStates();
    }

    /// <summary>
    /// Applies both halves with no animation between them.
    /// </summary>
    internal void PatchState(GameState state)
    {
        PatchStatePreAnimations(state);
        PatchStatePostAnimations(state);
    }

    // Appends incremental action-history entries to the panel while it is visible.
    private void ForwardPartialStateToActionHistory(GameStateUpdate state)
    {
        if (state.DataCase != GameStateUpdate.DataOneofCase.PartialState)
        {
            return;
        }
        // Entries are only appended while the panel is visible; updates arriving while it is
        // hidden are not added here.
        if (_actionHistoryPanel == null || !_actionHistoryPanel.Visible)
        {
            return;
        }

        var partial = state.PartialState;
        var cause = partial?.Cause;
        if (cause == null)
        {
            return;
        }

        // Prefers the sequence inside the partial state and falls back to the update's own.
        uint sequence;
        var partialState = partial!.State;
        sequence = partialState != null && partialState.HasSequence
            ? partialState.Sequence
            : state.Sequence;

        _actionHistoryPanel.AppendEntry(new ActionHistoryEntry
        {
            Sequence = sequence,
            Action = cause,
        });
    }

    /// <summary>
    /// Creates a wasteland for each empty board space that has no node by its name yet. Spaces with
    /// cards are skipped, since those nodes come from deal or play animations.
    /// </summary>
    private void UpdateWastelandStates()
    {
        var boardSpaces = GetTree().GetNodesInGroup(NodeGroupNames.BoardSpaces);
        foreach (var boardSpace in GameState.Board)
        {
            if (boardSpace.Card != null)
            {
                continue;
            }

            var boardSpaceNode = boardSpaces.FirstOrDefault(n => n.Name.Equals(boardSpace.GetNodeName()));
            if (boardSpaceNode == null)
            {
                PlaceWastelandOnBoard(boardSpace);
            }
        }

        // Panels slide to fit a grown board, but the camera stays where the player left it.
        AdjustPanelPositionsAndPanCamera(false);
    }

    /// <summary>
    /// Syncs both piles with GameState before awaiting the shuffle animation.
    /// </summary>
    internal async Task HandleShuffleDrawPile()
    {
        Deck.Cards = [.. GameState.Deck];
        Discard.Cards = [.. GameState.Discard];

        await Deck.Shuffle();
    }

    /// <summary>
    /// Deals from the deck. For the local player the card flies face-up into the hand in PlayArea
    /// space; for anyone else it flies face-down to their panel on the HUD.
    /// </summary>
    internal async Task HandleDealCard(PartialGameState partial)
    {
        var targetPlayer = partial.Cause.Action.DealCard.Player;
        var targetCard = partial.Cause.Action.DealCard.Card;

        // The deck plays its draw effect, then its list is resynced from GameState.
        Deck.DrawCard();
        Deck.Cards = [.. GameState.Deck];

        if (IsSelf(targetPlayer))
        {
            var cardToAnimate = InstantiateCard(targetCard.Id);
            cardToAnimate.Name = targetCard.Id.ToString();
            cardToAnimate.Position = Deck.Position + _deckAndDiscardPanel.Position;
            cardToAnimate.ZIndex = CARD_ZINDEX_DURING_ANIMATION;
            cardToAnimate.OwningPlayerId = targetPlayer.Id;
            var targetPosition = GetPlayerHandAnimationTargetPosition();

            PlayArea.AddChild(cardToAnimate);

            var flipAnimation = cardToAnimate.AnimateFaceUp();

            var tween = CreateTween();
            tween.TweenProperty(cardToAnimate, PropertyNodePaths.Scale, Hand.CardScale, 0.5);
            // SetTrans sets the default transition for the tweeners added after it, so the
            // position tween eases cubically while the scale tween keeps the default. Parallel
            // makes the position run alongside the scale.
            tween.SetTrans(Tween.TransitionType.Cubic).Parallel();
            tween.TweenProperty(cardToAnimate, PropertyNodePaths.Position, targetPosition, 0.5);

            // Both the move and the flip must finish before the hand gains the card and the
            // animated node is handed off.
            await ToSignal(tween, Tween.SignalName.Finished);
            await flipAnimation;

            Hand.AddCard(targetCard.Id, Card.CardFacing.FaceUp);
            cardToAnimate.WasAddedToHand();
        }
        else
        {
            await DealCardToOtherPlayer(targetPlayer, targetCard);
        }
    }

    /// <summary>
    /// Animates a face-down card from the deck's screen position to the opponent's card icon. It
    /// then refreshes that panel from the player's current GameState entry.
    /// </summary>
    internal async Task DealCardToOtherPlayer(Player targetPlayer, Gnostica.Game.Card targetCard)
    {
        var cardToAnimate = InstantiateCard(targetCard.Id);
        var otherPlayer = OtherPlayers.GetNode<OtherPlayer>(targetPlayer.Id);
        cardToAnimate.Face = Card.CardFacing.FaceDown;
        cardToAnimate.ZIndex = CARD_ZINDEX_DURING_ANIMATION;
        cardToAnimate.Name = targetCard.Id.ToString();
        cardToAnimate.Position = Deck.GetGlobalTransformWithCanvas().Origin;
        cardToAnimate.OwningPlayerId = targetPlayer.Id;
        var targetPosition = otherPlayer.GetCardIconGlobalPosition();

        HudLayer.AddChild(cardToAnimate);

        var tween = CreateTween();
        tween.TweenProperty(cardToAnimate, PropertyNodePaths.Scale, OtherPlayer.CardScale, 0.5);
        tween.SetTrans(Tween.TransitionType.Cubic).Parallel();
        tween.TweenProperty(cardToAnimate, PropertyNodePaths.Position, targetPosition, 0.5);

        await ToSignal(tween, Tween.SignalName.Finished);
        otherPlayer.Player = GameState.Players.First(p => p.Id.Equals(targetPlayer.Id));
        cardToAnimate.WasAddedToHand();
    }

    /// <summary>
    /// The reverse of a deal to an opponent: a card starts at their card icon at panel scale, turns
    /// face up and grows to full size on its way to the discard pile.
    /// </summary>
    internal async Task DiscardCardFromOtherPlayer(Player targetPlayer, Gnostica.Game.Card targetCard)
    {
        var cardToAnimate = InstantiateCard(targetCard.Id);
        var otherPlayer = OtherPlayers.GetNode<OtherPlayer>(targetPlayer.Id);
        cardToAnimate.Face = Card.CardFacing.FaceDown;
        cardToAnimate.ZIndex = CARD_ZINDEX_DURING_ANIMATION;
        cardToAnimate.Name = targetCard.Id.ToString();
        cardToAnimate.Position = otherPlayer.GetCardIconGlobalPosition();
        cardToAnimate.Scale = OtherPlayer.CardScale;
        // Clear OwningPlayerId before the discard-pile arrival so a click on the
        // landed card doesn't try to find the now-card-less OtherPlayer.
        cardToAnimate.OwningPlayerId = null;
        var targetPosition = Discard.GetGlobalTransformWithCanvas().Origin;

        HudLayer.AddChild(cardToAnimate);

        cardToAnimate.Face = Card.CardFacing.FaceUp;
        var tween = CreateTween();
        tween.TweenProperty(cardToAnimate, PropertyNodePaths.Scale, Vector2.One, 0.5);
        tween.SetTrans(Tween.TransitionType.Cubic).Parallel();
        tween.TweenProperty(cardToAnimate, PropertyNodePaths.Position, targetPosition, 0.5);

        await ToSignal(tween, Tween.SignalName.Finished);
        Discard.AddCard(targetCard);
        cardToAnimate.WasDiscarded();
    }

    /// <summary>
    /// Flies a card from the deck to a board space while flipping it. Once both the move and the
    /// flip finish, a permanent board card is created and the animated copy is handed off.
    /// </summary>
    internal async Task HandleDealCardToBoard(PartialGameState partial)
    {
        var targetBoardSpace = partial.Cause.Action.DealCardToBoard.BoardSpace;
        var targetCard = partial.Cause.Action.DealCardToBoard.Card;

        Deck.DrawCard();

        var cardToAnimate = InstantiateCard(targetCard.Id);
        cardToAnimate.Position = Deck.Position + _deckAndDiscardPanel.Position;
        cardToAnimate.ZIndex = CARD_ZINDEX_DURING_ANIMATION;
        var targetPosition = ComputeBoardSpacePosition(targetBoardSpace.X, targetBoardSpace.Y);
        PlayArea.AddChild(cardToAnimate);
        var flipAnimation = cardToAnimate.AnimateFaceUp();

        var tween = CreateTween();
        tween.SetTrans(Tween.TransitionType.Cubic);
        tween.TweenProperty(cardToAnimate, PropertyNodePaths.Position, targetPosition, 0.5);

        // The deck view is updated from the partial state's deck, not from GameState, while the
        // card is still in flight.
        Deck.Cards = [.. partial.State.Deck];

        await ToSignal(tween, Tween.SignalName.Finished);
        await flipAnimation;

        PlaceCardOnBoard(targetBoardSpace, new Gnostica.Game.Card { Id = targetCard.Id });
        cardToAnimate.WasPlayedToTable();
    }

    /// <summary>
    /// Reveals top-deck cards placed face down during a play from hand or from the board, walking
    /// the activations in order so each flip finishes before the next starts.
    /// </summary>
    internal async Task FlipBoardCardsOverIfNecessary(PlayerAction action)
    {
        switch (action.Action?.ActionCase)
        {
            case Gnostica.Game.Action.ActionOneofCase.CardFromHand:
                foreach (var activation in action.Action.CardFromHand.MinionActivations)
                {
                    await FlipDestinationCardIfNecessary(activation);
                }
                break;

            case Gnostica.Game.Action.ActionOneofCase.CardFromBoard:
                foreach (var activation in action.Action.CardFromBoard.MinionActivations)
                {
                    await FlipDestinationCardIfNecessary(activation);
                }
                break;
        }
    }

    /// <summary>
    /// Only activations sourced from the top of the deck can leave a face-down card at their
    /// destination. The inner activations of a drawn card are always visited, whatever the source
    /// of the outer activation.
    /// </summary>
    private async Task FlipDestinationCardIfNecessary(MinionActivation activation)
    {
        if (activation.CardSource == CardSourceType.TopDeck)
        {
            if (GetBoardSpaceNode(activation.DestinationBoardSpace) is Card cardOnBoard)
            {
                if (cardOnBoard.Face == Card.CardFacing.FaceDown)
                {
                    // The drawn card was unknown when dropped; the server's answer names it.
                    cardOnBoard.CardId = activation.TargetCard.Id;
                    await cardOnBoard.AnimateFaceUp();
                }
            }
        }

        var innerActivations = activation.InnerAction?.InnerCard?.MinionActivations ?? [];
        foreach (var innerActivation in innerActivations)
        {
            await FlipDestinationCardIfNecessary(innerActivation);
        }
    }
}
