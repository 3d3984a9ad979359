/*
 * Extension helpers that split an auction pool's cards into finished tie rounds and the round
 * still in play, treating a null pool as empty.
 */
using System.Collections.Generic;
using System.Linq;
using Gnostica.Game;

namespace Gnostica.Client.Screens.Tabletop;

internal static class AuctionPresentation
{
    public static int GetCompletedTieRoundCount(this AuctionPool? auctionPool)
    {
        if (auctionPool is null || auctionPool.PlayerZones.Count == 0)
            return 0;

        // A round counts as finished once every zone holds a card for it, so zones holding 3, 2
        // and 2 cards give 2 finished rounds.
        return auctionPool.PlayerZones.Min(zone => zone.Cards.Count);
    }

    public static bool HasMultipleRounds(this AuctionPool? auctionPool)
    {
        if (auctionPool is null)
            return false;

        return auctionPool.PlayerZones.Any(zone => zone.Cards.Count > 1);
    }

    public static IEnumerable<Card> GetCompletedTieCards(this AuctionPool? auctionPool)
    {
        var completedRoundCount = GetCompletedTieRoundCount(auctionPool);
        return auctionPool?.PlayerZones.SelectMany(zone => zone.Cards.Take(completedRoundCount)) ?? [];
    }

    public static IEnumerable<Card> GetCurrentRoundCards(this AuctionPoolPlayerZone playerZone, int completedTieRoundCount)
    {
        // With 2 finished rounds, a zone holding 3 cards yields only its third card.
        return playerZone.Cards.Skip(completedTieRoundCount);
    }

    public static IEnumerable<Card> GetAllCards(this AuctionPool? auctionPool)
    {
        return auctionPool?.PlayerZones.SelectMany(zone => zone.Cards) ?? [];
    }
}
