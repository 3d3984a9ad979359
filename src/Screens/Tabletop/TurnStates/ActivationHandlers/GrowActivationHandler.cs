using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Gnostica.Client.Components;
using Gnostica.Client.Components.Minion;
using Gnostica.Client.Screens.Tabletop.MinionActivationAnimations;
using Godot;

namespace Gnostica.Client.Screens.Tabletop.TurnStates.ActivationHandlers;

/// <summary>
/// Handles a grow activation: the player either drags a higher card over a board card that an
/// eligible minion points at, or drags a larger minion from the target's owner's stash over a
/// minion that an eligible minion points at (or over the eligible minion itself).
/// </summary>
internal class GrowActivationHandler : DiscardBrowserActivationHandlerBase, IMinionActivationHandler
{
    /// <summary>The candidate that grows the card on each offered space; rebuilt at every card drag.</summary>
    private Dictionary<CandidateBoardSpace, CandidateMinion> _provenanceForDrag = new();

    /// <summary>
    /// For each offered space, the minions there that the dragged replacement may grow, each with
    /// the candidate that grows it; rebuilt at every minion drag.
    /// </summary>
    private TwoTieredProvenance<CandidateBoardSpace, Game.Minion, CandidateMinion>? _provenanceForGrowMinions;

    private Game.MinionActivation? _activationInProgress;

    public GrowActivationHandler(Tabletop tabletop, Game.CardIdentifier cardId, ActivateCardBaseState state) : base(
        tabletop, cardId, state)
    {
    }

    /// <summary>
    /// The largest grow a candidate may make: its size, doubled on Strength's first action.
    /// </summary>
    private int GetMaxGrowth(CandidateMinion candidate)
        => (int)candidate.Size * (_cardId == Game.CardIdentifier.A08Strength && _state.IsFirstAction ? 2 : 1);

    /// <summary>
    /// A card may only be grown on a space that holds a card and where every minion belongs to this
    /// player.
    /// </summary>
    private bool CanGrowCardAt(CandidateMinion candidate)
        => candidate.BoardSpacePointedAt?.Card != null &&
           candidate.BoardSpacePointedAt.Minions.All(m => m.Id.OwnerId.Equals(_tabletop.Self.Id));

    private static Game.Minion ToModel(Components.Minion.Minion minion) => new()
    {
        Id = new Game.MinionIdentifier
        {
            OwnerId = minion.OwnerId,
            Ordinal = minion.Ordinal
        },
        Orientation = minion.Orientation,
        Size = minion.Size
    };

    public void OnCardDragStarted(object sender, CardEventArgs e)
    {
        _provenanceForDrag = new Dictionary<CandidateBoardSpace, CandidateMinion>();

        // The replacement must be worth more than the card it covers, by no more than the growing
        // minion's allowance.
        foreach (var group in _eligibleMinions
                     .Where(candidate =>
                         CanGrowCardAt(candidate) &&
                         e.Card.GetPointValue() > candidate.BoardSpacePointedAt.Card.GetPointValue() &&
                         e.Card.GetPointValue() - candidate.BoardSpacePointedAt.Card.GetPointValue() <=
                         GetMaxGrowth(candidate))
                     .GroupBy(candidate => candidate.BoardSpacePointedAt))
        {
            // One drop zone per space; the largest minion pointing at it does the growing.
            var provided = group.MaxBy(c => c.Size)!;
            _provenanceForDrag[new CandidateBoardSpace(provided.BoardSpacePointedAt.X,
                provided.BoardSpacePointedAt.Y)] = provided;

            _tabletop.InstantiateCardDropZone(provided.BoardSpacePointedAt);
        }
    }

