/*
 * Runs the idle turn state that waits for the player's next move. Enter resets all interactions
 * and then enables only what may be used now. While the player's stash count is exactly 15, that
 * is dragging small stash minions, with a hint shown. Otherwise it is dragging own board minions
 * and hand cards, clicking the deck, and clicking cards that hold own minions. Input events move
 * the handler to the next state: a stash drag leads to placing, another minion drag to
 * reorienting, a card drop on discard or the play zone to discarding or activating, and a card
 * click to board activation or drawing.
 */
using System.Linq;
using Gnostica.Client.Components.Card;
using Gnostica.Client.Components;
using Gnostica.Client.Components.Minion;
using Gnostica.Client.Screens.Tabletop.PhaseHandlers;
using Gnostica.Game;
using Godot;
using Card = Gnostica.Client.Components.Card.Card;
using Minion = Gnostica.Client.Components.Minion.Minion;

namespace Gnostica.Client.Screens.Tabletop.TurnStates;

internal class AwaitingActionState : IPlayerTurnState
{
    private MainPhaseHandler _handler;
    private Tabletop _tabletop;

    public AwaitingActionState(MainPhaseHandler handler, Tabletop tabletop)
    {
        this._handler = handler;
        this._tabletop = tabletop;
    }

    public void Enter()
    {
        _handler.ResetInteractionState();
        if (_tabletop.Self.Stash.Count == 15)
        {
            SetHintPlaceInitialMinion();
            _tabletop.Stash.SetPermittedInteractions(MinionSize.Small, InteractionFlags.Drag);
            return;
        }

        // The query is deferred, so it runs again in the second loop below.
        var ownMinions = _tabletop.GetTree().GetNodesInGroup(NodeGroupNames.Minions).Cast<Minion>()
            .Where(m => !m.IsQueuedForDeletion() && m.OwnerId.Equals(_tabletop.Self.Id) && m.IsInABoardSpace);
        foreach (var minion in ownMinions)
        {
            minion.PermittedInteractions = InteractionFlags.Drag;
        }

        _tabletop.Hand.SetPermittedInteractions(InteractionFlags.Drag);
        // The deck becomes clickable only while the hand holds fewer than 6 cards.
        if (_tabletop.Self.Hand.Count < 6)
        {
            _tabletop.Deck.SetPermittedInteractions(InteractionFlags.Click);
        }

        foreach (var minion in ownMinions)
        {
            // A minion whose parent is a card makes that card clickable, which is the route to
            // ActivateCardOnBoardState.
            if (minion.GetParent() is Card card)
            {
                card.PermittedInteractions = InteractionFlags.Click;
            }
        }
    }

    /// <summary>
    /// Wraps the awaited hint call so that Enter goes on without waiting for it.
    /// </summary>
    private async void SetHintPlaceInitialMinion()
    {
        await _tabletop.HintPanel.SetHintPlaceInitialMinion();
    }

    public void Exit()
    {
    }

    public void OnMinionDragStarted(object sender, MinionEventArgs e)
    {
        e.Minion.PermittedInteractions = InteractionFlags.Drag;
        if (e.Minion.GetParent() is Stash)
        {
            _handler.ChangeState(new PlacingMinionState(_handler, _tabletop, e.Minion));
            return;
        }
        _handler.ChangeState(new ReorientingMinionState(_handler, _tabletop, e.Minion));
    }

    public void OnMinionDragEnded(object sender, MinionEventArgs e)
    {
    }

    public void OnMinionDropped(object sender, MinionDroppedEventArgs e)
    {
    }

    public void OnMinionClicked(object sender, MinionEventArgs e)
    {
    }

    public void OnCardDragStarted(object sender, CardEventArgs e)
    {
        // Reset first, so during the drag only the dragged card and the two drop zones are active.
        _handler.ResetInteractionState();
        e.Card.PermittedInteractions = InteractionFlags.Drag;
        _tabletop.CardPlayZone.CanDrop = true;
        _tabletop.Discard.CanDrop = true;
    }

    public void OnCardDragEnded(object sender, CardEventArgs e)
    {
        // Re-entering restores the idle interactions whether or not the card was dropped.
        Enter();
    }

    public void OnCardDropped(object sender, CardDroppedEventArgs e)
    {
        if (e.DropTarget.Equals(_tabletop.Discard))
        {
            _handler.ChangeState(new DiscardAndDrawState(_handler, _tabletop, e.Card, DiscardAndDrawSubstate.Discard));
            return;
        }

        if (e.DropTarget.Equals(_tabletop.CardPlayZone))
        {
            _handler.ChangeState(new ActivateCardFromHandState(_handler, _tabletop, e.Card));
        }
    }

    public void OnCardClicked(object sender, CardEventArgs e)
    {
        if (e.Card.IsInABoardSpace)
        {
            _handler.ChangeState(new ActivateCardOnBoardState(_handler, _tabletop, e.Card));
            return;
        }

        // A clicked card that is not in a board space leads to the Draw substate.
        _handler.ChangeState(new DiscardAndDrawState(_handler, _tabletop, e.Card, DiscardAndDrawSubstate.Draw));
    }
}
