using System.Linq;
using System.Threading.Tasks;
using Gnostica.Client.Components;
using Gnostica.Client.Components.Card;
using Gnostica.Game;
using Godot;

namespace Gnostica.Client.Screens.Tabletop.TurnStates.ActivationHandlers;

/// <summary>
/// Discard-and-draw: cards are discarded until the first draw, after which only further draws are
/// allowed.
/// </summary>
internal class DiscardAndDrawActivationHandler(
    Tabletop tabletop,
    CardIdentifier cardId,
    ActivateCardBaseState state
) : MinionActivationHandlerBase(tabletop, cardId, state), IMinionActivationHandler
{
    private enum SubPhase { Discard, Draw }

    private SubPhase _subPhase;
    private MinionActivation _activationInProgress = null!;

    public void SetInteractionStates()
    {
        // The null! default means the activation is built and appended only on the first call, and
        // later calls reuse it.
        if (_activationInProgress == null!)
        {
            // Throws when no minion is eligible, so this handler assumes at least one.
            var candidateMinion = _eligibleMinions.First();

            var selectedMinion = CreateActiveMinionFromCandidate(candidateMinion);

            _activationInProgress = new MinionActivation
            {
                Type = MinionActionType.DiscardAndDraw,
                Minion = selectedMinion,
                MinionBoardSpace = candidateMinion.BoardSpace,
                DiscardAndDraw = new DiscardAndDrawAction()
            };

            _state.AppendActivationToList(_activationInProgress);
        }

        if (_subPhase is SubPhase.Discard)
        {
            _tabletop.Discard.CanDrop = true;
            _tabletop.Hand.SetPermittedInteractions(InteractionFlags.Drag);
        }
        else if (_subPhase is SubPhase.Draw)
        {
            _tabletop.Discard.CanDrop = false;
            _tabletop.Hand.SetPermittedInteractions(InteractionFlags.None);
        }

        var handContainsHighPriestess = _tabletop.Self.Hand.Any(c => c.Id is CardIdentifier.A02HighPriestess);
        var handCountDiscount = handContainsHighPriestess ? 1 : 0;
        // Hand size as it will stand after pending discards and draws, not counting a High
        // Priestess. Example: 5 in hand with no Priestess, 2 discards and 1 draw gives 4, so
        // drawing is still allowed.
        var virtualHandCount = _tabletop.Self.Hand.Count - handCountDiscount - _activationInProgress.DiscardAndDraw.Discards.Count + (int)_activationInProgress.DiscardAndDraw.DrawCount;
        const int SizeLimit = 6;
        _tabletop.Deck.SetPermittedInteractions(virtualHandCount < SizeLimit ? InteractionFlags.Click : InteractionFlags.None);

        _tabletop.ProposePlayerAction(true, true);
    }

    public async Task OnCardClicked(object sender, CardEventArgs e)
    {
        // Once a card is drawn, discarding is closed for the rest of the activation.
        _subPhase = SubPhase.Draw;

        _activationInProgress.DiscardAndDraw.DrawCount++;
        // Refreshed at once, so no discard or draw past the limit is taken while the card flies.
        SetInteractionStates();

        var drawnCard = e.Card;

        drawnCard.ZIndex = 100;
        drawnCard.OwningPlayerId = _tabletop.Self.Id;
        drawnCard.Reparent(_tabletop.PlayArea);

        // for now animate the deported card to the center of the hand.
        // should be at the center of whatever hand arrangement is actually being used.
        var handTarget = _tabletop.GetPlayerHandAnimationTargetPosition();

        // hide the card face
        drawnCard.Face = Components.Card.Card.CardFacing.FaceDown;

        // animate the drawn card to the center of the hand, then move it into the Hand node.
        var drawAnimation = _tabletop.CreateTween();
        drawAnimation.TweenProperty(
            drawnCard,
            PropertyNodePaths.Scale,
            Hand.CardScale,
            0.5f
        );
        // Parallel makes the position tween run at the same time as the scale tween instead of
        // after it.
        drawAnimation.SetTrans(Tween.TransitionType.Cubic).Parallel();

        drawAnimation.TweenProperty(
            drawnCard,
            PropertyNodePaths.Position,
            handTarget,
            0.5f
        );

        await _tabletop.ToSignal(drawAnimation, Tween.SignalName.Finished);

        _tabletop.Hand.AddCard(drawnCard.CardId, drawnCard.Face);
        drawnCard.WasAddedToHand();

        // Recomputed after the card lands, so the new hand card takes the hand's permissions too.
        SetInteractionStates();
    }

    public Task OnCardDropped(object sender, CardDroppedEventArgs e)
    {
        _activationInProgress.DiscardAndDraw.Discards.Add(new Gnostica.Game.Card
        {
            Id = e.Card.CardId
        });

        SetInteractionStates();

        return Task.CompletedTask;
    }
}
