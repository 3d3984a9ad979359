/*
 * Runs the pre-game lobby screen. It connects a GameClient to the lobby named by GameReference,
 * shows each server state update in the controls, and turns the local player's choices into
 * PlayerAction messages. Updates arrive through the client's GameStateUpdated event and are passed
 * as bytes to a deferred call. HandleStateUpdate then rewrites the lifecycle icon, the owner
 * settings, the other players' panels and the color and faction lists. Owner-only controls are
 * locked or hidden in _Ready, and their handlers send nothing until the first full state is
 * applied. Leaving raises ScreenClosed and the game starting raises GameStarted, and the client is
 * disconnected in both cases.
 */
using System;
using System.Collections.Immutable;
using System.Linq;

using Gnostica.Client.Networking;
using Gnostica.Game;
using Gnostica.Game.Hub;

using Godot;

using Google.Protobuf;

namespace Gnostica.Client.Screens.Lobby;
using Game = Gnostica.Game.Game;

public partial class Lobby : Node2D
{
    public event EventHandler? ScreenClosed;
    public event EventHandler<GameReferenceEventArgs>? GameStarted;
    
    /// <summary>
    /// Must be set before the node enters the tree, because _Ready dereferences it with the
    /// null-forgiving operator.
    /// </summary>
    public GameReference? GameReference { get; set; } = null;

    private readonly GameClient _network = new();
    private MarginContainer _contentContainer = null!;
    private TextureRect _minionTexture = null!;
    private OptionButton _color = null!;
    private OptionButton _faction = null!;
    private OptionButton _gameLength = null!;
    private CheckButton _isLobbyOpen = null!;
    private TextureRect _lobbyState = null!;
    private CheckBox _auction = null!;
    private Button _startGame = null!;
    /// <summary>
    /// Gates the owner's auction, length and lobby-state handlers. It becomes true once a full
    /// state has been shown.
    /// </summary>
    private bool _hasAppliedFullState = false;

    private AudioStreamPlayer _uiAcceptSfx = null!;
    private AudioStreamPlayer _uiBackSfx = null!;
    private AudioStreamPlayer _uiPrimarySfx = null!;

    private Texture2D _lobbyClosed = ResourceLoader.Load<Texture2D>("res://assets/ui_icons/lobby_closed.svg");
    private Texture2D _lobbyOpen = ResourceLoader.Load<Texture2D>("res://assets/ui_icons/lobby_open.svg");

    private static readonly StringName[] THEME_ICON_COLOR_NAMES = [ "icon_normal_color", "icon_hover_color", "icon_focus_color", "icon_pressed_color", "icon_hover_pressed_color" ];
    

    private HBoxContainer _otherPlayers = null!;
    private readonly PackedScene _otherPlayerScene = ResourceLoader.Load<PackedScene>("res://scenes/screens/lobby/other_player.tscn");
    /// <summary>
    /// Carries only the local user's Id. It is attached as the acting player to every action this
    /// screen sends.
    /// </summary>
    private readonly Player _player = new Player { Id = Game.Instance.User.Id };
    /// <summary>
    /// This is false while GameReference is null, so no owner control is unlocked before a
    /// reference exists.
    /// </summary>
    private bool IAmTheOwner => GameReference is not null && GameReference.Owner.Id.Equals(Game.Instance.User.Id);

