/*
 * Lets the player take cards from the discard pile into their hand for a draw-from-discards
 * activation. SetInteractionStates builds the activation from the largest eligible minion, appends
 * and proposes it, redirects discard clicks to ToggleBrowser and opens a card browser. Each
 * selection records the card, removes it from the local discard and flies it to the hand. When
 * nothing is left or the limit is reached, the browser closes and the minion activation is
 * proposed. _browser holds the open browser or null, and Exit clears the click override and closes
 * it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Gnostica.Client.Components;
using Gnostica.Client.Components.Card;
using Gnostica.Game;
using Godot;

namespace Gnostica.Client.Screens.Tabletop.TurnStates.ActivationHandlers;

internal class DrawFromDiscardActivationHandler(
    Tabletop tabletop,
    CardIdentifier cardId,
    ActivateCardBaseState state
) : MinionActivationHandlerBase(tabletop, cardId, state), IMinionActivationHandler
{
    private static readonly PackedScene CardBrowserScene =
        ResourceLoader.Load<PackedScene>("res://scenes/screens/tabletop/card_browser.tscn");

    private CardBrowser? _browser;
    private MinionActivation _activationInProgress = null!;

    public void SetInteractionStates()
    {
        // The largest minion is chosen because its size caps how many cards CanDrawMore allows.
        var candidateMinion = _eligibleMinions.MaxBy(candidate => candidate.Size)!;

        var selectedMinion = CreateActiveMinionFromCandidate(candidateMinion);

        _activationInProgress = new MinionActivation
        {
            Minion = selectedMinion,
            MinionBoardSpace = candidateMinion.BoardSpace,
            Type = MinionActionType.DrawFromDiscards,
            DrawFromDiscard = new DrawFromDiscardAction()
        };

        _state.AppendActivationToList(_activationInProgress);
        _tabletop.ProposePlayerAction(true, true);

        // While this override is set, clicking the discard pile opens or closes the browser.
        _tabletop.DiscardClickedOverride = ToggleBrowser;
        OpenBrowser();
    }

    public void Exit()
    {
        _tabletop.DiscardClickedOverride = null;
        CloseBrowser();
    }

    private void OpenBrowser()
    {
        // Guards against a second browser.
        if (_browser != null)
            return;

        var availableCards = GetAvailableCards();
        // With nothing to take, no browser opens; a later discard click retries through
        // ToggleBrowser.
        if (availableCards.Count == 0)
            return;

        _browser = CardBrowserScene.Instantiate<CardBrowser>();
        _browser.Mode = CardBrowserMode.Discard;
        _browser.Cards = availableCards;
        _browser.CardSelected += OnBrowserCardSelected;
        _browser.PanelClosed += OnBrowserPanelClosed;

        _tabletop.HudLayer.AddChild(_browser);

        UpdateCardInteractions();
    }

    private void ToggleBrowser()
    {
        if (_browser != null)
        {
            CloseBrowser();
        }
        else
        {
            OpenBrowser();
        }
    }

    /// <summary>
    /// This is async void because it is an event handler, so control returns to the browser at the
    /// first await.
    /// </summary>
    private async void OnBrowserCardSelected(object? sender, CardEventArgs e)
    {
        var cardId = e.Card.CardId;

        // Record in the server activation
        _activationInProgress.DrawFromDiscard.Cards.Add(new Gnostica.Game.Card { Id = cardId });

        // Remove from local client discard
        _tabletop.Discard.Cards = _tabletop.Discard.Cards.Where(c => c.Id != cardId).ToList();

        // Extract card node from browser for animation
        var cardNode = _browser!.ExtractCard(cardId);

        // Update browser's available cards (shrinks on each selection)
        var availableCards = GetAvailableCards();

        // Determine if we should finalize now (before animation) to avoid state race condition
        var shouldFinalize = availableCards.Count == 0 || !CanDrawMore();

        // On finalize, the override is also cleared, so discard clicks can no longer reopen the
        // browser.
        if (shouldFinalize)
        {
            _tabletop.DiscardClickedOverride = null;
            CloseBrowser();
        }
        else
        {
            _browser.Cards = availableCards;
            UpdateCardInteractions();
        }

        // Animate card to player hand
        if (cardNode != null)
        {
            cardNode.ZIndex = 100;
            cardNode.OwningPlayerId = _tabletop.Self.Id;
            // The HUD-layer target is used, matching the layer the browser sits on.
            var handTarget = _tabletop.GetPlayerHandAnimationTargetPositionOnHudLayer();

            var animation = _tabletop.CreateTween();
            animation.TweenProperty(cardNode, PropertyNodePaths.Scale, Hand.CardScale, 0.5f);
            animation.SetTrans(Tween.TransitionType.Cubic).Parallel();
            animation.TweenProperty(cardNode, PropertyNodePaths.Position, handTarget, 0.5f);

            await _tabletop.ToSignal(animation, Tween.SignalName.Finished);

            _tabletop.Hand.AddCard(cardId, Components.Card.Card.CardFacing.FaceUp);
            cardNode.WasAddedToHand();
        }

        // The proposal waits until the animation ends and the card is in the hand.
        if (shouldFinalize)
        {
            _state.ProposeMinionActivation();
        }
    }

    private void OnBrowserPanelClosed(object? sender, System.EventArgs e)
    {
        _browser!.CardSelected -= OnBrowserCardSelected;
        _browser!.PanelClosed -= OnBrowserPanelClosed;
        _browser!.QueueFree();
        _browser = null;
    }

    private bool CanDrawMore()
    {
        var drawnCount = _activationInProgress.DrawFromDiscard.Cards.Count;
        // The enum's numeric value is the draw cap. For example, if it is 2 and the hand holds
        // four cards other than Judgement: the first pick gives drawn 1 and hand 5, so more is
        // allowed; the second gives drawn 2, so 2 < 2 fails.
        var minionSizeLimit = (int)_activationInProgress.Minion.Size;
        // Self.Hand is unchanged until the server replies, so each card drawn here is added once;
        // the played Judgement is not counted. The limit is 6, as in discard-and-draw.
        var handCount = _tabletop.Self.Hand.Count(c => c.Id != CardIdentifier.A20Judgement) + drawnCount;
        return drawnCount < minionSizeLimit && handCount < 6;
    }

    private List<Gnostica.Game.Card> GetAvailableCards()
    {
        // These are IDs already picked in this activation, excluded both from the discard list and
        // from the played card below.
        var drawnIds = _activationInProgress.DrawFromDiscard.Cards
            .Select(c => c.Id)
            .ToHashSet();

        // Subtract cards already drawn in this activation
        var available = _tabletop.Discard.Cards
            .Where(c => !drawnIds.Contains(c.Id))
            .ToList();

        // The card being played is removed from client state before activation starts,
        // but it should still be available as a draw target
        var playedCard = _tabletop.CardPlayZone.Card;
        if (playedCard != null && !drawnIds.Contains(playedCard.CardId))
        {
            available.Add(new Gnostica.Game.Card { Id = playedCard.CardId });
        }

        return available;
    }

    private void UpdateCardInteractions()
    {
        // Browser cards stay clickable only while CanDrawMore holds.
        _browser?.SetPermittedInteractions(CanDrawMore() ? InteractionFlags.Click : InteractionFlags.None);
    }

    private void CloseBrowser()
    {
        // Closing twice is a no-op, so Exit and the finalize path can both call this.
        if (_browser == null)
            return;

        _browser.CardSelected -= OnBrowserCardSelected;
        _browser.PanelClosed -= OnBrowserPanelClosed;
        _browser.QueueFree();
        _browser = null;
    }
}
