/*
 * Turns a shrink action into drags on the tabletop. A minion may remove or downsize a card it
 * points at, or a minion that is itself or sits on the space it points at, by at most its size, or
 * twice that on Death's first action. SetInteractionStates and UpdateBrowserCardInteractions mark
 * which board cards, hand or browser cards and stash or panel sizes may be dragged. Each
 * drag-start handler picks the acting candidate, opens drop zones and records its choice in the
 * provenance fields for the matching drop handler. Drops build a Game.MinionActivation, animate
 * it, append and propose it, and also propose a skip when the shrink exceeded the acting minion's
 * size. Minion replacements with several possible targets wait in _activationInProgress until
 * OnMinionDisambiguated calls FinishMinionShrink.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Gnostica.Client.Components;
using Gnostica.Client.Components.Card;
using Gnostica.Client.Components.Minion;
using Gnostica.Client.Components.Wasteland;
using Gnostica.Client.Screens.Tabletop.MinionActivationAnimations;
using Godot;
using Google.Protobuf.Collections;
using GodotArray = Godot.Collections.Array;
using GodotDictionary = Godot.Collections.Dictionary;

namespace Gnostica.Client.Screens.Tabletop.TurnStates.ActivationHandlers
{
    /// <summary>
    /// Discard-browser handling comes from the base class; this class only decides which browser
    /// values are draggable, through UpdateBrowserCardInteractions.
    /// </summary>
    internal class ShrinkActivationHandler : DiscardBrowserActivationHandlerBase, IMinionActivationHandler
    {
        /// <summary>
        /// Candidate chosen when a board card or a board minion starts dragging. It is read back by
        /// OnCardDropped, and by OnMinionDropped when the minion lands off the board. It is reset
        /// to null at every drag start.
        /// </summary>
        private CandidateMinion? _activeCandidateForDiscard;
        /// <summary>
        /// Maps drop coordinates to the largest candidate acting on that space. It is filled for
        /// replacement cards and for other players' replacement minions. Drop handlers index it
        /// directly, so a drop must land on a space recorded at drag start.
        /// </summary>
        private Dictionary<CandidateBoardSpace, CandidateMinion> _provenanceForDrag = new();
        /// <summary>
        /// Used for own replacement minions. The first tier is the drop space and the second tier
        /// is the minion to shrink there, mapped to the candidate that performs the shrink. It is
        /// null except after an own-minion drag from outside the board.
        /// </summary>
        private TwoTieredProvenance<CandidateBoardSpace, Game.Minion, CandidateMinion>? _provenanceForShrinkOwnMinions;
        /// <summary>
        /// Activation built by a board drop of a replacement minion. On the own-minion path its
        /// Minion stays null until FinishMinionShrink resolves it, possibly after disambiguation.
        /// </summary>
        private Game.MinionActivation? _activationInProgress;

        public ShrinkActivationHandler(Tabletop tabletop, Game.CardIdentifier cardId, ActivateCardBaseState state) : base(
            tabletop, cardId, state)
        {
        }

        /// <summary>
        /// Prepares a card drag. A card named with the bs_ prefix is a board card being discarded;
        /// any other card is a replacement from hand or the discard browser.
        /// </summary>
        public void OnCardDragStarted(object sender, CardEventArgs e)
        {
            _activeCandidateForDiscard = null;
            _provenanceForDrag = new Dictionary<CandidateBoardSpace, CandidateMinion>();

            if (e.Card.Name.ToString().StartsWith("bs_"))
            {
                // The largest candidate pointing at the card's space performs the discard, so the
                // widest shrink allowance is used.
                _activeCandidateForDiscard = _eligibleMinions
                    .Where(candidate => candidate.BoardSpacePointedAt != null && candidate.BoardSpacePointedAt.X == e.Card.BoardSpace.X &&
                                        candidate.BoardSpacePointedAt.Y == e.Card.BoardSpace.Y)
                    .MaxBy(candidate => candidate.Size);

                _tabletop.Discard.CanDrop = true;
            }
            else
            {
                // Death doubles the allowance only on the card's first action.
                bool isDeath = _cardId == Game.CardIdentifier.A13Death && _state.IsFirstAction;

                // A replacement is only offered on spaces where every minion belongs to this
                // player, and where the replacement is worth fewer points than the card it covers.
                // The drop in points may not exceed the shrinking minion's size; with Death on the
                // first action the limit is doubled.
                foreach (var group in _eligibleMinions
                             .Where(candidate =>
                                 candidate.BoardSpacePointedAt?.Card != null &&
                                 candidate.BoardSpacePointedAt.Card.GetPointValue() > e.Card.GetPointValue() &&
                                 candidate.BoardSpacePointedAt.Card.GetPointValue() - e.Card.GetPointValue() <=
                                 (int)candidate.Size * (isDeath ? 2 : 1) &&
                                 candidate.BoardSpacePointedAt.Minions.All(m =>
                                     m.Id.OwnerId.Equals(_tabletop.Self.Id)))
                             .GroupBy(candidate => candidate.BoardSpacePointedAt))
                {
                    // Per space, the largest candidate is kept. Example: a card worth 5 and a
                    // replacement worth 4 pass for both a size-1 and a size-2 pointer, and the
                    // size-2 one is recorded.
                    var provided = group.MaxBy(c => c.Size);
                    // Keyed by coordinates so OnCardDropped can look up the drop target.
                    _provenanceForDrag[new CandidateBoardSpace(provided.BoardSpacePointedAt.X,
                        provided.BoardSpacePointedAt.Y)] = provided;

                    _tabletop.InstantiateCardDropZone(provided.BoardSpacePointedAt);
                }
            }
        }

        /// <summary>
        /// Completes a card drag and turns it into a shrink activation. The bs_ branch depends on
        /// _activeCandidateForDiscard and the other branch on _provenanceForDrag, both filled by
        /// OnCardDragStarted.
        /// </summary>
        public async Task OnCardDropped(object sender, CardDroppedEventArgs e)
        {
            if (e.Card.Name.ToString().StartsWith("bs_"))
            {
                // Read before the card node is renamed and discarded.
                var cardPointValue = e.Card.GetPointValue();

                // An Unspecified replacement card records that no card takes the target's place.
                Game.MinionActivation activation = new()
                {
                    Minion = CreateActiveMinionFromCandidate(_activeCandidateForDiscard!),
                    MinionBoardSpace = _activeCandidateForDiscard!.BoardSpace,
                    Type = Game.MinionActionType.Shrink,
                    TargetCard = _activeCandidateForDiscard!.BoardSpacePointedAt!.Card!,
                    ReplacementCard = new Game.Card
                    {
                        Id = Game.CardIdentifier.Unspecified
                    },
                    DestinationBoardSpace = new Game.BoardSpace()
                    {
                        X = _activeCandidateForDiscard.BoardSpacePointedAt.X,
                        Y = _activeCandidateForDiscard.BoardSpacePointedAt.Y
                    }
                };

                Game.BoardSpace targetBoardSpace = _activeCandidateForDiscard.BoardSpacePointedAt!;

                // Renaming the node and removing it from the board-space group mean it no longer
                // carries the bs_ prefix or belongs to that group while the wasteland takes its
                // place.
                e.Card.Name = "__discarding";
                e.Card.RemoveFromGroup(NodeGroupNames.BoardSpaces);

                // Reparent minions to wasteland
                Wasteland wasteland = _tabletop.PlaceWastelandOnBoard(targetBoardSpace);
                ReparentMinionsToWasteland(e.Card, wasteland);

                // Only the card identifier goes into the discard pile model.
                _tabletop.Discard.AddCard(new Game.Card
                {
                    Id = e.Card.CardId
                });
                
                e.Card.WasDiscarded();

                _state.AppendActivationToList(activation);
                _state.ProposeMinionActivation();

                // Example: a size-2 minion discarding a card worth 3 shrinks by more than its
                // size. SetInteractionStates allows that only under Death's doubled limit, so a
                // skip activation is proposed as well.
                if (cardPointValue > (int)_activeCandidateForDiscard!.Size)
                {
                    _state.ProposeSkipActivation();
                }

                await new ReturnMinionsOnDestroyedWastelandsAnimation().Animate(_tabletop, _tabletop.Self, activation,
                    _state._activatedCard);
            }
            else
            {
                var targetBoardSpace = e.DropTarget.BoardSpace;
                CandidateBoardSpace lookupKey = new(e.DropTarget.BoardSpace.X, e.DropTarget.BoardSpace.Y);
                // The indexer throws if the drop lands on a space not recorded at drag start.
                var activeCandidate = _provenanceForDrag[lookupKey];

                var activeMinion = CreateActiveMinionFromCandidate(activeCandidate);
                var targetCard = activeCandidate.BoardSpacePointedAt!.Card!;

                // A card not found in hand came from the discard browser, so it is taken out of
                // the discard pile's list. CardSource below records which source was used.
                bool isReplacementCardFromHand = _tabletop.Self.Hand.Any(c => c.Id == e.Card.CardId);
                if (!isReplacementCardFromHand)
                {
                    _tabletop.Discard.Cards = _tabletop.Discard.Cards.Where(c => c.Id != e.Card.CardId).ToList();
                }

                // Reparent minions on the target board space to the replacement card
                MinionActivationHandlerBase.ReparentMinionsToTargetCard(
                    _tabletop.GetBoardSpaceNode(targetBoardSpace), e.Card);
                
                // Point values are read here, while targetBoardSpace still holds the card being
                // covered.
                int targetCardPointValue = targetBoardSpace.Card.GetPointValue();
                int replacementCardPointValue = e.Card.GetPointValue();

                Game.MinionActivation activation = new()
                {
                    Minion = activeMinion,
                    MinionBoardSpace = activeCandidate.BoardSpace,
                    Type = Game.MinionActionType.Shrink,
                    TargetCard = targetCard,
                    ReplacementCard = new Game.Card
                    {
                        Id = e.Card.CardId
                    },
                    DestinationBoardSpace = new Game.BoardSpace
                    {
                        X = activeCandidate.BoardSpacePointedAt.X,
                        Y = activeCandidate.BoardSpacePointedAt.Y
                    },
                    CardSource = isReplacementCardFromHand
                        ? Game.CardSourceType.Hand
                        : Game.CardSourceType.Discard
                };
                
                // The animation runs before the replacement takes the board position, group and
                // node name, so the covered card still holds them during the animation.
                await new DiscardCardFromBoardAnimation().Animate(_tabletop, _tabletop.Self, activation,
                    _state._activatedCard);

                e.Card.Reparent(_tabletop.PlayArea, true);
                e.Card.Position = Tabletop.ComputeBoardSpacePosition(targetBoardSpace);
                e.Card.AddToGroup(NodeGroupNames.BoardSpaces);
                e.Card.Name = targetBoardSpace.GetNodeName();
                
                _state.AppendActivationToList(activation);
                _state.ProposeMinionActivation();

                // Example: covering a 6 with a 2 by a size-2 minion drops 4 points, which is
                // allowed only on Death's first action, so a skip is proposed.
                if (targetCardPointValue - replacementCardPointValue > (int)activeCandidate.Size)
                {
                    _state.ProposeSkipActivation();
                }
            }
        }

        /// <summary>
        /// Prepares a minion drag. A minion whose parent is a card or wasteland is on the board and
        /// is being removed. Any other parent means a minion taken from the stash or a player panel
        /// to replace a larger one.
        /// </summary>
        public void OnMinionDragStarted(object sender, MinionEventArgs e)
        {
            _activeCandidateForDiscard = null;
            _provenanceForDrag = new Dictionary<CandidateBoardSpace, CandidateMinion>();
            _provenanceForShrinkOwnMinions = null;

            switch (e.Minion.GetParent())
            {
                case Card:
                case Wasteland:
                    // A candidate that is itself the dragged minion shrinks itself; the match is
                    // made by owner and ordinal.
                    _activeCandidateForDiscard = _eligibleMinions
                        .Where(candidate =>
                            candidate.OwnerId.Equals(e.Minion.OwnerId) && candidate.Ordinal == e.Minion.Ordinal)
                        .FirstOrDefault();

                    if (_activeCandidateForDiscard == null)
                    {
                        Game.BoardSpace originBoardSpace = e.Minion.BoardSpace;

                        // Otherwise the largest candidate pointing at the dragged minion's space
                        // performs the removal.
                        _activeCandidateForDiscard = _eligibleMinions
                            .Where(candidate =>
                                candidate.BoardSpacePointedAt != null &&
                                candidate.BoardSpacePointedAt.X == originBoardSpace.X &&
                                candidate.BoardSpacePointedAt.Y == originBoardSpace.Y)
                            .MaxBy(candidate => candidate.Size);
                    }

                    // Own minions go back to the stash; other players' minions go to their owner's
                    // panel.
                    if (e.Minion.OwnerId.Equals(_tabletop.Self.Id))
                    {
                        _tabletop.InstantiateStashDropZone();
                    }
                    else
                    {
                        _tabletop.InstantiateOtherPlayerDropZone(e.Minion.OwnerId);
                    }

                    break;

                default:
                    var minionSize = e.Minion.Size;

                    if (e.Minion.OwnerId.Equals(_tabletop.Self.Id))
                    {
                        // Built fresh for each drag so entries from earlier drags cannot match.
                        _provenanceForShrinkOwnMinions =
                            new TwoTieredProvenance<CandidateBoardSpace, Game.Minion, CandidateMinion>();

                        // Candidates are visited from smallest to largest size.
                        foreach (var candidate in _eligibleMinions.OrderBy(c => c.Size))
                        {
                            // The allowance is the candidate's size, doubled on Death's first
                            // action. Example: a size-2 candidate replacing itself with a size-1
                            // minion drops 1 point, within its limit of 2.
                            int maxShrinkAmount = (int)candidate.Size;

                            if (_cardId == Game.CardIdentifier.A13Death && _state.IsFirstAction)
                            {
                                maxShrinkAmount = maxShrinkAmount * 2;
                            }

                            // The candidate may replace itself, keyed by its own space.
                            if (candidate.Size > e.Minion.Size && candidate.Size - e.Minion.Size <= maxShrinkAmount)
                            {
                                CandidateBoardSpace lookupKey = new(candidate.BoardSpace.X, candidate.BoardSpace.Y);
                                _provenanceForShrinkOwnMinions.Append(lookupKey,
                                    CreateActiveMinionFromCandidate(candidate), candidate);
                            }

                            // Own minions on the space the candidate points at are also targets,
                            // keyed by that space.
                            if (candidate.BoardSpacePointedAt != null)
                            {
                                CandidateBoardSpace pointedAtLookupKey = new(candidate.BoardSpacePointedAt.X,
                                    candidate.BoardSpacePointedAt.Y);

                                foreach (var minion in candidate.BoardSpacePointedAt.Minions
                                             .Where(m =>
                                                 m.Id.OwnerId.Equals(_tabletop.Self.Id) &&
                                                 m.Size > e.Minion.Size && m.Size - e.Minion.Size <= maxShrinkAmount))
                                {
                                    _provenanceForShrinkOwnMinions.Append(pointedAtLookupKey, minion, candidate);
                                }
                            }
                        }

                        // One drop zone opens for each space that has at least one target.
                        foreach (var cbs in _provenanceForShrinkOwnMinions.FirstTier)
                        {
                            Game.BoardSpace bs = new()
                            {
                                X = cbs.X,
                                Y = cbs.Y
                            };
                            
                            _tabletop.InstantiateMinionDropZone(bs).AllowDrop(MinionLimit.MoreThanThree);
                        }
                    }
                    else
                    {
                        // Group by BoardSpacePointedAt
                        foreach (var candidate in _eligibleMinions
                                     .Where(candidate => candidate.BoardSpacePointedAt != null)
                                     .GroupBy(candidate => candidate.BoardSpacePointedAt)
                                     .Select(g => g.MaxBy(c => c.Size)))
                        {
                            int maxShrinkAmount = (int)candidate.Size;

                            if (_cardId == Game.CardIdentifier.A13Death && _state.IsFirstAction)
                            {
                                maxShrinkAmount = maxShrinkAmount * 2;
                            }

                            // Only minions of the dragged minion's owner that are larger and
                            // within the allowance can be replaced.
                            var targetMinions = candidate.BoardSpacePointedAt!.Minions
                                .Where(m => m.Id.OwnerId.Equals(e.Minion.OwnerId) &&
                                            m.Size > minionSize && m.Size - minionSize <= maxShrinkAmount);

                            if (targetMinions.Any())
                            {
                                // The drop zone accepts only the orientations of those targets;
                                // OnMinionDropped filters by the same orientation.
                                var distinctOrientations = targetMinions.Select(m => m.Orientation).Distinct();
                                _tabletop.InstantiateMinionDropZone(candidate.BoardSpacePointedAt)
                                    .AllowDrop(MinionLimit.MoreThanThree, distinctOrientations);

                                CandidateBoardSpace lookupKey = new(candidate.BoardSpacePointedAt.X,
                                    candidate.BoardSpacePointedAt.Y);
                                // The candidate is recorded so OnMinionDropped can set the acting
                                // minion.
                                _provenanceForDrag[lookupKey] = candidate;
                            }
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// Completes a minion drag. A drop without a board space is a removal into the stash or a
        /// panel. A board drop is a replacement that may need the disambiguation panel before
        /// FinishMinionShrink runs.
        /// </summary>
        public Task OnMinionDropped(object sender, MinionDroppedEventArgs e)
        {
            if (e.DropTarget.BoardSpace == null)
            {
                var minion = _activeCandidateForDiscard!;
                var shrinkingMinion = CreateActiveMinionFromCandidate(minion);

                // If the dragged minion is the candidate itself, the destination is the
                // candidate's own space; otherwise it is the space it points at.
                var targetBoardSpace = e.Minion.Ordinal == minion.Ordinal && e.Minion.OwnerId.Equals(minion.OwnerId)
                    ? minion.BoardSpace
                    : minion.BoardSpacePointedAt;

                int shrinkingMinionSize = (int)minion.Size;

                Game.MinionActivation activation = new()
                {
                    Minion = shrinkingMinion,
                    MinionBoardSpace = minion.BoardSpace,
                    Type = Game.MinionActionType.Shrink,
                    TargetMinion = new Game.Minion
                    {
                        Id = new Game.MinionIdentifier
                        {
                            OwnerId = e.Minion.OwnerId,
                            Ordinal = e.Minion.Ordinal
                        },
                        Orientation = e.Minion.Orientation,
                        Size = e.Minion.Size
                    },
                    DestinationBoardSpace = new Game.BoardSpace
                    {
                        X = targetBoardSpace.X,
                        Y = targetBoardSpace.Y
                    }
                };

                if (e.Minion.OwnerId.Equals(_tabletop.Self.Id))
                {
                    // Only own minions are added to the local stash model; another player's minion
                    // is recorded only in the activation.
                    _tabletop.Stash.AddMinion(activation.TargetMinion);
                }

                _state.AppendActivationToList(activation);
                _state.ProposeMinionActivation();

                // Removing a minion larger than the shrinker, for example size 2 by size 1, is
                // permitted only under Death's doubled limit, so a skip is proposed.
                if ((int)e.Minion.Size > shrinkingMinionSize)
                {
                    _state.ProposeSkipActivation();
                }

                return Task.CompletedTask;
            }

            // First throws if the game state has no such space.
            var dropBoardSpace = _tabletop.GameState.Board.First(bs =>
                bs.X == e.DropTarget.BoardSpace.X && bs.Y == e.DropTarget.BoardSpace.Y);

            Game.Minion replacementMinion = new()
            {
                Id = new Game.MinionIdentifier
                {
                    OwnerId = e.Minion.OwnerId,
                    Ordinal = e.Minion.Ordinal
                },
                Orientation = e.Minion.Orientation,
                Size = e.Minion.Size
            };

            // Minion is left unset here. The own-minion path fills it in FinishMinionShrink, and
            // the other-player path fills it just below.
            _activationInProgress = new Game.MinionActivation
            {
                Type = Game.MinionActionType.Shrink,
                ReplacementMinion = replacementMinion,
                DestinationBoardSpace = new Game.BoardSpace
                {
                    X = dropBoardSpace.X,
                    Y = dropBoardSpace.Y
                }
            };

            if (e.Minion.OwnerId.Equals(_tabletop.Self.Id))
            {
                // The keys are the minions on the drop space that this replacement may shrink.
                var targetCandidates = _provenanceForShrinkOwnMinions!
                    .GetEntries(new CandidateBoardSpace(dropBoardSpace.X, dropBoardSpace.Y)).Keys;

                // Several targets that are identical in size and orientation need no choice, so
                // the first one is taken.
                if (targetCandidates.Count() > 1)
                {
                    var firstMinion = targetCandidates.First();

                    if (!targetCandidates.All(m =>
                            m.Size == firstMinion.Size &&
                            m.Orientation == firstMinion.Orientation))
                    {
                        // Processing stops here; OnMinionDisambiguated resumes it with the chosen
                        // minion.
                        _state.ShowMinionDisambiguationPanel(_activationInProgress, targetCandidates);
                        return Task.CompletedTask;
                    }
                }

                return FinishMinionShrink(targetCandidates.First());
            }

            // The indexer throws if the space was not recorded in OnMinionDragStarted.
            var candidate = _provenanceForDrag[new CandidateBoardSpace(dropBoardSpace.X, dropBoardSpace.Y)];

            var activeMinion = CreateActiveMinionFromCandidate(candidate);

            _activationInProgress.Minion = activeMinion;
            _activationInProgress.MinionBoardSpace = candidate.BoardSpace;

            int maxShrinkAmount = (int)activeMinion.Size;

            // Doubled only on Death's first action, as at drag time.
            if (_cardId == Game.CardIdentifier.A13Death && _state.IsFirstAction)
            {
                maxShrinkAmount = maxShrinkAmount * 2;
            }

            // Orientation must match the dragged minion, because the drop zone allowed only target
            // orientations.
            var matchingMinions = dropBoardSpace.Minions
                .Where(m => m.Id.OwnerId.Equals(e.Minion.OwnerId) &&
                            m.Orientation == e.Minion.Orientation &&
                            m.Size > e.Minion.Size && m.Size - e.Minion.Size <= maxShrinkAmount);

            if (matchingMinions.Count() > 1)
            {
                var firstMinion = matchingMinions.First();
                // Matches of the same size are treated as interchangeable, so only differing sizes
                // need a choice.
                if (!matchingMinions.All(m => m.Size == firstMinion.Size))
                {
                    _state.ShowMinionDisambiguationPanel(_activationInProgress, matchingMinions);
                    return Task.CompletedTask;
                }
            }

            return FinishMinionShrink(matchingMinions.First());
        }

        /// <summary>
        /// Fills in the target, runs the removal animation, then appends and proposes the
        /// activation. It relies on _activationInProgress having been set by OnMinionDropped.
        /// </summary>
        private async Task FinishMinionShrink(Game.Minion minionToShrink)
        {
            // A null Minion marks the own-minion path, where the acting candidate depends on which
            // target was chosen.
            if (_activationInProgress!.Minion == null)
            {
                // The key must equal a minion stored for that space in OnMinionDragStarted.
                var candidateMinionForShrinkOwnMinion = _provenanceForShrinkOwnMinions!.GetEntries(
                        new CandidateBoardSpace(_activationInProgress!.DestinationBoardSpace.X,
                            _activationInProgress.DestinationBoardSpace.Y))
                    [minionToShrink];

                _activationInProgress.Minion = CreateActiveMinionFromCandidate(candidateMinionForShrinkOwnMinion);
                _activationInProgress.MinionBoardSpace = candidateMinionForShrinkOwnMinion.BoardSpace;
            }

            var replacementMinion = _activationInProgress.ReplacementMinion;

            _activationInProgress.TargetMinion = minionToShrink;

            // The animation chosen depends on whose minion the replacement is.
            if (replacementMinion.Id.OwnerId.Equals(_tabletop.Self.Id))
            {
                await new ReturnMinionToStashAnimation().Animate(_tabletop, _tabletop.Self,
                    _activationInProgress, _state._activatedCard);
            }
            else
            {
                await new DiscardOtherPlayerMinionAnimation().Animate(_tabletop,
                    _tabletop.GameState.Players.First(p =>
                        p.Id.Equals(replacementMinion.Id.OwnerId)), _activationInProgress,
                    _state._activatedCard);
            }

            _state.AppendActivationToList(_activationInProgress);
            _state.ProposeMinionActivation();

            int replacementSize = (int)replacementMinion.Size;
            // Example: replacing a size-3 target with a size-1 minion drops 2 points. For a size-1
            // shrinker that exceeds its size, so a skip is proposed.
            if ((int)minionToShrink.Size - replacementSize > (int)_activationInProgress.Minion.Size)
            {
                _state.ProposeSkipActivation();
            }
        }

        /// <summary>
        /// Callback from the disambiguation panel. It rebuilds the chosen minion as a Game.Minion
        /// so it can serve as the provenance key.
        /// </summary>
        public Task OnMinionDisambiguated(object sender, MinionEventArgs e)
        {
            return FinishMinionShrink(new Game.Minion
            {
                Id = new Game.MinionIdentifier
                {
                    OwnerId = e.Minion.OwnerId,
                    Ordinal = e.Minion.Ordinal
                },
                Orientation = e.Minion.Orientation,
                Size = e.Minion.Size
            });
        }

        /// <summary>
        /// Undoes the discard-click takeover that SetInteractionStates makes for Tower.
        /// </summary>
        public void Exit()
        {
            if (_cardId == Game.CardIdentifier.A16Tower)
            {
                ReleaseDiscardClicks();
            }
        }

        /// <summary>
        /// Enables a drag for every shrink this activation allows: target minions off the board,
        /// replacement sizes in the stash or other panels, board cards to discard, and replacement
        /// values in hand.
        /// </summary>
        public void SetInteractionStates()
        {
            if (_cardId == Game.CardIdentifier.A16Tower)
            {
                TakeOverDiscardClicks();
            }

            foreach (var eligibleMinion in _eligibleMinions)
            {
                foreach (var targetMinion in GetTargetMinionsIncludingActive(eligibleMinion))
                {
                    // Despite the name, this is the smallest replacement size that stays within
                    // the allowance. Example: a size-3 target and a size-1 shrinker give 2.
                    int maxShrinkPoints = (int)targetMinion.Size - (int)eligibleMinion.Size;

                    if (_cardId == Game.CardIdentifier.A13Death && _state.IsFirstAction)
                    {
                        // Death's doubled allowance lowers it by the shrinker's size again: a
                        // size-3 target and a size-1 shrinker give 1.
                        maxShrinkPoints -= (int)eligibleMinion.Size;
                    }

                    // At zero or below, the target can be removed entirely.
                    if (maxShrinkPoints <= 0)
                    {
                        targetMinion.PermittedInteractions
                            |= InteractionFlags.Drag;
                    }

                    // A size-1 target has no smaller replacement.
                    if ((int)targetMinion.Size >= 2)
                    {
                        if (targetMinion.OwnerId.Equals(_tabletop.Self.Id))
                        {
                            // Sizes from the minimum, but at least 1, up to one below the target
                            // are enabled. Example: target 3 with minimum 2 enables only size 2.
                            for (int i = Math.Max(maxShrinkPoints, 1); i < (int)targetMinion.Size; i++)
                            {
                                _tabletop.Stash.SetPermittedInteractions((Game.MinionSize)i,
                                    InteractionFlags.Drag);
                            }
                        }
                        else
                        {
                            var otherPlayerPanel = _tabletop.GetOtherPlayerPanel(targetMinion.OwnerId);

                            for (int i = Math.Max(maxShrinkPoints, 1); i < (int)targetMinion.Size; i++)
                            {
                                otherPlayerPanel.SetPermittedInteractions((Game.MinionSize)i,
                                    InteractionFlags.Drag);
                            }
                        }
                    }
                }

                // Check if minion points at a card controlled by self. A card an earlier slot
                // discarded has left a wasteland there.
                if (eligibleMinion.BoardSpacePointedAt?.Card != null &&
                    _tabletop.GetBoardSpaceNode(eligibleMinion.BoardSpacePointedAt) is Card boardCard &&
                    eligibleMinion.BoardSpacePointedAt.Minions.All(m => m.Id.OwnerId.Equals(_tabletop.Self.Id)))
                {
                    // Example: a card worth 5 and a size-2 shrinker give a minimum of 3, so hand
                    // values 3 and 4 become draggable. A card worth 2 gives 0, so the card itself
                    // may be dragged to discard.
                    int maxShrinkPoints = (int)eligibleMinion.Size;
                    int cardPointValue = eligibleMinion.BoardSpacePointedAt.Card.GetPointValue();

                    if (_cardId == Game.CardIdentifier.A13Death && _state.IsFirstAction)
                    {
                        maxShrinkPoints *= 2;
                    }

                    int replacementCardPointValueMinimum = Math.Max(0, cardPointValue - maxShrinkPoints);

                    if (replacementCardPointValueMinimum == 0)
                    {
                        boardCard.PermittedInteractions |= InteractionFlags.Drag;
                    }

                    for (int i = Math.Max(1, replacementCardPointValueMinimum); i < cardPointValue; i++)
                    {
                        _tabletop.Hand.SetPermittedInteractions(i, InteractionFlags.Drag);
                    }
                }
            }

            LockOtherPlayersPanelForPermittedInteractions();
        }

        /// <summary>
        /// Enables discard-browser values that could replace a card pointed at by the largest
        /// candidate on each space. It returns early while no browser exists.
        /// </summary>
        protected override void UpdateBrowserCardInteractions()
        {
            if (_browser == null)
            {
                return;
            }

            foreach (var group in _eligibleMinions
                         .GroupBy(candidate => candidate.BoardSpacePointedAt))
            {
                var maxCandidate = group.MaxBy(candidate => candidate.Size);

                // A card worth 1 has no lower replacement value.
                if (maxCandidate.BoardSpacePointedAt?.Card != null &&
                    maxCandidate.BoardSpacePointedAt.Card.GetPointValue() > 1)
                {
                    int cardPointValue = maxCandidate.BoardSpacePointedAt.Card.GetPointValue();
                    int minionShrinkPoints = (int)maxCandidate.Size;
                    // Example: a card worth 4 and a size-1 candidate give 3, so only value 3 is
                    // enabled.
                    int replacementCardPointValueMinimum = cardPointValue - minionShrinkPoints;

                    for (int i = Math.Max(1, replacementCardPointValueMinimum); i < cardPointValue; i++)
                    {
                        _browser.SetPermittedInteractions(i, InteractionFlags.Drag);
                    }
                }
            }
        }
    }
}
