// A stand-in for the game server's rules, not the real ones: plain rules that keep the clients in step.
// The clients compute the legal moves; this table applies each move as the move describes itself and
// checks only what keeps its own state whole (the card is in the hand, the minion exists, ...).
//
// Deck:     the 22 major arcana (A00..A21) and 56 minor cards (C, G, M, S 01..14), shuffled; index 0 is the top.
// Deal:     6 cards to each player, then one card to each space of the 3x3 square from (-1,-1) to (1,1);
//           each player has 15 minions in the stash: ordinals 1-5 small, 6-10 medium, 11-15 large.
// Board:    the cards, plus a wasteland (a space without a card) on every side of every card. A wasteland
//           with no card beside it is removed; its minions go back to their owners' stashes, facing up.
// Auction:  (when enabled) each round every player bids a hand card, in seat order; the highest point value
//           (1, 2 or 3) wins, a tie for it means another round (or, when a hand is empty, the first tied seat
//           wins). The winner is the first player and draws every bid card.
// Turns:    from the first player (the owner when there is no auction) in seat order, one action a turn; a
//           card whose activations end in a Continuation keeps the turn until it is finished.
// Scoring:  a player scores the point value of every board card on which the total size of their minions
//           (small 1, medium 2, large 3) is larger than any other player's.
// Victory:  the game ends when a score reaches the game length (8, 9 or 10 points) after an action, or when
//           the turn comes back to the player who announced the final turn. The highest score wins; on a
//           tie the earlier seat.
using System;
using System.Collections.Generic;
using System.Linq;
using Gnostica.Game;
using Google.Protobuf.Collections;

namespace Gnostica.Server;

/// <summary>A move the table cannot apply; the session answers it with a MoveRejection.</summary>
public sealed class InvalidMoveException(string message) : Exception(message);

/// <summary>The state of one game with real card ids, and the rules that change it.</summary>
public sealed class GameTable
{
    /// <summary>Everything the clients see (before hidden cards are masked for each of them).</summary>
    public GameState State { get; private init; } = new();

    /// <summary>Cards played from the hand or drawn (Fool) and not yet discarded.</summary>
    private List<CardIdentifier> _inPlay = [];

    /// <summary>Drawn cards whose activations have been applied in the action in progress.</summary>
    private HashSet<CardIdentifier> _executed = [];

    /// <summary>What shuffles the deck.</summary>
    public Random Random { get; set; } = Random.Shared;

    /// <summary>A deep copy, to restore when a move fails halfway.</summary>
    public GameTable Clone() => new() { State = State.Clone(), _inPlay = [.. _inPlay], _executed = [.. _executed], Random = Random };

    /// <summary>The 78 cards in order.</summary>
    public static IEnumerable<Card> NewDeck() =>
        Enumerable.Range((int)CardIdentifier.A00Fool, (int)CardIdentifier.S14).Select(id => new Card { Id = (CardIdentifier)id });

    /// <summary>Shuffles the deck in place.</summary>
    public void ShuffleDeck()
    {
        Card[] shuffled = [.. State.Deck];
        Random.Shuffle(shuffled);
        State.Deck.Clear();
        State.Deck.AddRange(shuffled);
    }

    /// <summary>Minor 01-10: 1 point, 11-14: 2, major arcana: 3.</summary>
    public static int PointValue(CardIdentifier id) =>
        id >= CardIdentifier.C01 ? ((id - CardIdentifier.C01) % 14 < 10 ? 1 : 2) : id >= CardIdentifier.A00Fool ? 3 : 0;

    /// <summary>The 15 minions of a player's stash: ordinals 1-5 small, 6-10 medium, 11-15 large, facing up.</summary>
    public static IEnumerable<Minion> NewStash(string ownerId) => Enumerable.Range(1, 15).Select(ordinal => new Minion
    {
        Id = new MinionIdentifier { OwnerId = ownerId, Ordinal = (uint)ordinal },
        Size = (MinionSize)((ordinal - 1) / 5 + 1),
        Orientation = MinionOrientation.Up,
    });

