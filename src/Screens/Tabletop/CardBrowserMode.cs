namespace Gnostica.Client.Screens.Tabletop;

/// <summary>What a card browser shows; it sets the browser's title and icon.</summary>
public enum CardBrowserMode
{
    /// <summary>The discard pile.</summary>
    Discard,
    /// <summary>The auction pile.</summary>
    Auction,
}
