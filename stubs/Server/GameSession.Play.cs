// A stand-in for the game server's game itself, not the real one: setup, auction and main phase over the
// JoinGame streams, by the plain rules stated at the top of GameRules.cs.
//
// Every applied action goes to every game stream as a PartialGameState whose cause is the action (the
// player, or the system for dealing and phase changes) and whose state is the whole game as that player
// may see it: other players' hand cards and the deck's cards have CardIdentifier.Unspecified ids.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Channels;
using Gnostica.Game;
using Grpc.Core;
using Case = Gnostica.Game.Action.ActionOneofCase;

namespace Gnostica.Server;

public sealed partial class GameSession
{
    private const int HandSize = 6;
    private readonly List<(string PlayerId, ChannelWriter<GameStateUpdate> Outbox)> _gameStreams = [];

    /// <summary>
    /// A game stream opened (only while IN_PROGRESS, else FailedPrecondition; it gets the full state) or
    /// ended. When the last player's stream opens during setup, the cards are dealt.
    /// </summary>
    public void SetGameStream(string playerId, ChannelWriter<GameStateUpdate> outbox, bool open)
    {
        lock (_lock)
        {
            if (open && _lifecycle != GameLifecycle.InProgress)
                throw new RpcException(new Status(StatusCode.FailedPrecondition, "The game is not in progress."));
            SetStream(_gameStreams, playerId, outbox, open);
            if (!open)
                return;
            outbox.TryWrite(FullUpdate(playerId));
            if (_table.State.Phase == GamePhase.Setup && _players.All(p => _gameStreams.Any(s => s.PlayerId == p.Id)))
                Deal();
        }
    }

    /// <summary>
    /// Applies one game action of the current player and broadcasts it; a move out of turn, or one the
    /// table cannot apply, gets a MoveRejection on the sender's stream alone and changes nothing.
    /// </summary>
    public void ApplyGameAction(string playerId, PlayerAction action, ChannelWriter<GameStateUpdate> sender)
    {
        lock (_lock)
        {
            Player self = _players.First(p => p.Id == playerId);
            MoveRejection? rejection = _lifecycle != GameLifecycle.InProgress
                ? Reject(MoveRejectionReason.WrongLifecycle, "The game is not in progress.")
                : !self.IsCurrentTurn ? Reject(MoveRejectionReason.NotCurrentTurn, $"It is {_players.First(p => p.IsCurrentTurn).Name}'s turn.")
                : null;
            GameTable before = _table.Clone();
            try
            {
                rejection ??= _table.State.Phase switch
                {
                    GamePhase.Auction => ApplyAuctionAction(self, action.Action),
                    GamePhase.Main => ApplyMainAction(self, action),
                    _ => Reject(MoveRejectionReason.WrongLifecycle, "Nothing to do in this phase."),
                };
            }
            catch (InvalidMoveException e)
            {
                _table = before;
                rejection = Reject(MoveRejectionReason.InvalidMove, e.Message);
            }
            if (rejection is not null)
                sender.TryWrite(Update(rejection));
        }
    }

    /// <summary>Leaves the lobby: the deck in order and 15 minions in each stash; dealing waits for the game streams.</summary>
    private void StartGame()
    {
        _lifecycle = GameLifecycle.InProgress;
        _table.State.Phase = GamePhase.Setup;
        _table.State.Deck.AddRange(GameTable.NewDeck());
        foreach (Player player in _players)
            player.Stash.AddRange(GameTable.NewStash(player.Id));
    }

    /// <summary>Shuffles, deals the hands and the board, then begins the auction or the main phase.</summary>
    private void Deal()
    {
        _table.ShuffleDeck();
        Broadcast(null, new Action { ShuffleDrawPile = new ShuffleDrawPileAction() });
        for (int round = 0; round < HandSize; round++)
        {
            foreach (Player player in _players)
            {
                Card card = _table.Draw()!;
                player.Hand.Add(card);
                Broadcast(null, new Action { DealCard = new DealCardToPlayerAction { Card = card.Clone(), Player = Named(player) } });
            }
        }
        for (int y = -1; y <= 1; y++)
        {
            for (int x = -1; x <= 1; x++)
            {
                Card card = _table.Draw()!;
                _table.State.Board.Add(new BoardSpace { X = x, Y = y, Card = card });
                Broadcast(null, new Action { DealCardToBoard = new DealCardToBoardAction { Card = card.Clone(), BoardSpace = new BoardSpace { X = x, Y = y } } });
            }
        }
        _table.UpdateWastelands();
        if (_isAuctionPhaseEnabled)
            _table.State.AuctionPool = new AuctionPool { PlayerZones = { _players.Select(p => new AuctionPoolPlayerZone { BiddingPlayerId = p.Id }) } };
        AdvancePhase(_isAuctionPhaseEnabled ? GamePhase.Auction : GamePhase.Main);
    }