    public override void _Ready()
    {
        _contentContainer = GetNode<MarginContainer>("%Content");
        GetNode<Label>("%GameTitle").Text = $"Game: {GameReference!.Name} ({GameReference.Owner.DisplayName})";
        _minionTexture = GetNode<TextureRect>("%MinionTexture");
        _color = GetNode<OptionButton>("%Color");
        _faction = GetNode<OptionButton>("%Faction");
        _auction = GetNode<CheckBox>("%Auction");
        _gameLength = GetNode<OptionButton>("%GameLength");
        _isLobbyOpen = GetNode<CheckButton>("%IsLobbyOpen");
        _lobbyState = GetNode<TextureRect>("%LobbyStateIcon");
        _startGame = GetNode<Button>("%StartGame");
        // Non-owners can see the auction and length settings but cannot change them. The lobby
        // toggle and start button are hidden from them entirely.
        _auction.Disabled = !IAmTheOwner;
        _gameLength.Disabled = !IAmTheOwner;
        _isLobbyOpen.Visible = IAmTheOwner;
        _startGame.Visible = IAmTheOwner;
        _uiAcceptSfx = GetNode<AudioStreamPlayer>("%UIAcceptSfx");
        _uiBackSfx = GetNode<AudioStreamPlayer>("%UIBackSfx");
        _uiPrimarySfx = GetNode<AudioStreamPlayer>("%UIPrimarySfx");
        _otherPlayers = GetNode<HBoxContainer>("%OtherPlayers");

        _color.Clear();
        _faction.Clear();
        // With no player known yet, the lists get plain text items and no icons.
        PopulateColorAndFactionDropdownsWithAllOptions(null);

        // One panel is made for each seat except the local player's, so a four-seat game gets
        // three. HandleStateUpdate fills these panels in order.
        for (uint seat = 0; seat < GameReference.Seats - 1; seat++)
        {
            _otherPlayers.AddChild(_otherPlayerScene.Instantiate<OtherPlayer>());
        }

        GetTree().Root.SizeChanged += OnWindowSizeChanged;
        // Called once here so the content fills the window before any resize happens.
        OnWindowSizeChanged();

        _network.GameStateUpdated += OnGameStateUpdated;
        // Subscribing before connecting means no update from the connection can arrive unhandled.
        _network.ConnectToLobby(GameReference);
    }

    public override void _ExitTree()
    {
        // The root window outlives this screen, so the handler is removed here. Otherwise resizing
        // would call into a freed node.
        GetTree().Root.SizeChanged -= OnWindowSizeChanged;
    }

    /// <summary>
    /// Rebuilds both lists from scratch, skipping Unspecified. Passing null gives text-only items
    /// and the default cursor. Passing the local player tints the icons and picks the cursor from
    /// that player's color.
    /// </summary>
    private void PopulateColorAndFactionDropdownsWithAllOptions(Player? self)
    {
        _color.Clear();
        _faction.Clear();

        if (self is null)
        {
            foreach (Gnostica.Game.PlayerColor color in Enum.GetValues<Gnostica.Game.PlayerColor>())
            {
                if (color == Gnostica.Game.PlayerColor.Unspecified) continue;
                _color.AddItem(color.ToString(), (int)color);
            }

            foreach (Gnostica.Game.PlayerFaction faction in Enum.GetValues<Gnostica.Game.PlayerFaction>())
            {
                if (faction == Gnostica.Game.PlayerFaction.Unspecified) continue;
                _faction.AddItem(faction.ToString(), (int)faction);
            }

            Input.SetCustomMouseCursor(ResourceLoader.Load<Texture>("res://assets/cursors/player_default.png"));
        }
        else
        {
            // The cursor file is named from the color's enum name in lower case.
            Input.SetCustomMouseCursor(ResourceLoader.Load<Texture>("res://assets/cursors/player_" + self.Color.ToString().ToLowerInvariant() + ".png"));

            Color godotColor = self.Color.GetGodotColor();

            // The same color is set for every icon state, so the icon keeps the player's color
            // when hovered, focused or pressed.
            foreach (StringName themeIconColorName in THEME_ICON_COLOR_NAMES)
            {
                _color.AddThemeColorOverride(themeIconColorName, godotColor);
                _faction.AddThemeColorOverride(themeIconColorName, godotColor);
            }

            // Every color entry uses the player's own faction minion, tinted with that entry's
            // color. This previews how the player's pieces would look in each color.
            Texture2D icon = self.Faction.GetMinionUpTexture(MinionSize.Large);

            PopupMenu colorPopupMenu = _color.GetPopup();
            // The popup index is counted separately from the enum value because Unspecified is
            // skipped. Both lists were just cleared, so these indices start at 0.
            int iconColorIdx = 0;

            foreach (Gnostica.Game.PlayerColor color in Enum.GetValues<Gnostica.Game.PlayerColor>())
            {
                if (color == Gnostica.Game.PlayerColor.Unspecified) continue;
                _color.AddIconItem(icon, color.ToString(), (int)color);
                colorPopupMenu.SetItemIconMaxWidth(iconColorIdx, 48);
                colorPopupMenu.SetItemIconModulate(iconColorIdx, color.GetGodotColor());
                iconColorIdx++;
            }

            PopupMenu factionPopupMenu = _faction.GetPopup();
            int iconFactionIdx = 0;

            foreach (Gnostica.Game.PlayerFaction faction in Enum.GetValues<Gnostica.Game.PlayerFaction>())
            {
                if (faction == Gnostica.Game.PlayerFaction.Unspecified) continue;
                icon = faction.GetMinionUpTexture(MinionSize.Large);
                _faction.AddIconItem(icon, faction.ToString(), (int)faction);
                factionPopupMenu.SetItemIconMaxWidth(iconFactionIdx, 48);
                // The faction entries are all tinted with the player's current color instead.
                factionPopupMenu.SetItemIconModulate(iconFactionIdx, godotColor);
                iconFactionIdx++;
            }
        }
    }

