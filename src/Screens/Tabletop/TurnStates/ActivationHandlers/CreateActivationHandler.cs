/*
 * Handles a create activation, in which a card or minion is placed on a board space that an
 * eligible minion points at. SetInteractionStates keeps one candidate per pointed-at space and
 * grants drag permissions to the stash, other players' panels, the hand and the deck. A drag start
 * then picks the spaces that can take the dragged item, stores them in _provenanceForDrag and
 * spawns drop zones on them. The matching drop reads that map, so a drag start must run before its
 * drop. Each drop builds a MinionActivation, appends it to the state and proposes it, sometimes
 * followed by a skip.
 */
using Gnostica.Game;
using Gnostica.Client.Components.Minion;
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using Godot;
using Gnostica.Client.Components;
using System.Linq;
using Gnostica.Client.Components.Card;
using System.Threading.Tasks;

namespace Gnostica.Client.Screens.Tabletop.TurnStates.ActivationHandlers;

internal class CreateActivationHandler(
    Tabletop tabletop,
    CardIdentifier cardId,
    ActivateCardBaseState state
) : MinionActivationHandlerBase(tabletop, cardId, state), IMinionActivationHandler
{
    /// <summary>
    /// Maps each droppable space to the candidate pointing at it. It is rebuilt on every drag start
    /// and stays null until the first one.
    /// </summary>
    private FrozenDictionary<BoardSpace, CandidateMinion> _provenanceForDrag = null!;

    public void OnCardDragStarted(object sender, CardEventArgs e)
    {
        // A card may land only on a space with no card whose minions all belong to this player. An
        // empty minion list passes All, so a bare space qualifies.
        var candidateSpaces = _eligibleMinions.Where(candidate => candidate.BoardSpacePointedAt is
        {
            Card: null,
            Minions: var minions
        } && minions.All(m => m.Id.OwnerId.Equals(_tabletop.Self.Id)));

        // ToFrozenDictionary throws on a duplicate key, so this relies on SetInteractionStates
        // having left at most one candidate per pointed-at space.
        _provenanceForDrag = candidateSpaces.ToFrozenDictionary(m => m.BoardSpacePointedAt);

        foreach (var boardSpace in _provenanceForDrag.Keys)
        {
            _tabletop.InstantiateCardDropZone(boardSpace);
        }
    }

    public Task OnCardDropped(object sender, CardDroppedEventArgs e)
    {
        // just need to cross reference this with the current game state since we don't rebuild it for client activation

        var targetBoardSpace = e.DropTarget.BoardSpace;
        // The drop zone's space is matched by X and Y against GameState.Board. First throws if no
        // entry matches, and the indexer on the next line throws if that entry was not a drop
        // target.
        var targetCachedBoardSpace = _tabletop.GameState.Board.First(bs => bs.X == targetBoardSpace.X && bs.Y == targetBoardSpace.Y);

        var selectedCandidate = _provenanceForDrag[targetCachedBoardSpace];

        var createdMinion = CreateActiveMinionFromCandidate(selectedCandidate);

        // move minions to the card
        var emptyTargetSpaceNode = _tabletop.GetBoardSpaceNode(targetBoardSpace);
        // This runs before QueueFree below, because Godot frees a node's children along with it.
        ReparentMinionsToTargetCard(emptyTargetSpaceNode, e.Card);

        const string PurgingNodeName = "__discarding";

        // QueueFree deletes only at the end of the frame, so the old node gives up its name first.
        // That leaves the name free for the card, which takes it two lines down.
        emptyTargetSpaceNode.Name = PurgingNodeName;
        emptyTargetSpaceNode.QueueFree();
        e.Card.Name = targetBoardSpace.GetNodeName();

        e.Card.Reparent(_tabletop.PlayArea);

        // From here on the card stands in for the board space node: it gets the space's position
        // and joins the BoardSpaces group.
        e.Card.Position = Tabletop.ComputeBoardSpacePosition(targetBoardSpace);
        e.Card.AddToGroup(NodeGroupNames.BoardSpaces);

        // CardSource is inferred from facing: a face-up card came from the hand, a face-down one
        // from the top of the deck, which only Wheel of Fortune enables.
        var minionActivation = new MinionActivation
        {
            Type = MinionActionType.Create,
            Minion = createdMinion,
            MinionBoardSpace = selectedCandidate.BoardSpace,
            TargetCard = new Gnostica.Game.Card { Id = e.Card.CardId },
            DestinationBoardSpace = new BoardSpace { X = targetBoardSpace.X, Y = targetBoardSpace.Y },
            CardSource = e.Card.Face == Components.Card.Card.CardFacing.FaceUp ? CardSourceType.Hand : CardSourceType.TopDeck
        };
        _state.AppendActivationToList(minionActivation);
        _state.ProposeMinionActivation();

        // effectively we got 2 here, so give up remaining range
        if (e.Card.GetPointValue() == 2 && _cardId == CardIdentifier.A19Sun)
        {
            // For any other card value or card identifier, the activation stays open after the
            // proposal.
            _state.ProposeSkipActivation();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Rejects a candidate with no pointed-at space, or a full space when the limit is Three.
    /// Otherwise it accepts the player's own minion, or another owner's minion only if that owner
    /// already has one there. For example, with two of B's minions on a space, B's minion is
    /// accepted but C's is not.
    /// </summary>
    private bool CandidateCouldAllowMinionDrop(CandidateMinion candidate, MinionLimit minionLimit, Components.Minion.Minion minionBeingDragged)
    {
        if (candidate.BoardSpacePointedAt == null)
            return false;

        if (minionLimit == MinionLimit.Three && candidate.BoardSpacePointedAt.Minions.Count >= 3)
            return false;

        var draggingCurrentPlayerMinion = minionBeingDragged.OwnerId.Equals(_tabletop.Self.Id);
        return
            draggingCurrentPlayerMinion
            || candidate.BoardSpacePointedAt.Minions.Any(m => m.Id.OwnerId.Equals(minionBeingDragged.OwnerId));
    }

    public void OnMinionDragStarted(object sender, MinionEventArgs e)
    {
        // The Empress may ignore the 3-minion limit; other cards allow three.
        var maxMinions = _cardId == CardIdentifier.A03Empress ? MinionLimit.MoreThanThree : MinionLimit.Three;

        var candidateSpaces = _eligibleMinions.Where(
            candidate => CandidateCouldAllowMinionDrop(candidate, maxMinions, e.Minion)
        );

        _provenanceForDrag = candidateSpaces.ToFrozenDictionary(m => m.BoardSpacePointedAt);

        foreach (var boardSpace in _provenanceForDrag.Keys)
        {
            var dropZoneInstance = _tabletop.InstantiateMinionDropZone(boardSpace);

            // if current player, then...
            if (e.Minion.OwnerId.Equals(_tabletop.Self.Id))
            {
                // This player's own minions are limited only by the count.
                dropZoneInstance.AllowDrop(maxMinions);
            }
            // if not the current player, then we need to enforce Overlap rule
            else
            {
                // The overlap rule receives the distinct orientations already held on this space
                // by the dragged minion's owner.
                var orientationsOnThisSpace = boardSpace.Minions.Where(m => m.Id.OwnerId.Equals(e.Minion.OwnerId)).Select(m => m.Orientation).Distinct();
                dropZoneInstance.AllowDrop(maxMinions, orientationsOnThisSpace);
            }
        }
    }

    public Task OnMinionDropped(object sender, MinionDroppedEventArgs e)
    {
        // need to locate the provenance candidate for the dropped minion.
        var targetBoardSpace = e.DropTarget.BoardSpace;
        var targetedCachedBoardSpace = _tabletop.GameState.Board.First(bs => bs.X == targetBoardSpace.X && bs.Y == targetBoardSpace.Y);

        // Like the card drop, this throws if the dropped space was not recorded at drag start.
        var selectedCandidate = _provenanceForDrag[targetedCachedBoardSpace];

        // creating the minion to add to the list, but not actually doing anything with the graphical representation yet.
        // the server is the authorative on state. We can mirror the state locally afterward.
        var createdMinion = CreateActiveMinionFromCandidate(selectedCandidate);

        // Unlike the card drop, this sets TargetMinion (owner, ordinal, orientation and size of
        // the dragged stash minion) and leaves TargetCard and CardSource unset.
        var minionActivation = new MinionActivation
        {
            Minion = createdMinion,
            Type = MinionActionType.Create,
            MinionBoardSpace = selectedCandidate.BoardSpace,
            DestinationBoardSpace = new BoardSpace { X = targetBoardSpace.X, Y = targetBoardSpace.Y },
            TargetMinion = new Gnostica.Game.Minion
            {
                Id = new MinionIdentifier { OwnerId = e.Minion.OwnerId, Ordinal = e.Minion.Ordinal },
                Orientation = e.Minion.Orientation,
                Size = e.Minion.Size
            }
        };
        _state.AppendActivationToList(minionActivation);
        _state.ProposeMinionActivation();

        // Medium minions are draggable only under the Sun, so placing one ends the activation with
        // a skip.
        if (e.Minion.Size == MinionSize.Medium)
        {
            _state.ProposeSkipActivation();
        }

        return Task.CompletedTask;
    }

    public void SetInteractionStates()
    {
        // adjust minion candidates to remove duplicates per board space (overlap rule)
        List<CandidateMinion> temp = [];
        // DistinctBy keeps the first candidate for each pointed-at space, including a single one
        // whose pointer is null; the loop skips that one.
        temp.AddRange(_eligibleMinions.DistinctBy(m => m.BoardSpacePointedAt));
        _eligibleMinions = [.. temp];

        foreach (var candidate in _eligibleMinions)
        {
            if (candidate.BoardSpacePointedAt == null)
                continue;

            var minionsInTargetSpace = candidate.BoardSpacePointedAt.Minions.Count;

            // The Empress lifts the per-space cap here and in the drag check.
            var minionLimit = _cardId == CardIdentifier.A03Empress ? int.MaxValue : 3;
            // With the cap at int.MaxValue, every count passes, so the Empress always enables
            // these drags.
            if (minionsInTargetSpace < minionLimit)
            {
                _tabletop.Stash.SetPermittedInteractions(MinionSize.Small, InteractionFlags.Drag);

                if (_cardId == CardIdentifier.A19Sun)
                {
                    _tabletop.Stash.SetPermittedInteractions(MinionSize.Medium, InteractionFlags.Drag);
                }

                var minionsHere = GetMinionsInTargetSpace(candidate.BoardSpacePointedAt);
                // Every non-self owner of a minion here is visited, once per minion, so an owner
                // with two minions here is handled twice.
                foreach (var owningPlayer in minionsHere
                .Select(
                    minion => minion.OwnerId
                )
                .Where(
                    ownerId => !ownerId.Equals(_tabletop.Self.Id)
                ))
                {
                    // First throws if a minion's owner is missing from GameState.Players.
                    var hasSmallStashMinions = _tabletop.GameState.Players.First(p => p.Id.Equals(owningPlayer)).Stash.Any(
                        m => m.Size.Equals(MinionSize.Small)
                    );
                    if (hasSmallStashMinions)
                    {
                        var otherPlayerNode = _tabletop.GetOtherPlayerPanel(owningPlayer);
                        otherPlayerNode.SetPermittedInteractions(MinionSize.Small, InteractionFlags.Drag);

                        if (_cardId == CardIdentifier.A19Sun)
                        {
                            otherPlayerNode.SetPermittedInteractions(MinionSize.Medium, InteractionFlags.Drag);
                        }
                    }
                }
            }

            // Uses the same test as the card drop targets in OnCardDragStarted, so the hand and
            // deck are enabled only when some space will accept the card.
            var boardSpaceIsOpen = candidate.BoardSpacePointedAt.Card == null && candidate.BoardSpacePointedAt.Minions.All(
                m => m.Id.OwnerId.Equals(_tabletop.Self.Id)
            );
            if (boardSpaceIsOpen)
            {
                // if there's a open space, then you can play it
                _tabletop.Hand.SetPermittedInteractions(1, InteractionFlags.Drag);

                if (_cardId == CardIdentifier.A19Sun)
                {
                    _tabletop.Hand.SetPermittedInteractions(2, InteractionFlags.Drag);
                }

                if (_cardId == CardIdentifier.A10WheelOfFortune)
                {
                    _tabletop.Deck.SetPermittedInteractions(InteractionFlags.Drag);
                }
            }
        }

        // Called once, after all the panel grants in the loop.
        LockOtherPlayersPanelForPermittedInteractions();
    }
}
