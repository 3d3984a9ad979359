/*
 * Runs the client side of the auction phase. It shows the auction panel, subscribes to card drag,
 * drop and click events, and turns them into bid or draw actions sent through the tabletop. Server
 * updates arrive through HandleGameStateUpdate, and each path re-derives the mode before
 * recomputing interaction permissions and the hint. In bidding, the local player drags a hand card
 * onto the auction zone. In drawing, they click an auction card, or after a tied round they pick
 * one from a card browser opened over the pile. Exit ends the handler by unsubscribing everything
 * and closing the browser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Gnostica.Client.Components;
using Gnostica.Client.Components.Card;
using Gnostica.Game;
using Godot;

using Action = Gnostica.Game.Action;
using Card = Gnostica.Client.Components.Card.Card;

namespace Gnostica.Client.Screens.Tabletop.PhaseHandlers;
using Game = Gnostica.Game.Game;

internal class AuctionPhaseHandler(Tabletop tabletop) : IGamePhaseHandler, IDisposable {
    /// <summary>
    /// Loaded once for the type and shared by every browser this handler opens.
    /// </summary>
    private static readonly PackedScene CardBrowserScene = ResourceLoader.Load<PackedScene>(
        "res://scenes/screens/tabletop/card_browser.tscn",
        cacheMode: ResourceLoader.CacheMode.Reuse);

    private enum Mode {
        Bidding,
        Drawing
    }

    private readonly Tabletop _tabletop = tabletop;
    /// <summary>
    /// Exit calls Dispose, and Dispose may also be called directly, so this flag keeps the
    /// unsubscribe and close from running twice.
    /// </summary>
    private bool _isDisposed;
    private Mode _mode;
    /// <summary>
    /// Non-null while a hand card is being dragged; SetInteractionState uses it to stop a second
    /// drag from starting.
    /// </summary>
    private Card _cardBeingDragged;
    /// <summary>
    /// Set once the auction has gone past one round; from then on draws go through the pile browser
    /// instead of clicks on the panel.
    /// </summary>
    private bool _hasTiedRound;
    /// <summary>
    /// Last known count of completed tie rounds while bidding; a higher count in a new pool means a
    /// fresh tie whose cards must be swept.
    /// </summary>
    private int _completedTieRoundCount;
    private CardBrowser _auctionBrowser;

    public void Enter() {
        _tabletop.CardPlayPanel.Visible = false;
        _tabletop.AuctionPanel.Visible = true;
        _tabletop.AdjustPanelPositionsAndPanCamera(true);

        EventBus.CardDragStarted += OnCardDragStarted;
        EventBus.CardDragEnded += OnCardDragEnded;
        EventBus.CardDropped += OnCardDropped;
        EventBus.CardClicked += OnCardClicked;
        _tabletop.AuctionPanel.Pile.Clicked += OnAuctionPileClicked;

        // Mode must be set first because InitializeRoundState and SetInteractionState both branch
        // on it.
        DetermineMode();
        InitializeRoundState();
        // Uses the same condition that the FullState path passes to OverwriteAuctionState.
        if (_mode == Mode.Drawing && _hasTiedRound) {
            _tabletop.OverwriteAuctionState(true);
        }

        SetInteractionState();
        SetHint();
    }

    public void Exit() {
        _tabletop.AuctionPanel.Visible = false;
        Dispose();
    }

    public void Dispose() {
        if (_isDisposed) {
            return;
        }

        EventBus.CardDragStarted -= OnCardDragStarted;
        EventBus.CardDragEnded -= OnCardDragEnded;
        EventBus.CardDropped -= OnCardDropped;
        EventBus.CardClicked -= OnCardClicked;
        _tabletop.AuctionPanel.Pile.Clicked -= OnAuctionPileClicked;

        CloseAuctionBrowser();
        _isDisposed = true;
    }

    private void DetermineMode() {
        _mode = _tabletop.GameState.Players.Any(player => player.IsFirstPlayer)
            ? Mode.Drawing
            : Mode.Bidding;
    }

    private void InitializeRoundState() {
        var auctionPool = _tabletop.GameState.AuctionPool;
        // With no pool the round fields keep whatever values they already held.
        if (auctionPool == null) {
            return;
        }

        if (_mode == Mode.Bidding) {
            // Bidding recomputes both fields from the pool, so a full state can reset them; for
            // example, a count of 2 gives _hasTiedRound true.
            _completedTieRoundCount = AuctionPresentation.GetCompletedTieRoundCount(auctionPool);
            _hasTiedRound = _completedTieRoundCount > 0;
        }
        else {
            // Drawing uses |=, so a tie already seen is never cleared by a later pool.
            _hasTiedRound |= AuctionPresentation.HasMultipleRounds(auctionPool);
        }
    }

    private void SetInteractionState() {
        if (!_tabletop.AuctionPanel.Visible) {
            return;
        }

        // The main play zone never accepts drops during this phase.
        _tabletop.CardPlayZone.CanDrop = false;

        // Panel clicks start off and are re-enabled only for untied drawing on the local turn.
        _tabletop.AuctionPanel.SetPermittedInteractions(Components.InteractionFlags.None);
        if (!_tabletop.Self.IsCurrentTurn) {
            _tabletop.Hand.SetPermittedInteractions(Components.InteractionFlags.None);
            _tabletop.AuctionCardPlayZone.CanDrop = false;
            // Syncing here also turns off selection in a browser the player opened by clicking the
            // pile.
            SyncAuctionBrowser();
            return;
        }

        switch (_mode) {
            case Mode.Bidding:
                _tabletop.AuctionCardPlayZone.CanDrop = true;
                // Drag is withheld while a drag is in progress; drag end or drop clears
                // _cardBeingDragged and restores it.
                _tabletop.Hand.SetPermittedInteractions(_cardBeingDragged == null
                    ? Components.InteractionFlags.Drag
                    : Components.InteractionFlags.None);
                break;
            case Mode.Drawing:
                _tabletop.AuctionCardPlayZone.CanDrop = false;
                _tabletop.Hand.SetPermittedInteractions(Components.InteractionFlags.None);
                // After a tie the browser opens with forced selection, so the player must pick
                // from the pile.
                if (_hasTiedRound) {
                    OpenAuctionBrowser(true);
                }
                else {
                    _tabletop.AuctionPanel.SetPermittedInteractions(Components.InteractionFlags.Click);
                }
                break;
        }

        SyncAuctionBrowser();
    }

    /// <summary>
    /// Declared async void, so callers go on without waiting for the hint to be shown.
    /// </summary>
    private async void SetHint() {
        if (!_tabletop.AuctionPanel.Visible) {
            return;
        }
        // In drawing with no auction cards left, no hint is set.
        if (_mode == Mode.Drawing && GetAuctionCards().Count == 0) {
            return; // Last card drawn by other player; no further interaction will happen.
        }
        if (_tabletop.Self.IsCurrentTurn) {
            switch (_mode) {
                case Mode.Bidding:
                    await _tabletop.HintPanel.SetHintAuctionBid();
                    break;
                case Mode.Drawing:
                    await _tabletop.HintPanel.SetHintAuctionDraw();
                    break;
            }
        }
    }


    public async Task HandleGameStateUpdate(GameStateUpdate update) {
        switch (update.DataCase) {
            case GameStateUpdate.DataOneofCase.FullState:
                _tabletop.ProcessFullStateUpdate(update);
                DetermineMode();
                InitializeRoundState();
                // True is passed only when drawing after a tie, the same condition Enter uses.
                _tabletop.OverwriteAuctionState(_mode == Mode.Drawing && _hasTiedRound);
                SetInteractionState();
                SetHint();
                break;
            case GameStateUpdate.DataOneofCase.PartialState:
                await HandlePartialStateUpdate(update.PartialState);
                break;
        }
    }

    private async Task HandlePartialStateUpdate(PartialGameState partial) {
        // State is patched and the mode redetermined before dispatch, so each branch sees the new
        // pool.
        _tabletop.PatchState(partial.State);
        DetermineMode();
        // A cause without an action falls to the default branch and is logged.
        switch (partial.Cause.Action?.ActionCase) {
            case Action.ActionOneofCase.BidInAuction:
                await HandleBidInAuction(partial);
                break;
            case Action.ActionOneofCase.DrawCardFromAuction:
                await HandleDrawCardFromAuction(partial);
                break;
            case Action.ActionOneofCase.WinAuction:
                // If the win came after several rounds, all auction cards are swept into the pile.
                // Otherwise they are turned face up so they can be clicked.
                if (AuctionPresentation.HasMultipleRounds(_tabletop.GameState.AuctionPool)) {
                    _hasTiedRound = true;
                    await _tabletop.AuctionPanel.SweepCardsToPile(GetAuctionCards());
                }
                else {
                    await _tabletop.AuctionPanel.SetCardsFaceUp();
                }
                SetInteractionState();
                SetHint();
                break;
            case Action.ActionOneofCase.AdvanceGamePhase:
                _tabletop.SwitchPhase();
                break;
            default:
                Game.LogError($"Unexpected partial state during auction: {partial.Cause.Action?.ActionCase}");
                break;
        }
    }

    private async Task HandleBidInAuction(PartialGameState partial) {
        // Only other players' bids are animated here; the local player's own bid goes straight to
        // the tie check.
        if (!partial.Cause.Player.Id.Equals(_tabletop.Self.Id)) {
            // The other player's card starts face down at their icon and scale, then grows to full
            // size while flying to their zone for 0.5 s.
            var bidCard = _tabletop.InstantiateCard(partial.Cause.Action.BidInAuction.BidCard.Id);
            bidCard.Name = partial.Cause.Action.BidInAuction.BidCard.Id.ToString();
            bidCard.Face = Card.CardFacing.FaceDown;
            bidCard.OwningPlayerId = partial.Cause.Player.Id;
            bidCard.Position = _tabletop.OtherPlayers.GetNode<OtherPlayer>(partial.Cause.Player.Id).GetCardIconGlobalPosition();
            bidCard.Scale = OtherPlayer.CardScale;

            var target = _tabletop.AuctionPanel.GetGlobalPositionForPlayerZone(partial.Cause.Player.Id);

            _tabletop.HudLayer.AddChild(bidCard);
            var tween = _tabletop.CreateTween().SetParallel();
            tween.TweenProperty(bidCard, PropertyNodePaths.Scale, Vector2.One, 0.5);
            tween.SetTrans(Tween.TransitionType.Cubic);
            tween.TweenProperty(bidCard, PropertyNodePaths.Position, target, 0.5);
            await tween.ToSignal(tween, Tween.SignalName.Finished);

            // The card stays on the HUD layer for the flight and is moved under the panel only
            // once the tween has finished.
            bidCard.Reparent(_tabletop.AuctionPanel);
            _tabletop.AuctionPanel.MarkExistingChildCardAsForPlayer(bidCard.OwningPlayerId, bidCard);
        }

        // For example, a stored count of 0 and a pool now reporting 1 records 1, sets the tie and
        // sweeps only the completed tie cards; an unchanged count sweeps nothing.
        var currentTieRoundCount = AuctionPresentation.GetCompletedTieRoundCount(_tabletop.GameState.AuctionPool);
        if (_mode == Mode.Bidding && currentTieRoundCount > _completedTieRoundCount) {
            _completedTieRoundCount = currentTieRoundCount;
            _hasTiedRound = true;
            await _tabletop.AuctionPanel.SweepCardsToPile(AuctionPresentation.GetCompletedTieCards(_tabletop.GameState.AuctionPool));
        }
        else if (_mode == Mode.Drawing) {
            // Same handling as WinAuction: sweep to the pile after a tie, otherwise turn the cards
            // face up.
            _hasTiedRound |= AuctionPresentation.HasMultipleRounds(_tabletop.GameState.AuctionPool);
            if (_hasTiedRound) {
                await _tabletop.AuctionPanel.SweepCardsToPile(GetAuctionCards());
            }
            else {
                await _tabletop.AuctionPanel.SetCardsFaceUp();
            }
        }
        SetInteractionState();
        SetHint();
    }

    private async Task HandleDrawCardFromAuction(PartialGameState partial) {
        if (!partial.Cause.Player.Id.Equals(_tabletop.Self.Id)) {
            Card card = _tabletop.AuctionPanel.FindCardById(partial.Cause.Action.DrawCardFromAuction.DrawnCard.Id);
            // If the card is not on the panel, the animation is skipped, but the pile, browser and
            // interaction sync below still run.
            if (card != null) {
                card.OwningPlayerId = partial.Cause.Player.Id;
                card.ZIndex = Tabletop.CARD_ZINDEX_DURING_ANIMATION;

                // The global position is captured before reparenting so the card does not jump.
                // The card is also removed from the pile, since tied draws come from it.
                var origin = card.GetGlobalTransformWithCanvas().Origin;
                card.Reparent(_tabletop.HudLayer);
                card.Position = origin;
                _tabletop.AuctionPanel.Pile.RemoveCard(card.CardId);

                var target = _tabletop.OtherPlayers.GetNode<OtherPlayer>(card.OwningPlayerId).GetCardIconGlobalPosition();
                var tween = _tabletop.CreateTween().SetParallel();
                tween.TweenProperty(card, PropertyNodePaths.Scale, OtherPlayer.CardScale, 0.5);
                tween.SetTrans(Tween.TransitionType.Cubic);
                tween.TweenProperty(card, PropertyNodePaths.Position, target, 0.5);
                await tween.ToSignal(tween, Tween.SignalName.Finished);

                // After the animation, the player's display is refreshed from the patched state.
                _tabletop.OtherPlayers.GetNode<OtherPlayer>(card.OwningPlayerId).Player =
                    _tabletop.GameState.Players.First(player => player.Id.Equals(card.OwningPlayerId));
                card.WasAddedToHand();
            }
        }
        if (_hasTiedRound) {
            // After a tie, the pile is reset to the auction cards that remain.
            _tabletop.AuctionPanel.SetPileCards(GetAuctionCards());
        }
        SyncAuctionBrowser();
        SetInteractionState();
        SetHint();
    }

    private void OnCardDragStarted(object _, CardEventArgs e) {
        _cardBeingDragged = e.Card;
        SetInteractionState();
    }

    private void OnCardDragEnded(object _, CardEventArgs __) {
        _cardBeingDragged = null;
        SetInteractionState();
    }

    private void OnCardDropped(object _, CardEventArgs e) {
        // Drag state is cleared and permissions recomputed before the bid is sent.
        _cardBeingDragged = null;
        SetInteractionState();
        _tabletop.TakeTurn(new PlayerAction {
            Action = new Action {
                BidInAuction = new BidInAuctionAction {
                    BidCard = new global::Gnostica.Game.Card { Id = e.Card.CardId }
                }
            }
        });
    }

    private async void OnCardClicked(object _, CardEventArgs e) {
        // Panel clicks draw only for the local player in untied drawing; tied draws go through the
        // browser.
        if (_mode != Mode.Drawing || _hasTiedRound || !_tabletop.Self.IsCurrentTurn) {
            return;
        }

        await DrawAuctionCard(e.Card);
    }

    private void OnAuctionPileClicked(object sender, EventArgs e) {
        // Selection is forced only on the local drawing turn. SyncAuctionBrowser then recomputes
        // CanClose from the tie state as well.
        OpenAuctionBrowser(_mode == Mode.Drawing && _tabletop.Self.IsCurrentTurn);
    }

    private void OpenAuctionBrowser(bool forceSelection) {
        // An empty pile opens nothing.
        if (GetBrowserCards().Count == 0) {
            return;
        }

        // An open browser is reused. Its events are attached only here and detached in
        // CloseAuctionBrowser.
        if (_auctionBrowser == null) {
            _auctionBrowser = CardBrowserScene.Instantiate<CardBrowser>();
            _auctionBrowser.Mode = CardBrowserMode.Auction;
            _auctionBrowser.CardSelected += OnAuctionBrowserCardSelected;
            _auctionBrowser.PanelClosed += OnAuctionBrowserClosed;
            _tabletop.HudLayer.AddChild(_auctionBrowser);
        }

        _auctionBrowser.CanClose = !forceSelection;
        SyncAuctionBrowser();
    }

    private void SyncAuctionBrowser() {
        if (_auctionBrowser == null) {
            return;
        }

        _auctionBrowser.Cards = GetBrowserCards();

        // Selection is allowed only in tied drawing on the local turn, and then the browser cannot
        // be closed.
        var selectionEnabled = _mode == Mode.Drawing && _hasTiedRound && _tabletop.Self.IsCurrentTurn;
        _auctionBrowser.CanClose = !selectionEnabled;
        _auctionBrowser.SetPermittedInteractions(selectionEnabled
            ? Components.InteractionFlags.Click
            : Components.InteractionFlags.None);
    }

    private async void OnAuctionBrowserCardSelected(object sender, CardEventArgs e) {
        if (_mode != Mode.Drawing || !_hasTiedRound || !_tabletop.Self.IsCurrentTurn) {
            return;
        }

        // Further clicks are blocked before the draw starts.
        _auctionBrowser.SetPermittedInteractions(Components.InteractionFlags.None);

        // The card is extracted before CloseAuctionBrowser frees the browser, and it is dropped
        // from the pile as well.
        Card card = _auctionBrowser.ExtractCard(e.Card.CardId);
        _tabletop.AuctionPanel.Pile.RemoveCard(e.Card.CardId);
        CloseAuctionBrowser();

        if (card != null) {
            await DrawAuctionCard(card);
        }
    }

    private void OnAuctionBrowserClosed(object sender, EventArgs e) {
        CloseAuctionBrowser();
    }

    private void CloseAuctionBrowser() {
        if (_auctionBrowser == null) {
            return;
        }

        // Unsubscribing before QueueFree and then nulling the field lets Open and Sync treat the
        // browser as closed.
        _auctionBrowser.CardSelected -= OnAuctionBrowserCardSelected;
        _auctionBrowser.PanelClosed -= OnAuctionBrowserClosed;
        _auctionBrowser.QueueFree();
        _auctionBrowser = null;
    }

    private async Task DrawAuctionCard(Card card) {
        // The turn flag is cleared locally before the action is sent, so all interactions lock at
        // once.
        _tabletop.Self.IsCurrentTurn = false;
        SetInteractionState();
        _tabletop.TakeTurn(new PlayerAction {
            Action = new Action {
                DrawCardFromAuction = new DrawCardFromAuctionAction {
                    DrawnCard = new global::Gnostica.Game.Card { Id = card.CardId }
                }
            }
        });

        var origin = card.GetGlobalTransformWithCanvas().Origin;
        // A card taken from the panel is moved to the HUD layer; one already there is not
        // reparented.
        if (card.GetParent() != _tabletop.HudLayer) {
            card.Reparent(_tabletop.HudLayer);
        }
        card.Position = origin;
        card.ZIndex = Tabletop.CARD_ZINDEX_DURING_ANIMATION;

        var tween = _tabletop.CreateTween().SetParallel();
        tween.TweenProperty(card, PropertyNodePaths.Scale, Hand.CardScale, 0.5);
        tween.SetTrans(Tween.TransitionType.Cubic);
        tween.TweenProperty(card, PropertyNodePaths.Position, _tabletop.GetPlayerHandAnimationTargetPositionOnHudLayer(), 0.5);
        await tween.ToSignal(tween, Tween.SignalName.Finished);

        // Once the flight ends, the hand gets a face-up card with the same id, and the animated
        // card is notified.
        _tabletop.Hand.AddCard(card.CardId, Card.CardFacing.FaceUp);
        card.WasAddedToHand();
    }

    /// <summary>
    /// An empty list when there is no pool lets counts, sweeps and SetPileCards proceed unchanged.
    /// </summary>
    private List<global::Gnostica.Game.Card> GetAuctionCards() {
        if (_tabletop.GameState.AuctionPool == null) {
            return new List<global::Gnostica.Game.Card>();
        }

        return AuctionPresentation.GetAllCards(_tabletop.GameState.AuctionPool).ToList();
    }

    /// <summary>
    /// The browser lists the pile's cards, not the pool's.
    /// </summary>
    private List<global::Gnostica.Game.Card> GetBrowserCards() {
        return _tabletop.AuctionPanel.Pile.Cards.ToList();
    }

    /// <summary>
    /// Turn ending and restarting do nothing during the auction.
    /// </summary>
    public void EndTurn() {
    }

    public void RestartTurn() {
    }
}
