/*
 * Lets the player trade hands with an opponent's minion. SetInteractionStates makes every opponent
 * minion on a space pointed at by a candidate clickable and records which candidate reached it. A
 * click builds a TradeHands activation from that candidate, awaits the animation, then appends and
 * proposes it. SetInteractionStates must run before any click, because _provenance is null until
 * then.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Gnostica.Client.Components;
using Gnostica.Client.Components.Minion;
using Gnostica.Client.Screens.Tabletop.MinionActivationAnimations;
using Gnostica.Game;
using Minion = Gnostica.Client.Components.Minion.Minion;

namespace Gnostica.Client.Screens.Tabletop.TurnStates.ActivationHandlers;

internal class TradeHandsActivationHandler(Tabletop tabletop, CardIdentifier cardId, ActivateCardBaseState state) :
    MinionActivationHandlerBase(tabletop, cardId, state), IMinionActivationHandler
{
    /// <summary>
    /// Maps each clickable opponent minion to the candidate whose pointed-at space it stands on. It
    /// is rebuilt from scratch on each SetInteractionStates call.
    /// </summary>
    private Dictionary<Minion, CandidateMinion>? _provenance;

    public async Task OnMinionClicked(object? sender, MinionEventArgs e)
    {
        // The indexer throws for a minion that SetInteractionStates did not register.
        var candidate = _provenance![e.Minion];
        var minionActivation = new MinionActivation()
        {
            Minion = CreateActiveMinionFromCandidate(candidate),
            MinionBoardSpace = candidate.BoardSpace,
            Type = MinionActionType.TradeHands,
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
                X = candidate.BoardSpacePointedAt.X,
                Y = candidate.BoardSpacePointedAt.Y
            }
        };
        // Here the animation finishes before the activation is appended and proposed. The card
        // played from the hand (the World's, where it uses a card on the board) leaves the hand.
        await new TradeHandsAnimation().Animate(_tabletop, _tabletop.Self, minionActivation,
            _tabletop.ProposedAction.Action?.CardFromHand?.Card ?? _state._activatedCard!);
        _state.AppendActivationToList(minionActivation);
        _state.ProposeMinionActivation();
    }

    public void SetInteractionStates()
    {
        // Keeps only the first candidate per pointed-at space and overwrites the shared list. If
        // candidates A and B both point at (2,3), only A remains, here and for later users of
        // _eligibleMinions.
        _eligibleMinions = [.._eligibleMinions.DistinctBy(eligible => eligible.BoardSpacePointedAt)];
        _provenance = [];
        foreach (var candidate in _eligibleMinions)
        {
            var minionsInTargetSpace = GetMinionsInTargetSpace(candidate.BoardSpacePointedAt)
                .Where(m => !m.OwnerId.Equals(_tabletop.Self.Id));
            foreach (var m in minionsInTargetSpace)
            {
                m.PermittedInteractions |= InteractionFlags.Click;
                // Indexer assignment, so if two candidates reached the same minion the later one
                // would win; the dedup above avoids that.
                _provenance[m] = candidate;
            }
        }
    }
}