    /// <summary>Takes the top card of the deck, or null when it is empty.</summary>
    public Card? Draw()
    {
        if (State.Deck.Count == 0)
            return null;
        Card top = State.Deck[0];
        State.Deck.RemoveAt(0);
        return top;
    }

    /// <summary>Removes a card from a player's hand.</summary>
    public static Card TakeFromHand(Player player, CardIdentifier id)
    {
        Card card = player.Hand.FirstOrDefault(c => c.Id == id) ?? throw new InvalidMoveException($"{id} is not in the hand.");
        player.Hand.Remove(card);
        return card;
    }

    /// <summary>Puts a minion on a space facing <paramref name="orientation"/> (Unspecified: up).</summary>
    public void PlaceMinion(Minion minion, BoardSpace at, MinionOrientation orientation)
    {
        minion.Orientation = orientation == MinionOrientation.Unspecified ? MinionOrientation.Up : orientation;
        SpaceAt(at).Minions.Add(minion);
    }

    /// <summary>Removes a minion from its owner's stash.</summary>
    public Minion TakeFromStash(MinionIdentifier id)
    {
        Player owner = PlayerOf(id.OwnerId);
        Minion minion = owner.Stash.FirstOrDefault(m => m.Id.Equals(id)) ?? throw new InvalidMoveException("That minion is not in the stash.");
        owner.Stash.Remove(minion);
        return minion;
    }

    /// <summary>The minion on the board with this id, and its space.</summary>
    public (BoardSpace Space, Minion Minion) FindMinion(MinionIdentifier id) =>
        State.Board.SelectMany(s => s.Minions.Select(m => (s, m))).FirstOrDefault(p => p.m.Id.Equals(id)) is ({ } s, { } m)
            ? (s, m) : throw new InvalidMoveException("That minion is not on the board.");

    /// <summary>The board space at the coordinates of <paramref name="at"/>.</summary>
    public BoardSpace SpaceAt(BoardSpace? at) =>
        State.Board.FirstOrDefault(s => s.X == at?.X && s.Y == at.Y) ?? throw new InvalidMoveException("No such board space.");

    /// <summary>Discards from the hand, then draws (fewer when the deck runs out).</summary>
    public void DiscardAndDraw(Player player, DiscardAndDrawAction action)
    {
        foreach (Card card in action.Discards)
            State.Discard.Add(TakeFromHand(player, card.Id));
        for (int i = 0; i < action.DrawCount && Draw() is { } card; i++)
            player.Hand.Add(card);
    }

    /// <summary>
    /// Applies a card from the hand or the board. A Continuation at the end of a list (at any depth), or a
    /// drawn card not yet played, keeps the action as in_progress_action (true); otherwise the played and
    /// drawn cards go to the discard pile (false). When resuming, entries the client marked Continuation
    /// were applied before and are skipped. Hidden cards drawn here are written into <paramref name="action"/>.
    /// </summary>
    public bool PlayCard(Player actor, Game.Action action)
    {
        (Card card, RepeatedField<MinionActivation> activations) = action.CardFromHand is { } hand
            ? (hand.Card, hand.MinionActivations)
            : (action.CardFromBoard.Card, action.CardFromBoard.MinionActivations);
        if (State.InProgressAction?.Action is { } resumed)
        {
            if (resumed.ActionCase != action.ActionCase || (resumed.CardFromHand?.Card ?? resumed.CardFromBoard.Card).Id != card.Id)
                throw new InvalidMoveException("Finish the card in progress first.");
        }
        else if (action.CardFromHand is not null)
            _inPlay.Add(TakeFromHand(actor, card.Id).Id);
        else if (!State.Board.Any(s => s.Card?.Id == card.Id))
            throw new InvalidMoveException($"{card.Id} is not on the board.");

        ApplyAll(actor, activations);
        if (Waits(activations))
        {
            State.InProgressAction = new PlayerAction { Action = action.Clone() };
            return true;
        }
        State.InProgressAction = null;
        State.Discard.AddRange(_inPlay.Select(id => new Card { Id = id }));
        _inPlay.Clear();
        _executed.Clear();
        return false;
    }

