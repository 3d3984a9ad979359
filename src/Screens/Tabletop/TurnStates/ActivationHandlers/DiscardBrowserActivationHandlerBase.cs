using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Gnostica.Client.Screens.Tabletop.TurnStates.ActivationHandlers;

/// <summary>
/// A handler whose replacement card may come from the discard pile (Tower's shrink, Star's grow):
/// a click on the pile opens or closes a browser of the cards it offers.
/// </summary>
internal abstract class DiscardBrowserActivationHandlerBase : MinionActivationHandlerBase
{
    private static readonly PackedScene CardBrowserScene = ResourceLoader.Load<PackedScene>(
        "res://scenes/screens/tabletop/card_browser.tscn");

    protected CardBrowser? _browser;

    protected DiscardBrowserActivationHandlerBase(Tabletop tabletop, Gnostica.Game.CardIdentifier cardId, ActivateCardBaseState state)
        : base(tabletop, cardId, state) { }

    /// <summary>The cards the browser offers: the discard pile.</summary>
    protected virtual List<Gnostica.Game.Card> GetAvailableDiscardCards() => _tabletop.Discard.Cards.ToList();

    /// <summary>Makes the browser's cards that the handler accepts draggable.</summary>
    protected abstract void UpdateBrowserCardInteractions();

    /// <summary>While the handler runs, a click on the discard pile opens or closes the browser.</summary>
    protected void TakeOverDiscardClicks()
    {
        _tabletop.DiscardClickedOverride = ToggleBrowser;
        UpdateBrowserCardInteractions();
    }

    /// <summary>Gives the discard pile's clicks back and closes the browser.</summary>
    protected void ReleaseDiscardClicks()
    {
        _tabletop.DiscardClickedOverride = null;
        CloseBrowser();
    }

    protected void ToggleBrowser()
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

    private void OpenBrowser()
    {
        if (_browser != null)
        {
            return;
        }

        _browser = CardBrowserScene.Instantiate<CardBrowser>();
        _browser.Mode = CardBrowserMode.Discard;
        _browser.Cards = GetAvailableDiscardCards();
        _browser.PanelClosed += OnBrowserPanelClosed;
        _tabletop.HudLayer.AddChild(_browser);
        UpdateBrowserCardInteractions();
    }

    protected void CloseBrowser()
    {
        if (_browser == null)
        {
            return;
        }

        _browser.PanelClosed -= OnBrowserPanelClosed;
        _browser.QueueFree();
        _browser = null;
    }

    private void OnBrowserPanelClosed(object? sender, EventArgs e)
    {
        // The panel closed on its own, so the handler is detached and the reference cleared.
        // This lets the next click on the discard pile open a new browser.
        _browser!.PanelClosed -= OnBrowserPanelClosed;
        _browser!.QueueFree();
        _browser = null;
    }
}
