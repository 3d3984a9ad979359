// A stand-in for the game server's game state (the lobby part), not the real one.
// The game itself is beside it in GameSession.Play.cs, its rules in GameRules.cs.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Channels;
using Gnostica.Game;
using Gnostica.Game.Hub;
using Google.Protobuf.Collections;
using Grpc.Core;
using Case = Gnostica.Game.Action.ActionOneofCase;

namespace Gnostica.Server;

/// <summary>One game: hub entry, players, settings, history, streams. Updates are queued under one lock, so all streams see one order.</summary>
public sealed partial class GameSession(string id, string gameId, string name, string password, uint seats, UserReference owner)
{
    private readonly object _lock = new();
    private GameTable _table = new() { State = { Players = { new Player { Id = owner.Id, Name = owner.DisplayName, IsConnected = false } } } };

    /// <summary>The table with its real card ids, for the tests to read and stack.</summary>
    internal GameTable Table => _table;
    private readonly List<(GamePhase Phase, ActionHistoryEntry Entry)> _history = [];
    private readonly List<(string, ChannelWriter<GameStateUpdate>)> _lobbyStreams = [];
    private readonly List<(string PlayerId, ChannelWriter<CursorPositionUpdate> Outbox)> _cursorStreams = [];
    private GameLifecycle _lifecycle = GameLifecycle.LobbyOpen;
    private bool _isAuctionPhaseEnabled;
    private GameLength _gameLength = GameLength.Standard;
    private uint _sequence;

    /// <summary>The hub's id.</summary>
    public string Id => id;
    /// <summary>The game server's id (x-game-id).</summary>
    public string GameId => gameId;

    /// <summary>True while the lobby is open and a seat is free.</summary>
    public bool IsOpenToJoin { get { lock (_lock) return _lifecycle == GameLifecycle.LobbyOpen && _players.Count < seats; } }

    private RepeatedField<Player> _players => _table.State.Players;

    private bool IsLobby => _lifecycle is GameLifecycle.LobbyOpen or GameLifecycle.LobbyClosed;

    /// <summary>The game as the hub lists it, hosted at <paramref name="gameServer"/>.</summary>
    public GameReference ToReference(string gameServer)
    {
        lock (_lock)
            return new() { Id = id, GameId = gameId, Name = name, Owner = owner.Clone(), Seats = seats, Lifecycle = _lifecycle, GameServer = gameServer };
    }

    /// <summary>True if the user is a player of this game.</summary>
    public bool IsMember(string userId)
    {
        lock (_lock) return _players.Any(p => p.Id == userId);
    }

    /// <summary>Adds a player: wrong password PermissionDenied; a member already: done; closed or full: FailedPrecondition.</summary>
    public void Join(UserReference user, string given)
    {
        lock (_lock)
        {
            if (password.Length > 0 && given != password)
                throw new RpcException(new Status(StatusCode.PermissionDenied, "Wrong password."));
            if (_players.Any(p => p.Id == user.Id))
                return;
            if (_lifecycle != GameLifecycle.LobbyOpen || _players.Count >= seats)
                throw new RpcException(new Status(StatusCode.FailedPrecondition, "The lobby is closed or full."));
            _players.Add(new Player { Id = user.Id, Name = user.DisplayName, IsConnected = false });
            _sequence++;
            BroadcastLobby();
        }
    }

    /// <summary>A lobby stream opened or ended: in the lobby all lobby streams get the state, later only a new one.</summary>
    public void SetLobbyStream(string playerId, ChannelWriter<GameStateUpdate> outbox, bool open)
    {
        lock (_lock)
        {
            SetStream(_lobbyStreams, playerId, outbox, open);
            if (open && !IsLobby)
                outbox.TryWrite(FullUpdate(playerId));
        }
    }

    /// <summary>Applies, records and broadcasts a lobby action, or sends a MoveRejection to the sender alone.</summary>
    public void ApplyLobbyAction(string playerId, PlayerAction action, ChannelWriter<GameStateUpdate> sender)
    {
        lock (_lock)
        {
            Player self = _players.First(p => p.Id == playerId);
            if (ApplyLobbyChange(self, action.Action) is { } rejection)
            {
                sender.TryWrite(Update(rejection));
                return;
            }
            PlayerAction stored = action.Clone();
            stored.Player = new Player { Id = self.Id, Name = self.Name };
            _history.Add((GamePhase.Setup, new ActionHistoryEntry { Sequence = ++_sequence, Action = stored }));
            BroadcastLobby();
        }
    }