    private bool Waits(IList<MinionActivation> activations) =>
        activations.Count > 0 && activations[^1].Type == MinionActionType.Continuation
        || activations.Any(a => a.InnerAction?.InnerCard is { } inner && !_executed.Contains(inner.Card?.Id ?? default)
            && (a.Type == MinionActionType.UseDrawnCard && inner.MinionActivations.Count == 0 || Waits(inner.MinionActivations)));

    private void ApplyAll(Player actor, IEnumerable<MinionActivation> activations)
    {
        foreach (MinionActivation activation in activations)
        {
            Apply(actor, activation);
            UpdateWastelands();
        }
    }

    private void Apply(Player actor, MinionActivation a)
    {
        switch (a.Type)
        {
            case MinionActionType.Create when a.TargetCard is { } card:
                BoardSpace empty = SpaceAt(a.DestinationBoardSpace);
                if (empty.Card is not null)
                    throw new InvalidMoveException("That space already has a card.");
                empty.Card = a.CardSource == CardSourceType.TopDeck ? Draw() ?? throw new InvalidMoveException("The deck is empty.")
                    : TakeFromHand(actor, card.Id);
                card.Id = empty.Card.Id; // a top-deck card is revealed to all
                break;
            case MinionActionType.Grow or MinionActionType.Shrink when a.TargetCard is { } card:
                BoardSpace space = SpaceAt(a.DestinationBoardSpace);
                if (space.Card?.Id != card.Id)
                    throw new InvalidMoveException($"{card.Id} is not on that space.");
                State.Discard.Add(space.Card);
                space.Card = a.ReplacementCard is not { Id: not CardIdentifier.Unspecified } replacement ? null
                    : a.CardSource == CardSourceType.Discard ? TakeFromDiscard(replacement.Id)
                    : TakeFromHand(actor, replacement.Id);
                break;
            case MinionActionType.Create or MinionActionType.Grow or MinionActionType.Shrink or MinionActionType.Convert:
                if (a.Type == MinionActionType.Create)
                    PlaceMinion(TakeFromStash(a.TargetMinion.Id), a.DestinationBoardSpace, a.TargetMinion.Orientation);
                else if (a.TargetMinion is { } removed)
                    ReturnToStash(removed.Id);
                if (a.ReplacementMinion is { } added)
                    PlaceMinion(TakeFromStash(added.Id), a.DestinationBoardSpace, added.Orientation);
                break;
            case MinionActionType.Move or MinionActionType.Teleport when a.TargetCard is { } card:
                BoardSpace from = State.Board.FirstOrDefault(s => s.Card?.Id == card.Id) ?? throw new InvalidMoveException($"{card.Id} is not on the board.");
                BoardSpace to = SpaceAt(a.DestinationBoardSpace);
                if (to.Card is not null)
                    throw new InvalidMoveException("A card can only move onto a wasteland.");
                (to.Card, from.Card) = (from.Card, null);
                break;
            case MinionActionType.Move or MinionActionType.Teleport or MinionActionType.Reorient:
                (BoardSpace at, Minion minion) = FindMinion(a.TargetMinion.Id);
                minion.Orientation = a.TargetMinion.Orientation;
                if (a.Type != MinionActionType.Reorient)
                {
                    at.Minions.Remove(minion);
                    SpaceAt(a.DestinationBoardSpace).Minions.Add(minion);
                }
                break;
            case MinionActionType.TradeHands:
                Player other = PlayerOf(a.TargetMinion.Id.OwnerId);
                Card[] mine = [.. actor.Hand];
                actor.Hand.Clear();
                actor.Hand.AddRange(other.Hand);
                other.Hand.Clear();
                other.Hand.AddRange(mine);
                break;
            case MinionActionType.DiscardAndDraw:
                DiscardAndDraw(actor, a.DiscardAndDraw);
                break;
            case MinionActionType.DrawFromDiscards:
                foreach (Card card in a.DrawFromDiscard.Cards)
                    actor.Hand.Add(TakeFromDiscard(card.Id));
                break;
            case MinionActionType.UseDrawnCard:
                InnerCardAction drawn = a.InnerAction?.InnerCard ?? throw new InvalidMoveException("A drawn card needs an inner card.");
                if (drawn.Card is null or { Id: CardIdentifier.Unspecified })
                {
                    drawn.Card = Draw() ?? throw new InvalidMoveException("The deck is empty.");
                    _inPlay.Add(drawn.Card.Id);
                }
                else if (!_executed.Contains(drawn.Card.Id) && drawn.MinionActivations.Count > 0)
                {
                    if (!_inPlay.Contains(drawn.Card.Id))
                        throw new InvalidMoveException($"{drawn.Card.Id} was not drawn.");
                    ApplyAll(actor, drawn.MinionActivations);
                    if (!Waits(drawn.MinionActivations))
                    {
                        _executed.Add(drawn.Card.Id);
                        if (_inPlay.Remove(drawn.Card.Id))
                            State.Discard.Add(drawn.Card.Clone());
                    }
                }
                break;
            case MinionActionType.UseBoardArcanaCard:
                InnerCardAction used = a.InnerAction?.InnerCard ?? throw new InvalidMoveException("Name the board card to use.");
                if (!State.Board.Any(s => s.Card is not null && s.Card.Id == used.Card?.Id))
                    throw new InvalidMoveException("That card is not on the board.");
                ApplyAll(actor, used.MinionActivations);
                break;
            case MinionActionType.Skip or MinionActionType.Continuation:
                break;
            default:
                throw new InvalidMoveException($"Cannot apply {a.Type}.");
        }
    }