    private void OnGameStateUpdated(object? sender, Gnostica.Game.GameStateUpdate state)
    {
        // Only full states and rejections are handled; any other update case is dropped here.
        switch (state.DataCase)
        {
            case Gnostica.Game.GameStateUpdate.DataOneofCase.FullState:
                // A protobuf message cannot be passed through a Godot Callable, so it is
                // serialized to bytes and parsed again in HandleStateUpdate. CallDeferred runs the
                // handler on the main thread during idle time, where touching nodes is allowed.
                Callable.From<byte[]>(HandleStateUpdate).CallDeferred(state.ToByteArray());
                break;
            case Gnostica.Game.GameStateUpdate.DataOneofCase.Rejection:
                Game.LogError($"Rejection: {state.Rejection!.Explanation}");
                break;
        }
    }

    private void OnAuctionChanged(bool isChecked)
    {
        if (_hasAppliedFullState && IAmTheOwner)
        {
            _uiAcceptSfx.Play();
            _network.SendPlayerAction(
                new Gnostica.Game.PlayerAction
                {
                    Player = _player,
                    Action = new Gnostica.Game.Action
                    {
                        ToggleAuctionPhase = new ToggleAuctionPhaseAction
                        {
                            EnableAuctionPhase = isChecked
                        }
                    }
                }
            );
        }
    }

    private void OnGameLengthSelected(int index)
    {
        // The item id holds the GameLength value, so the list's order does not matter.
        GameLength length = (GameLength)_gameLength.GetItemId(index);
        if(_hasAppliedFullState && IAmTheOwner)
        {
            _uiAcceptSfx.Play();
            _network.SendPlayerAction(
                new Gnostica.Game.PlayerAction
                {
                    Player = _player,
                    Action = new Gnostica.Game.Action
                    {
                        SetGameLength = new SetGameLengthAction
                        {
                            Length = length
                        }
                    }
                }
            );
        }

    }

    private void HandleStateUpdate(byte[] gameStateUpdateProto)
    {
        GameStateUpdate gameStateUpdate = GameStateUpdate.Parser.ParseFrom(gameStateUpdateProto);

        switch (gameStateUpdate.Lifecycle)
        {
            case GameLifecycle.LobbyOpen:
                _isLobbyOpen.SetPressedNoSignal(true);
                _lobbyState.Texture = _lobbyOpen;
                break;
            case GameLifecycle.LobbyClosed:
                _isLobbyOpen.SetPressedNoSignal(false);
                _lobbyState.Texture = _lobbyClosed;
                break;
            case GameLifecycle.InProgress:
                // The client is disconnected before GameStarted is raised. The rest of this method
                // still runs afterwards, because break only leaves the switch.
                _network.Disconnect();
                GameStarted?.Invoke(this, new GameReferenceEventArgs 
                { 
                    GameReference = GameReference! 
                });
                break;
        }
        // Controls are set from every update, not only full state, and without signals, so the
        // server's state is not sent back to it as the owner's change.
        _auction.SetPressedNoSignal(gameStateUpdate.IsAuctionPhaseEnabled);
        _isLobbyOpen.SetPressedNoSignal(gameStateUpdate.Lifecycle == GameLifecycle.LobbyOpen);
        // Assigning Selected does not emit item_selected, so showing the server's length does not
        // call OnGameLengthSelected.
        _gameLength.Selected = _gameLength.GetItemIndex((int)gameStateUpdate.GameLength);

        if(gameStateUpdate.DataCase == GameStateUpdate.DataOneofCase.FullState)
        {

            GameState state = gameStateUpdate.FullState.State;

            // First throws if the local user is missing from the player list.
            Player self = state.Players.First(p => p.Id.Equals(_player.Id));

            PopulateColorAndFactionDropdownsWithAllOptions(self);

            
            int otherPlayerIndex = 0;
            foreach(Player player in state.Players)
            {
                // self is the very instance taken from state.Players, so this reference comparison
                // skips exactly the local player.
                if(self == player) continue;
                // This assumes there are at most Seats - 1 other players, one for each panel made
                // in _Ready.
                OtherPlayer otherPlayer = _otherPlayers.GetChild<OtherPlayer>(otherPlayerIndex++);
                otherPlayer.Player = player;
                // Colors and factions held by others are removed, so the local player can only
                // pick free ones. Items are removed by id through GetItemIndex, since each removal
                // shifts the positions of later items.
                _color.RemoveItem(_color.GetItemIndex((int)player.Color));
                _faction.RemoveItem(_faction.GetItemIndex((int)player.Faction));
            }

            if (self.Faction != Gnostica.Game.PlayerFaction.Unspecified)
            {
                // The local player's choice is looked up by id after the removals, because its
                // index may have moved. Setting Selected sends no SelectFaction or SelectColor
                // action back.
                _faction.Selected = _faction.GetItemIndex((int)self.Faction);
            }

            if (self.Color != Gnostica.Game.PlayerColor.Unspecified)
            {
                _color.Selected = _color.GetItemIndex((int)self.Color);
            }

            // The minion preview appears only once both a faction and a color are chosen.
            if(self.Color != Gnostica.Game.PlayerColor.Unspecified && self.Faction != Gnostica.Game.PlayerFaction.Unspecified)
            {
                _minionTexture.Texture = self.Faction.GetMinionUpTexture(Gnostica.Game.MinionSize.Large);
                _minionTexture.SelfModulate = self.Color.GetGodotColor();
            }

            // Start is disabled while any player, including the local one, is not connected.
            _startGame.Disabled = state.Players.Any(p => !p.IsConnected);

            // Owner toggles and length changes are ignored until the first full state has been
            // applied, so none is sent before the controls show the server's settings.
            _hasAppliedFullState = true;
        }
    }

