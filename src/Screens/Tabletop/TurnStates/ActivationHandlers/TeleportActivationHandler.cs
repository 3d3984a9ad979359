/*
 * Lets an eligible minion teleport either a card or a minion on the board. SetInteractionStates
 * makes the minions each candidate points at draggable. It also makes the pointed-at card
 * draggable when an empty wasteland exists and every minion on that space belongs to the local
 * player. A drag start records the acting candidate and spawns drop zones. The matching drop
 * builds a Teleport activation, appends it to the state's list and proposes it. Drag start must
 * come before the drop, since _actingCandidate is only set there.
 */
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Gnostica.Client.Components;
using Gnostica.Client.Components.Card;
using Gnostica.Client.Components.Minion;
using Gnostica.Client.Screens.Tabletop.MinionActivationAnimations;
using Gnostica.Client.Components.Wasteland;
using Gnostica.Game;


namespace Gnostica.Client.Screens.Tabletop.TurnStates.ActivationHandlers;

internal class TeleportActivationHandler(Tabletop tabletop, CardIdentifier cardId, ActivateCardBaseState state) :
    MinionActivationHandlerBase(tabletop, cardId, state), IMinionActivationHandler
{
    /// <summary>
    /// Written by OnCardDragStarted or OnMinionDragStarted and read by the drop handlers; it stays
    /// null! until the first drag start, so a drop without a preceding drag would dereference null.
    /// </summary>
    private CandidateMinion _actingCandidate = null!;


    public void OnCardDragStarted(object? sender, CardEventArgs e)
    {
        // First throws if no eligible candidate points at the space holding the dragged card;
        // SetInteractionStates only makes such cards draggable, which keeps this lookup
        // satisfiable.
        _actingCandidate = _eligibleMinions.First(candidate => e.Card.CardId == candidate.BoardSpacePointedAt?.Card?.Id);
        // An empty wasteland is a board space with neither a card nor any minion; only those
        // spaces get a card drop zone.
        var emptyWastelands = _tabletop.GameState.Board.Where(bs => bs is { Minions.Count: 0, Card: null });
        foreach (var boardSpace in emptyWastelands)
        {
            _tabletop.InstantiateCardDropZone(boardSpace);
        }
    }

    public async Task OnCardDropped(object? sender, CardDroppedEventArgs e)
    {
        var originalBoardSpace = e.Card.BoardSpace;
        var targetBoardSpace = e.DropTarget.BoardSpace;
        var targetBoardSpaceNode = _tabletop.GetBoardSpaceNode(targetBoardSpace);
        // The target node is renamed before the dragged card takes the space's node name, so the
        // two nodes never share a name while both are in the tree; the old node is freed once its
        // minions have moved.
        targetBoardSpaceNode.Name = "__discarding";
        e.Card.Name = e.DropTarget.BoardSpace.GetNodeName();
        // The space the card leaves becomes a wasteland. Minions standing on the card move onto
        // that wasteland, and minions on the target space's node move onto the card.
        var targetWasteland = _tabletop.PlaceWastelandOnBoard(originalBoardSpace);
        ReparentMinionsToWasteland(e.Card, targetWasteland);
        ReparentMinionsToTargetCard(targetBoardSpaceNode, e.Card);
        targetBoardSpaceNode.QueueFree();
        var minionActivation = new MinionActivation()
        {
            Minion = CreateActiveMinionFromCandidate(_actingCandidate),
            MinionBoardSpace = _actingCandidate.BoardSpace,
            Type = MinionActionType.Teleport,
            TargetCard = new Gnostica.Game.Card
            {
                Id = e.Card.CardId
            },
            DestinationBoardSpace = new BoardSpace
            {
                X = targetBoardSpace.X,
                Y = targetBoardSpace.Y
            }
        };
        // The card leaves its previous parent for the play area and is positioned at the computed
        // coordinates of the target space.
        e.Card.Reparent(_tabletop.PlayArea);
        e.Card.Position = Tabletop.ComputeBoardSpacePosition(targetBoardSpace);
        _state.AppendActivationToList(minionActivation);
        _state.ProposeMinionActivation();
        // Here the animation is awaited only after the activation is appended and proposed, the
        // reverse of the trade-hands order.
        await new ReturnMinionsOnDestroyedWastelandsAnimation().Animate(_tabletop, _tabletop.Self, minionActivation, _state._activatedCard!);
    }

    public void OnMinionDragStarted(object? sender, MinionEventArgs e)
    {
        // First looks for a candidate that is the dragged minion itself, matched by owner and
        // ordinal. Failing that, it looks for the candidate whose pointed-at space holds the
        // dragged minion. First throws if neither matches.
        _actingCandidate = _eligibleMinions.FirstOrDefault(candidate =>
                               e.Minion.OwnerId.Equals(candidate.OwnerId) &&
                               e.Minion.Ordinal == candidate.Ordinal) ??
                           _eligibleMinions.First(candidate =>
                               candidate.BoardSpacePointedAt != null && candidate.BoardSpacePointedAt.Minions.Any(m =>
                                   m.Id.OwnerId.Equals(e.Minion.OwnerId) &&
                                   m.Id.Ordinal == e.Minion.Ordinal)
                           );
        // Select is lazy, so each drop zone is instantiated as the foreach below enumerates it,
        // one for every space with no minions.
        var minionDropZones = _tabletop.GameState.Board.Where(bs => bs.Minions.Count == 0)
            .Select(bs => _tabletop.InstantiateMinionDropZone(bs));
        foreach (var dropZone in minionDropZones)
        {
            // The local player's own minions get only the limit. Another player's minion also
            // passes its current orientation as a one-element collection.
            if (e.Minion.OwnerId.Equals(_tabletop.Self.Id))
            {
                dropZone.AllowDrop(MinionLimit.Three);
            }
            else
            {
                dropZone.AllowDrop(MinionLimit.Three, [e.Minion.Orientation]);
            }
        }
    }

    public Task OnMinionDropped(object? sender, MinionDroppedEventArgs e)
    {
        var dropTarget = e.DropTarget.BoardSpace;
        // Unlike the card path, no nodes are moved here. The activation carries the dragged
        // minion's owner, ordinal, size and orientation, plus the destination coordinates.
        var minionActivation = new MinionActivation()
        {
            Minion = CreateActiveMinionFromCandidate(_actingCandidate),
            MinionBoardSpace = _actingCandidate.BoardSpace,
            Type = MinionActionType.Teleport,
            TargetMinion = new Gnostica.Game.Minion
            {
                Id = new MinionIdentifier
                {
                    OwnerId = e.Minion.OwnerId,
                    Ordinal = e.Minion.Ordinal,
                },
                Size = e.Minion.Size,
                Orientation = e.Minion.Orientation,
            },
            DestinationBoardSpace = new BoardSpace
            {
                X = dropTarget.X,
                Y = dropTarget.Y
            }
        };
        _state.AppendActivationToList(minionActivation);
        _state.ProposeMinionActivation();
        // All work is synchronous, so an already completed task is returned.
        return Task.CompletedTask;
    }

    public void SetInteractionStates()
    {
        // Computed once for all candidates, because the board does not change inside this loop.
        var isEmptyWastelandAvailable = AtLeastOneEmptyWastelandExists();
        foreach (var eligible in _eligibleMinions)
        {
            var pointedMinions = GetTargetMinionsIncludingActive(eligible);
            foreach (var pointedMinion in pointedMinions)
            {
                pointedMinion.PermittedInteractions |= InteractionFlags.Drag;
            }

            // Card dragging is skipped when no empty wasteland exists, when the pointed space
            // holds no card, or when any minion there belongs to someone else. A space with no
            // minions passes the All check trivially.
            if (!isEmptyWastelandAvailable ||
                eligible.BoardSpacePointedAt?.Card is null || !eligible.BoardSpacePointedAt.Minions.All(m => m.Id.OwnerId.Equals(_tabletop.Self.Id)))
                continue;
            // The type pattern also guards against the space's node not being a Card.
            if (_tabletop.GetBoardSpaceNode(eligible.BoardSpacePointedAt) is Gnostica.Client.Components.Card.Card c)
                c.PermittedInteractions |= InteractionFlags.Drag;
        }
    }

    private bool AtLeastOneEmptyWastelandExists()
    {
        return _tabletop.GameState.Board.Any(bs => bs is { Minions.Count: 0, Card: null });
    }
}