    /// <summary>The auction begins with the first seat; the main phase with the first player (the first seat without auction).</summary>
    private void AdvancePhase(GamePhase phase)
    {
        _table.State.Phase = phase;
        Player first = _players.FirstOrDefault(p => p.IsFirstPlayer) ?? _players[0];
        first.IsFirstPlayer = phase == GamePhase.Main;
        SetCurrentTurn(first);
        Broadcast(null, new Action { AdvanceGamePhase = new AdvanceGamePhaseAction { Phase = phase } });
    }

    /// <summary>
    /// Bidding: the bid joins the bidder's zone and the turn goes to the next seat that has not bid this
    /// round; the last bid of a round that has a winner makes that player first and current, then WinAuction
    /// follows. Drawing: the winner takes one bid card at a time; an empty pool begins the main phase.
    /// </summary>
    private MoveRejection? ApplyAuctionAction(Player self, Action? action)
    {
        var zones = _table.State.AuctionPool.PlayerZones;
        if (action?.BidInAuction is { } bid && !_players.Any(p => p.IsFirstPlayer))
        {
            AuctionPoolPlayerZone own = zones.First(z => z.BiddingPlayerId == self.Id);
            own.Cards.Add(GameTable.TakeFromHand(self, bid.BidCard.Id));
            int round = own.Cards.Count;
            Player? next = _players.FirstOrDefault(p => zones.First(z => z.BiddingPlayerId == p.Id).Cards.Count < round);
            Player? winner = next is null ? AuctionWinner(round) : null;
            SetCurrentTurn(next ?? winner ?? _players[0]);
            winner?.IsFirstPlayer = true;
            Broadcast(self, action);
            if (winner is not null)
                Broadcast(null, new Action { WinAuction = new WinAuctionAction { Winner = Named(winner) } });
            return null;
        }
        if (action?.DrawCardFromAuction is { } draw && self.IsFirstPlayer)
        {
            AuctionPoolPlayerZone zone = zones.FirstOrDefault(z => z.Cards.Any(c => c.Id == draw.DrawnCard.Id))
                ?? throw new InvalidMoveException("That card is not in the auction.");
            Card card = zone.Cards.First(c => c.Id == draw.DrawnCard.Id);
            zone.Cards.Remove(card);
            self.Hand.Add(card);
            Broadcast(self, action);
            if (zones.All(z => z.Cards.Count == 0))
                AdvancePhase(GamePhase.Main);
            return null;
        }
        return Reject(MoveRejectionReason.InvalidMove, "Not an auction action at this point.");
    }

    /// <summary>The single highest bid of the round, or null for a tie (the first tied seat when a hand is empty).</summary>
    private Player? AuctionWinner(int round)
    {
        var bids = _players.Select(p => (Player: p, Value: GameTable.PointValue(
            _table.State.AuctionPool.PlayerZones.First(z => z.BiddingPlayerId == p.Id).Cards[round - 1].Id))).ToList();
        var best = bids.Where(b => b.Value == bids.Max(b => b.Value)).ToList();
        return best.Count == 1 || _players.Any(p => p.Hand.Count == 0) ? best[0].Player : null;
    }