    /// <summary>
    /// Recorded actions, lobby ones under SETUP, as <paramref name="viewerId"/> may see them. Phase
    /// Unspecified: all; range inclusive, end 0: no end.
    /// </summary>
    public GetActionHistoryResponse GetActionHistory(GetActionHistoryRequest request, string viewerId)
    {
        lock (_lock)
        {
            (GamePhase phase, SequenceRange? range) = (request.PhaseFilter, request.SequenceRange);
            return new GetActionHistoryResponse
            {
                LastSequence = _sequence,
                Entries =
                {
                    _history.Where(h => (phase == GamePhase.Unspecified || h.Phase == phase)
                            && (range is null || (h.Entry.Sequence >= range.StartSequence
                                && (range.EndSequence == 0 || h.Entry.Sequence <= range.EndSequence))))
                        .Select(h => new ActionHistoryEntry { Sequence = h.Entry.Sequence, Action = Masked(h.Entry.Action, viewerId).Clone() }),
                },
            };
        }
    }

    /// <summary>A cursor stream opened or ended.</summary>
    public void SetCursorStream(string playerId, ChannelWriter<CursorPositionUpdate> outbox, bool open)
    {
        lock (_lock)
        {
            if (open) _cursorStreams.Add((playerId, outbox));
            else _cursorStreams.Remove((playerId, outbox));
        }
    }

    /// <summary>Sends a player's cursor to the cursor streams of the other players.</summary>
    public void RelayCursor(string playerId, CursorPosition position)
    {
        lock (_lock)
        {
            foreach (var (_, outbox) in _cursorStreams.Where(s => s.PlayerId != playerId))
                outbox.TryWrite(new CursorPositionUpdate { PlayerId = playerId, Position = position.Clone() });
        }
    }

    private MoveRejection? ApplyLobbyChange(Player self, Action? action)
    {
        if (!IsLobby)
            return Reject(MoveRejectionReason.WrongLifecycle, "The game has left its lobby.");
        switch (action?.ActionCase ?? Case.None)
        {
            case Case.SelectColor when action!.SelectColor.Color is var color
                && (color == PlayerColor.Unspecified || !_players.Any(p => p.Id != self.Id && p.Color == color)):
                self.Color = color;
                return null;
            case Case.SelectFaction when action!.SelectFaction.Faction is var faction
                && (faction == PlayerFaction.Unspecified || !_players.Any(p => p.Id != self.Id && p.Faction == faction)):
                self.Faction = faction;
                return null;
            case Case.SelectColor or Case.SelectFaction:
                return Reject(MoveRejectionReason.InvalidMove, "Another player has already chosen that.");
            case Case.ToggleAuctionPhase or Case.SetGameLength or Case.ChangeLobbyState or Case.StartGame
                when self.Id != owner.Id:
                return Reject(MoveRejectionReason.InvalidMove, "Only the owner may change the settings or start.");
            case Case.ToggleAuctionPhase:
                _isAuctionPhaseEnabled = action!.ToggleAuctionPhase.EnableAuctionPhase;
                return null;
            case Case.SetGameLength when action!.SetGameLength.Length is GameLength.Short or GameLength.Standard or GameLength.Long:
                _gameLength = action.SetGameLength.Length;
                return null;
            case Case.ChangeLobbyState when action!.ChangeLobbyState.State is GameLifecycle.LobbyOpen or GameLifecycle.LobbyClosed:
                _lifecycle = action.ChangeLobbyState.State;
                return null;
            case Case.StartGame when _players.All(p => p.IsConnected):
                StartGame();
                return null;
            default:
                return Reject(MoveRejectionReason.InvalidMove, action?.ActionCase == Case.StartGame
                    ? "Every player must be connected to start." : "Not a lobby action, or an invalid value.");
        }
    }

    /// <summary>Adds or removes a lobby or game stream; is_connected means one is open.</summary>
    private void SetStream(List<(string, ChannelWriter<GameStateUpdate>)> streams, string playerId,
        ChannelWriter<GameStateUpdate> outbox, bool open)
    {
        if (open) streams.Add((playerId, outbox));
        else if (!streams.Remove((playerId, outbox))) return;
        _players.First(p => p.Id == playerId).IsConnected =
            _lobbyStreams.Any(s => s.Item1 == playerId) || _gameStreams.Any(s => s.Item1 == playerId);
        _sequence++;
        if (IsLobby)
            BroadcastLobby();
    }

    private void BroadcastLobby()
    {
        foreach (var (playerId, outbox) in _lobbyStreams)
            outbox.TryWrite(FullUpdate(playerId));
    }

    private GameStateUpdate FullUpdate(string viewerId)
    {
        GameStateUpdate update = Update(null);
        update.FullState = new FullGameState { State = ViewFor(viewerId) };
        return update;
    }

    private GameStateUpdate Update(MoveRejection? rejection) => new()
    {
        GameId = gameId, Lifecycle = _lifecycle, Sequence = _sequence, Rejection = rejection,
        IsAuctionPhaseEnabled = _isAuctionPhaseEnabled, GameLength = _gameLength,
    };

    private static MoveRejection Reject(MoveRejectionReason reason, string explanation) =>
        new() { Reason = reason, Explanation = explanation };
}
