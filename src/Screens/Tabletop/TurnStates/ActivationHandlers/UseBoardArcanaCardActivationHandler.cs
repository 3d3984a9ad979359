/*
 * Lets the player choose a three-point arcana card on the board, other than A21World, and runs
 * that card's effect through a nested ActivateInnerCardState. While the inner state exists, every
 * input event is forwarded to it and SetInteractionStates does nothing. When the inner state
 * reports completion, the handler discards it, clears _innerCardRuns and proposes the outer
 * activation. AutoExecuteIfAble resumes from an existing UseBoardArcanaCard activation if its
 * recorded card is still eligible; otherwise it offers the eligible cards for clicking.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Gnostica.Client.Components;
using Gnostica.Client.Components.Card;
using Gnostica.Client.Components.Minion;
using Gnostica.Game;
using Card = Gnostica.Client.Components.Card.Card;

namespace Gnostica.Client.Screens.Tabletop.TurnStates.ActivationHandlers;

internal class UseBoardArcanaCardActivationHandler(Tabletop tabletop, CardIdentifier cardId, ActivateCardBaseState state) :
    MinionActivationHandlerBase(tabletop, cardId, state), IMinionActivationHandler
{
    /// <summary>
    /// The UseBoardArcanaCard activation handed to the inner state. It is read back from the list
    /// on resume, or created on click.
    /// </summary>
    private MinionActivation? _worldActivation;
    /// <summary>
    /// Non-null exactly while the chosen card's effect is running; every guard in this class keys
    /// off it.
    /// </summary>
    private ActivateInnerCardState? _innerCardState;

    public void AutoExecuteIfAble()
    {
        if (_innerCardState is not null)
            return;

        _worldActivation = GetWorldActivation();
        // Falls back to Unspecified when there is no prior activation or it records no card.
        var innerCardId = _worldActivation?.InnerAction?.InnerCard?.Card?.Id ?? CardIdentifier.Unspecified;
        // Resumes directly only if the recorded id still matches an eligible board card; otherwise
        // the player chooses again.
        if (innerCardId is not CardIdentifier.Unspecified &&
            GetEligibleArcanaCards().FirstOrDefault(card => card.CardId == innerCardId) is { } eligibleCard)
        {
            ActivateInnerCard(eligibleCard);
            return;
        }

        SetInteractionStates();
    }

    public void SetInteractionStates()
    {
        if (_innerCardState is not null)
            return;

        foreach (var card in GetEligibleArcanaCards())
        {
            // Assignment rather than OR, so any earlier flags on these cards are replaced.
            card.PermittedInteractions = InteractionFlags.Click;
        }
    }

    public void Exit()
    {
        _innerCardState?.Exit();
        _innerCardState = null;
    }

    public Task OnCardClicked(object sender, CardEventArgs e)
    {
        if (_innerCardState is not null)
        {
            _innerCardState.OnCardClicked(sender, e);
            return Task.CompletedTask;
        }

        if (!IsEligibleArcanaCard(e.Card))
            return Task.CompletedTask;

        // Clicks on non-eligible cards were filtered above. This activation records only the
        // chosen card's id; its inner minion activations are filled later by the inner state.
        _worldActivation = new MinionActivation
        {
            Type = MinionActionType.UseBoardArcanaCard,
            InnerAction = new Action
            {
                InnerCard = new InnerCardAction
                {
                    Card = new Gnostica.Game.Card
                    {
                        Id = e.Card.CardId
                    }
                }
            }
        };
        // The activation is appended and the player action proposed before the inner state is
        // created.
        _state.AppendActivationToList(_worldActivation);
        _tabletop.ProposePlayerAction(false, true);
        ActivateInnerCard(e.Card);
        return Task.CompletedTask;
    }

    public void OnCardDragStarted(object sender, CardEventArgs e)
    {
        _innerCardState?.OnCardDragStarted(sender, e);
    }

    public Task OnCardDropped(object sender, CardDroppedEventArgs e)
    {
        _innerCardState?.OnCardDropped(sender, e);
        return Task.CompletedTask;
    }

    public Task OnMinionClicked(object sender, MinionEventArgs e)
    {
        _innerCardState?.OnMinionClicked(sender, e);
        return Task.CompletedTask;
    }

    public void OnMinionDragStarted(object sender, MinionEventArgs e)
    {
        _innerCardState?.OnMinionDragStarted(sender, e);
    }

    public Task OnMinionDropped(object sender, MinionDroppedEventArgs e)
    {
        _innerCardState?.OnMinionDropped(sender, e);
        return Task.CompletedTask;
    }

    private MinionActivation GetWorldActivation()
    {
        var activations = _state.GetCurrentActivationsForHandler();
        // Prefers the activation at the current index if it has the right type. Otherwise it takes
        // the last one of that type, or null if there is none.
        if (activations.ElementAtOrDefault(_state._minionActivationIndex)?.Type == MinionActionType.UseBoardArcanaCard)
            return activations.ElementAt(_state._minionActivationIndex);
        return activations.LastOrDefault(activation => activation.Type == MinionActionType.UseBoardArcanaCard);
    }

    private void ActivateInnerCard(Card innerCard)
    {
        innerCard.SetPermittedInteractions(InteractionFlags.Activated, _tabletop.Self.Color);
        var proposedAction = _tabletop.ProposedAction;
        // The origin board space is passed on only when the proposed action came from the board;
        // for a card played from hand it is null.
        var isFromHand = proposedAction.Action?.ActionCase == Action.ActionOneofCase.CardFromHand;
        var boardSpace = isFromHand
            ? null
            : proposedAction.Action?.CardFromBoard?.BoardSpace;

        _innerCardState = new ActivateInnerCardState(
            _state._handler,
            _tabletop,
            innerCard,
            _worldActivation!,
            OnInnerActivationsComplete,
            isFromHand,
            boardSpace,
            _eligibleMinions);
        // The flag is raised before Enter so the outer state already sees an inner card running
        // while the inner state sets itself up.
        _state._innerCardRuns = true;
        _innerCardState.Enter();
        _innerCardState.DetermineActionTypesForCard();
    }

    private void OnInnerActivationsComplete()
    {
        // The order matters: the inner state is exited and cleared before the outer activation is
        // proposed.
        _innerCardState!.Exit();
        _innerCardState = null;
        _state._innerCardRuns = false;
        _state.ProposeMinionActivation();
    }

    private bool IsEligibleArcanaCard(Card card)
    {
        // A card worth 3 points that sits in the board-space group qualifies unless it is
        // A21World; a 2-point card or one off the board does not.
        return card.CardId != CardIdentifier.A21World &&
               card.GetPointValue() == 3 &&
               card.IsInGroup(NodeGroupNames.BoardSpaces);
    }

    private IEnumerable<Card> GetEligibleArcanaCards()
    {
        // Searches the whole scene tree group; OfType drops members of the group that are not Card
        // nodes.
        return _tabletop.GetTree()
            .GetNodesInGroup(NodeGroupNames.BoardSpaces)
            .OfType<Card>()
            .Where(IsEligibleArcanaCard);
    }
}
