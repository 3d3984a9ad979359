/*
 * Runs the turn state for activating a card dropped from the hand into the play zone. On entry it
 * resumes the game state's in-progress action if there is one, or else builds a new
 * hand-activation action for the card. It then proposes that action to the tabletop with undo
 * allowed, hands its minion activations to the base flow and picks handlers for the card. Any of
 * the player's own minions may be activated. On exit the card's interactions are cleared, but only
 * while the node is still valid and ready.
 */
using System.Collections.Generic;
using Gnostica.Client.Components;
using Gnostica.Client.Components.Card;
using Gnostica.Client.Screens.Tabletop.PhaseHandlers;
using Gnostica.Game;
using Godot;
using Card = Gnostica.Client.Components.Card.Card;

namespace Gnostica.Client.Screens.Tabletop.TurnStates;

internal class ActivateCardFromHandState : ActivateCardBaseState
{
    private readonly Dictionary<CardIdentifier, bool> _cardDiscardEligibility = new();

    public ActivateCardFromHandState(MainPhaseHandler handler, Tabletop tabletop, Card card) :
        base(handler, tabletop, card)
    {
    }

    public override void Enter()
    {
        _card.Name = _card.CardId.ToString();
        _cardDiscardEligibility[_card.CardId] = false;
        _card.SetPermittedInteractions(InteractionFlags.Activated, _tabletop.Self.Color);
        // A stored in-progress action takes precedence, so a continuation turn picks up the
        // recorded action instead of starting a fresh one.
        var proposedAction = RehydrateInProgressActionToProposedAction() ??
                             new PlayerAction
                             {
                                 Action = new Action
                                 {
                                     CardFromHand = new ActivateCardFromHandAction
                                     {
                                         Card = new Game.Card { Id = _card.CardId }
                                     }
                                 }
                             };
        _tabletop.ProposedAction = proposedAction;
        _tabletop.ProposePlayerAction(false, canUndo: true);

        // The base receives the activations list taken from the action that was just proposed.
        Enter(proposedAction.Action.CardFromHand.MinionActivations);
        DetermineActionTypesForCard();
    }

    protected PlayerAction? RehydrateInProgressActionToProposedAction()
    {
        var inProgressAction = _tabletop.GameState.InProgressAction;
        if (inProgressAction == null) return null;
        
        // Work on a clone so the rewrite below leaves the game state's own in-progress action
        // untouched.
        var proposedAction = inProgressAction.Clone();
        SetupMinionActivationsAfterContinuation(proposedAction.Action.CardFromHand.MinionActivations);
        return proposedAction;
    }

    public override void Exit()
    {
        // The card node may already be freed or not yet ready when the state exits, so it is
        // checked before it is touched.
        if (_card != null && GodotObject.IsInstanceValid(_card) && _card.IsNodeReady())
        {
            _card.PermittedInteractions = InteractionFlags.None;
        }

        base.Exit();
    }

    protected override IReadOnlyList<CandidateMinion> UpdateActivatableMinions(
        IEnumerable<MinionActivation> previousActivations) => GetAllOwnMinionCandidates();
}