    public async Task OnCardDropped(object sender, CardDroppedEventArgs e)
    {
        var targetBoardSpace = e.DropTarget.BoardSpace;
        var activeCandidate = _provenanceForDrag[new CandidateBoardSpace(targetBoardSpace.X, targetBoardSpace.Y)];
        var targetCard = activeCandidate.BoardSpacePointedAt!.Card!;

        // The replacement came from the hand only if a card with the same id is still in the hand;
        // any other source is the discard pile. The played card stays listed in the hand until the
        // server answers, so the Star taken from the browser as its own replacement is a discard.
        bool isReplacementCardFromHand = e.Card.CardId != _state._activatedCard.Id &&
                                         _tabletop.Self.Hand.Any(c => c.Id == e.Card.CardId);
        if (!isReplacementCardFromHand)
        {
            _tabletop.Discard.Cards = _tabletop.Discard.Cards.Where(c => c.Id != e.Card.CardId).ToList();
        }

        // Reparent minions on the target board space to the replacement card
        ReparentMinionsToTargetCard(_tabletop.GetBoardSpaceNode(targetBoardSpace), e.Card);

        int growPoints = e.Card.GetPointValue() - targetCard.GetPointValue();

        Game.MinionActivation activation = new()
        {
            Minion = CreateActiveMinionFromCandidate(activeCandidate),
            MinionBoardSpace = activeCandidate.BoardSpace,
            Type = Game.MinionActionType.Grow,
            TargetCard = targetCard,
            ReplacementCard = new Game.Card
            {
                Id = e.Card.CardId
            },
            DestinationBoardSpace = new Game.BoardSpace
            {
                X = targetBoardSpace.X,
                Y = targetBoardSpace.Y
            },
            CardSource = isReplacementCardFromHand
                ? Game.CardSourceType.Hand
                : Game.CardSourceType.Discard
        };

        // The old card is discarded while it still holds the space's node name and position; the
        // replacement takes them over afterwards.
        await new DiscardCardFromBoardAnimation().Animate(_tabletop, _tabletop.Self, activation,
            _state._activatedCard);

        e.Card.Reparent(_tabletop.PlayArea, true);
        e.Card.Position = Tabletop.ComputeBoardSpacePosition(targetBoardSpace);
        e.Card.AddToGroup(NodeGroupNames.BoardSpaces);
        e.Card.Name = targetBoardSpace.GetNodeName();

        _state.AppendActivationToList(activation);
        _state.ProposeMinionActivation();

        // Growing by more than the minion's size (Strength's first action) uses up the next action.
        if (growPoints > (int)activeCandidate.Size)
        {
            _state.ProposeSkipActivation();
        }
    }

    public void OnMinionDragStarted(object sender, MinionEventArgs e)
    {
        _provenanceForGrowMinions = new TwoTieredProvenance<CandidateBoardSpace, Game.Minion, CandidateMinion>();

        // Candidates are visited smallest first, so when several may grow the same target the
        // largest one is kept.
        foreach (var candidate in _eligibleMinions.OrderBy(c => c.Size))
        {
            int maxGrowth = GetMaxGrowth(candidate);

            // The replacement must belong to the target's owner and be larger than the target, by
            // no more than the growing minion's allowance.
            foreach (var targetMinion in GetTargetMinionsIncludingActive(candidate)
                         .Where(m => m.OwnerId.Equals(e.Minion.OwnerId) &&
                                     e.Minion.Size > m.Size && e.Minion.Size - m.Size <= maxGrowth))
            {
                var boardSpace = targetMinion.BoardSpace!;
                _provenanceForGrowMinions.Append(new CandidateBoardSpace(boardSpace.X, boardSpace.Y),
                    ToModel(targetMinion), candidate);
            }
        }

        foreach (var cbs in _provenanceForGrowMinions.FirstTier)
        {
            Game.BoardSpace bs = new()
            {
                X = cbs.X,
                Y = cbs.Y
            };

            // The replacement takes the target's place and orientation, so only the orientations
            // of possible targets are offered.
            var orientations = _provenanceForGrowMinions.GetEntries(cbs).Keys.Select(m => m.Orientation).Distinct();
            _tabletop.InstantiateMinionDropZone(bs).AllowDrop(MinionLimit.MoreThanThree, orientations);
        }
    }

    public Task OnMinionDropped(object sender, MinionDroppedEventArgs e)
    {
        var dropBoardSpace = e.DropTarget.BoardSpace;

        _activationInProgress = new Game.MinionActivation
        {
            Type = Game.MinionActionType.Grow,
            ReplacementMinion = ToModel(e.Minion),
            DestinationBoardSpace = new Game.BoardSpace
            {
                X = dropBoardSpace.X,
                Y = dropBoardSpace.Y
            }
        };

        // The drop zones only offer the targets' orientations, so the replacement takes the
        // orientation of the minion it replaces; only targets facing that way are kept.
        var targetCandidates = _provenanceForGrowMinions!
            .GetEntries(new CandidateBoardSpace(dropBoardSpace.X, dropBoardSpace.Y)).Keys
            .Where(m => m.Orientation == e.Minion.Orientation)
            .ToList();

        // Targets of the same size are interchangeable, so the first one is used. Any difference
        // between them makes the player choose.
        if (targetCandidates.Count > 1 && !targetCandidates.All(m => m.Size == targetCandidates[0].Size))
        {
            _state.ShowMinionDisambiguationPanel(_activationInProgress, targetCandidates);
            return Task.CompletedTask;
        }

        return FinishMinionGrow(targetCandidates[0]);
    }