    /// <summary>
    /// Any player may pick a color, so unlike the owner settings this has no owner or full-state
    /// check.
    /// </summary>
    private void OnColorSelected(int index)
    {
        _uiAcceptSfx.Play();
        _network.SendPlayerAction(
            new PlayerAction
            {
                Player = _player,
                Action = new Gnostica.Game.Action
                {
                    SelectColor = new SelectColorAction
                    {
                        Color = (Gnostica.Game.PlayerColor)_color.GetItemId(index)
                    }
                }
            }
        );
    }

    private void OnFactionSelected(int index)
    {
        _uiAcceptSfx.Play();
        // Sends the faction's id as stored in the item, mirroring OnColorSelected.
        _network.SendPlayerAction(
            new PlayerAction
            {
                Player = _player,
                Action = new Gnostica.Game.Action
                {
                    SelectFaction = new SelectFactionAction
                    {
                        Faction = (Gnostica.Game.PlayerFaction)_faction.GetItemId(index)
                    }
                }
            }
        );
    }

    private void OnLobbyStateChanged(bool isOpen)
    {
        // The toggle's new pressed state becomes the requested lifecycle: LobbyOpen when pressed,
        // LobbyClosed otherwise.
        if (_hasAppliedFullState && IAmTheOwner)
        {
            _uiAcceptSfx.Play();
            _network.SendPlayerAction(
                new PlayerAction
                {
                    Player = _player,
                    Action = new Gnostica.Game.Action
                    {
                        ChangeLobbyState = new ChangeLobbyStateAction
                        {
                            State = isOpen ? GameLifecycle.LobbyOpen : GameLifecycle.LobbyClosed
                        }
                    }
                }
            );
        }
    }

    private void OnClosePressed()
    {
        _uiBackSfx.Play();
        // The client is disconnected before ScreenClosed is raised, so whoever handles the event
        // gets a screen that no longer receives updates.
        _network.Disconnect();
        ScreenClosed?.Invoke(this, EventArgs.Empty);
    }

    private void OnStartGamePressed()
    {
        _uiPrimarySfx.Play();
        // No owner check is made here, because only the owner ever sees this button.
        _network.SendPlayerAction(
            new PlayerAction
            {
                Player = _player,
                Action = new Gnostica.Game.Action
                {
                    StartGame = new StartGameAction()
                }
            }
        );
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The handler is removed before the client is disposed, so no late update reaches this
            // node.
            _network.GameStateUpdated -= OnGameStateUpdated;
            _network.Dispose();
        }
        base.Dispose(disposing);
    }

    private void OnWindowSizeChanged()
    {
        // Sizes the content to the root window's pixel size.
        _contentContainer.Size = GetTree().Root.Size;
    }
}