    /// <summary>
    /// Applies a main-phase action, records the final-turn announcement, scores, passes the turn unless a
    /// card waits for its Continuation, broadcasts, then ends the game or reshuffles an empty deck.
    /// </summary>
    private MoveRejection? ApplyMainAction(Player self, PlayerAction received)
    {
        if (received.Action?.Clone() is not { } action)
            return Reject(MoveRejectionReason.InvalidMove, "No action.");
        if (_table.State.InProgressAction is not null && action.ActionCase is not (Case.CardFromHand or Case.CardFromBoard))
            throw new InvalidMoveException("Finish the card in progress first.");
        bool waits = false;
        switch (action.ActionCase)
        {
            case Case.PlaceInitialMinion:
                PlaceInitialMinionAction place = action.PlaceInitialMinion;
                if (place.Minion?.Id?.OwnerId != self.Id || _table.SpaceAt(place.BoardSpace).Minions.Count > 0)
                    throw new InvalidMoveException("Place one of your minions on a space without minions.");
                Minion placed = _table.TakeFromStash(place.Minion.Id);
                _table.PlaceMinion(placed, place.BoardSpace, place.Minion.Orientation);
                place.Minion.Size = placed.Size;
                break;
            case Case.ReorientMinion:
                Minion minion = _table.FindMinion(action.ReorientMinion.Minion.Id).Minion;
                if (minion.Id.OwnerId != self.Id)
                    throw new InvalidMoveException("Reorient one of your own minions.");
                minion.Orientation = action.ReorientMinion.Minion.Orientation;
                break;
            case Case.DiscardAndDraw:
                _table.DiscardAndDraw(self, action.DiscardAndDraw);
                break;
            case Case.CardFromHand or Case.CardFromBoard:
                waits = _table.PlayCard(self, action);
                break;
            default:
                return Reject(MoveRejectionReason.InvalidMove, "Not a main-phase action.");
        }

        bool announces = received.IsAnnouncingFinalTurn && !_players.Any(p => p.HasAnnouncedFinalTurn);
        self.HasAnnouncedFinalTurn |= announces;
        _table.Score();
        Player next = waits ? self : _players[(_players.IndexOf(self) + 1) % _players.Count];
        SetCurrentTurn(next);
        Broadcast(self, action, received.IsAnnouncingFinalTurn, announces);

        if (_players.Any(p => p.PointTotal >= (uint)_gameLength) || next != self && next.HasAnnouncedFinalTurn)
            EndGame();
        else if (_table.State.Deck.Count == 0 && _table.State.Discard.Count > 0)
        {
            _table.State.Deck.AddRange(_table.State.Discard);
            _table.State.Discard.Clear();
            _table.ShuffleDeck();
            Broadcast(null, new Action { ShuffleDrawPile = new ShuffleDrawPileAction() });
        }
        return null;
    }

    /// <summary>COMPLETED: every game stream gets a VictoryGameState; the highest score wins, the earlier seat on a tie.</summary>
    private void EndGame()
    {
        _lifecycle = GameLifecycle.Completed;
        _table.State.Phase = GamePhase.Completed;
        string winnerId = _players.OrderByDescending(p => p.PointTotal).First().Id;
        foreach (var (playerId, outbox) in _gameStreams)
        {
            GameState view = ViewFor(playerId);
            GameStateUpdate update = Update(null);
            update.VictoryState = new VictoryGameState { State = view, VictoriousPlayer = view.Players.First(p => p.Id == winnerId) };
            outbox.TryWrite(update);
        }
    }

    private void SetCurrentTurn(Player current)
    {
        foreach (Player player in _players)
            player.IsCurrentTurn = player == current;
    }

    /// <summary>
    /// Records an applied action (actor null: the system) and sends it as a PartialGameState to every
    /// game stream, each with the state as that player may see it.
    /// </summary>
    private void Broadcast(Player? actor, Action? action, bool isAnnouncingFinalTurn = false, bool hasAnnounced = false)
    {
        var cause = new PlayerAction { Action = action?.Clone(), IsAnnouncingFinalTurn = isAnnouncingFinalTurn };
        if (actor is null)
            cause.System = new SystemActor();
        else
            cause.Player = new Player { Id = actor.Id, Name = actor.Name, HasAnnouncedFinalTurn = hasAnnounced };
        _history.Add((_table.State.Phase, new ActionHistoryEntry { Sequence = ++_sequence, Action = cause }));
        foreach (var (playerId, outbox) in _gameStreams)
        {
            GameStateUpdate update = Update(null);
            update.PartialState = new PartialGameState { State = ViewFor(playerId), Cause = Masked(cause, playerId) };
            outbox.TryWrite(update);
        }
    }

    /// <summary>The game state with the cards this player may not see masked: other hands and the deck.</summary>
    private GameState ViewFor(string viewerId)
    {
        GameState view = _table.State.Clone();
        view.Sequence = _sequence;
        foreach (Card card in view.Players.Where(p => p.Id != viewerId).SelectMany(p => p.Hand).Concat(view.Deck))
            card.Id = CardIdentifier.Unspecified;
        view.IsDeckEmpty = view.Deck.Count == 0;
        view.IsDiscardEmpty = view.Discard.Count == 0;
        return view;
    }

    /// <summary>A card dealt to another player is sent without its id.</summary>
    private static PlayerAction Masked(PlayerAction cause, string viewerId)
    {
        if (cause.Action?.DealCard is not { } deal || deal.Player.Id == viewerId)
            return cause;
        PlayerAction masked = cause.Clone();
        masked.Action.DealCard.Card.Id = CardIdentifier.Unspecified;
        return masked;
    }

    private static Player Named(Player player) => new() { Id = player.Id, Name = player.Name };
}
