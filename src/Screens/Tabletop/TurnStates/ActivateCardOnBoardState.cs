/*
 * Runs the turn state for activating a card already placed on the board. On entry it resumes the
 * in-progress action or builds a board-activation action that carries the card's board space,
 * proposes it with undo allowed, and starts the base activation flow. Candidate minions come from
 * the card's board space and also include any minions already activated before a continuation. It
 * subscribes to the card's TreeExiting so that the reference is dropped if the node leaves the
 * tree; Exit unsubscribes.
 */
using System.Collections.Generic;
using System.Linq;
using Gnostica.Client.Components;
using Gnostica.Client.Components.Card;
using Gnostica.Client.Screens.Tabletop.PhaseHandlers;
using Gnostica.Game;
using Card = Gnostica.Client.Components.Card.Card;

namespace Gnostica.Client.Screens.Tabletop.TurnStates;

internal class ActivateCardOnBoardState : ActivateCardBaseState
{
    /// <summary>
    /// Holds the minions activated in the earlier part of a continued action. It is set to an empty
    /// list when nothing was in progress. It is filled during rehydration, before the base flow
    /// first asks for candidates.
    /// </summary>
    private IReadOnlyList<CandidateMinion> _preContinuationActivatedMinions;

    public ActivateCardOnBoardState(MainPhaseHandler handler, Tabletop tabletop, Card card) :
        base(handler, tabletop, card)
    {
    }

    public override void Enter()
    {
        _card.SetPermittedInteractions(InteractionFlags.Activated, _tabletop.Self.Color);
        _card.TreeExiting += OnCardExitingTree;

        var proposedAction = RehydrateInProgressActionToProposedAction() ??
                             new PlayerAction
                             {
                                 Action = new Action
                                 {
                                     CardFromBoard = new ActivateCardFromBoardAction
                                     {
                                         Card = new Game.Card { Id = _card.CardId },
                                         BoardSpace = _card.BoardSpace
                                     }
                                 }
                             };
        _tabletop.ProposedAction = proposedAction;
        _tabletop.ProposePlayerAction(false, canUndo: true);

        Enter(proposedAction.Action.CardFromBoard.MinionActivations);
        DetermineActionTypesForCard();
    }

    protected PlayerAction? RehydrateInProgressActionToProposedAction()
    {
        var inProgressAction = _tabletop.GameState.InProgressAction;
        if (inProgressAction == null)
        {
            _preContinuationActivatedMinions = [];
            return null;
        }

        var proposedAction = inProgressAction.Clone();
        var activations = proposedAction.Action.CardFromBoard.MinionActivations;

        // Captured before SetupMinionActivationsAfterContinuation rewrites the list, so it
        // reflects the activations as they were stored.
        _preContinuationActivatedMinions = GetPreContinuationActivatedMinionCandidates(activations);
        SetupMinionActivationsAfterContinuation(activations);

        return proposedAction;
    }

    public override void Exit()
    {
        // Null-conditional, because OnCardExitingTree may already have cleared _card.
        _card?.PermittedInteractions = InteractionFlags.None;
        _card?.TreeExiting -= OnCardExitingTree;
        base.Exit();
    }

    protected override IReadOnlyList<CandidateMinion> UpdateActivatableMinions(
        IEnumerable<MinionActivation> previousActivations)
    {
        var (candidateMinionsInOriginSpace, candidateMinionsInDestSpace) =
            GetMinionCandidatesOnBoardSpace(_card.BoardSpace, previousActivations);

        // Concatenates origin-space, pre-continuation and destination-space candidates in that
        // order. Distinct then drops repeats and keeps each minion at its first position.
        IList<CandidateMinion> candidates =
        [
            ..candidateMinionsInOriginSpace,
            .._preContinuationActivatedMinions,
            ..candidateMinionsInDestSpace
        ];

        return new ValueListWrapper<CandidateMinion>([..candidates.Distinct()]);
    }

    /// <summary>
    /// Unhooks the handler and clears _card, so Exit never touches a node that has left the tree.
    /// </summary>
    private void OnCardExitingTree()
    {
        _card.TreeExiting -= OnCardExitingTree;
        _card = null!;
    }
}