    private async Task FinishMinionGrow(Game.Minion minionToGrow)
    {
        var destination = _activationInProgress!.DestinationBoardSpace;
        var candidate = _provenanceForGrowMinions!
            .GetEntries(new CandidateBoardSpace(destination.X, destination.Y))[minionToGrow];

        _activationInProgress.Minion = CreateActiveMinionFromCandidate(candidate);
        _activationInProgress.MinionBoardSpace = candidate.BoardSpace;
        _activationInProgress.TargetMinion = minionToGrow;

        // The grown minion leaves the board: back to this player's stash, or to its owner's panel.
        if (minionToGrow.Id.OwnerId.Equals(_tabletop.Self.Id))
        {
            await new ReturnMinionToStashAnimation().Animate(_tabletop, _tabletop.Self,
                _activationInProgress, _state._activatedCard);
        }
        else
        {
            await new DiscardOtherPlayerMinionAnimation().Animate(_tabletop,
                _tabletop.GameState.Players.First(p => p.Id.Equals(minionToGrow.Id.OwnerId)),
                _activationInProgress, _state._activatedCard);
        }

        _state.AppendActivationToList(_activationInProgress);
        _state.ProposeMinionActivation();

        // Growing by more than the minion's size (Strength's first action) uses up the next action.
        if ((int)_activationInProgress.ReplacementMinion.Size - (int)minionToGrow.Size >
            (int)_activationInProgress.Minion.Size)
        {
            _state.ProposeSkipActivation();
        }
    }

    public Task OnMinionDisambiguated(object sender, MinionEventArgs e)
    {
        // The panel's minion is matched to the offered target by owner and ordinal.
        var destination = _activationInProgress!.DestinationBoardSpace;
        return FinishMinionGrow(_provenanceForGrowMinions!
            .GetEntries(new CandidateBoardSpace(destination.X, destination.Y)).Keys
            .First(m => m.Id.OwnerId.Equals(e.Minion.OwnerId) && m.Id.Ordinal == e.Minion.Ordinal));
    }

    public void Exit()
    {
        // Only the Star takes over clicks on the discard pile. Leaving this state has to give that
        // override back and close the browser.
        if (_cardId == Game.CardIdentifier.A17Star)
        {
            ReleaseDiscardClicks();
        }
    }

    public void SetInteractionStates()
    {
        // The Star may take the new territory from the discard pile.
        if (_cardId == Game.CardIdentifier.A17Star)
        {
            TakeOverDiscardClicks();
        }

        foreach (var candidate in _eligibleMinions)
        {
            int maxGrowth = GetMaxGrowth(candidate);

            // Replacement sizes run from one above the target's size up to the allowance, and
            // never above large; they come from the target owner's stash.
            foreach (var targetMinion in GetTargetMinionsIncludingActive(candidate))
            {
                int maxSize = Math.Min((int)Game.MinionSize.Large, (int)targetMinion.Size + maxGrowth);

                for (int i = (int)targetMinion.Size + 1; i <= maxSize; i++)
                {
                    if (targetMinion.OwnerId.Equals(_tabletop.Self.Id))
                    {
                        _tabletop.Stash.SetPermittedInteractions((Game.MinionSize)i, InteractionFlags.Drag);
                    }
                    else
                    {
                        _tabletop.GetOtherPlayerPanel(targetMinion.OwnerId)
                            .SetPermittedInteractions((Game.MinionSize)i, InteractionFlags.Drag);
                    }
                }
            }

            // Hand cards from one above the board card's value up to the allowance are draggable.
            if (CanGrowCardAt(candidate))
            {
                int cardPointValue = candidate.BoardSpacePointedAt.Card.GetPointValue();

                for (int i = cardPointValue + 1; i <= cardPointValue + maxGrowth; i++)
                {
                    _tabletop.Hand.SetPermittedInteractions(i, InteractionFlags.Drag);
                }
            }
        }

        LockOtherPlayersPanelForPermittedInteractions();
    }

    /// <summary>
    /// The discard pile, plus the Star itself while it is in the play zone: it may be placed as
    /// its own new territory, and then stays on the board.
    /// </summary>
    protected override List<Game.Card> GetAvailableDiscardCards()
    {
        var cards = _tabletop.Discard.Cards.ToList();

        if (_tabletop.CardPlayZone.GetCardNode(Game.CardIdentifier.A17Star) != null)
        {
            cards.Add(new Game.Card { Id = Game.CardIdentifier.A17Star });
        }

        return cards;
    }

    protected override void UpdateBrowserCardInteractions()
    {
        if (_browser == null)
        {
            return;
        }

        foreach (var group in _eligibleMinions
                     .GroupBy(candidate => candidate.BoardSpacePointedAt))
        {
            var maxCandidate = group.MaxBy(candidate => candidate.Size)!;

            if (CanGrowCardAt(maxCandidate))
            {
                int cardPointValue = maxCandidate.BoardSpacePointedAt.Card.GetPointValue();

                for (int i = cardPointValue + 1; i <= cardPointValue + GetMaxGrowth(maxCandidate); i++)
                {
                    _browser.SetPermittedInteractions(i, InteractionFlags.Drag);
                }
            }
        }
    }
}