    /// <summary>A card from the discard pile, or the card in play itself (Star grows with itself, Judgement draws itself).</summary>
    private Card TakeFromDiscard(CardIdentifier id)
    {
        if (_inPlay.Remove(id))
            return new Card { Id = id };
        Card card = State.Discard.FirstOrDefault(c => c.Id == id) ?? throw new InvalidMoveException($"{id} is not in the discard pile.");
        State.Discard.Remove(card);
        return card;
    }

    private void ReturnToStash(MinionIdentifier id)
    {
        (BoardSpace space, Minion minion) = FindMinion(id);
        space.Minions.Remove(minion);
        minion.Orientation = MinionOrientation.Up;
        PlayerOf(id.OwnerId).Stash.Add(minion);
    }

    private Player PlayerOf(string id) => State.Players.FirstOrDefault(p => p.Id == id) ?? throw new InvalidMoveException("No such player.");

    /// <summary>Removes wastelands with no card beside them (their minions go to the stashes) and adds one beside every card.</summary>
    public void UpdateWastelands()
    {
        bool HasCard((int X, int Y) at) => State.Board.Any(s => s.X == at.X && s.Y == at.Y && s.Card is not null);
        foreach (BoardSpace stranded in State.Board.Where(s => s.Card is null && !Beside(s).Any(HasCard)).ToList())
        {
            foreach (Minion minion in stranded.Minions.ToList())
                ReturnToStash(minion.Id);
            State.Board.Remove(stranded);
        }
        foreach ((int x, int y) in State.Board.Where(s => s.Card is not null).SelectMany(Beside).Distinct().ToList())
        {
            if (!State.Board.Any(s => s.X == x && s.Y == y))
                State.Board.Add(new BoardSpace { X = x, Y = y });
        }
    }

    private static (int X, int Y)[] Beside(BoardSpace s) => [(s.X - 1, s.Y), (s.X + 1, s.Y), (s.X, s.Y - 1), (s.X, s.Y + 1)];

    /// <summary>Sets every point_total by the scoring rule at the top of this file.</summary>
    public void Score()
    {
        foreach (Player player in State.Players)
            player.PointTotal = 0;
        foreach (BoardSpace space in State.Board.Where(s => s.Card is not null))
        {
            var presence = space.Minions.GroupBy(m => m.Id.OwnerId)
                .Select(g => (Owner: g.Key, Size: g.Sum(m => (int)m.Size))).OrderByDescending(p => p.Size).ToList();
            if (presence.Count == 1 || presence.Count > 1 && presence[0].Size > presence[1].Size)
                PlayerOf(presence[0].Owner).PointTotal += (uint)PointValue(space.Card.Id);
        }
    }
}
