/*
 * Turns one history entry into a sentence fragment without a subject. SummarizeAction switches on
 * the action's oneof case, and small helpers fill in card names, spaces, enum words and counts. A
 * card's minion activations become a tail that starts with ": " and is separated by "; ". An inner
 * card found inside an activation is rendered through the same Steps helper in parentheses, so
 * nesting recurses. A Names instance built for each call maps player ids to "you", a resolved name
 * or "a player".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Gnostica.Game;
using Action = Gnostica.Game.Action;

namespace Gnostica.Client.ScreenSupport;

/// <summary>
/// One line of plain English for each action in the game's history, written from the actor's side
/// ("played Move from hand: moved your small minion to (1, 2)"). The local player is "you".
/// </summary>
public static class ActionSummary
{
    /// <summary>Throws ArgumentException for an entry that carries no action.</summary>
    public static string SummarizeAction(PlayerAction action, string? selfPlayerId, Func<string, string>? nameResolver)
    {
        // Built fresh for each call, so the self id and resolver apply only to this summary; it
        // holds no other state.
        var names = new Names(selfPlayerId, nameResolver);
        // A null Action and an unset oneof case, which reaches the default arm, both end in the
        // same ArgumentException.
        var a = action.Action ?? throw new ArgumentException("The entry carries no action.", nameof(action));
        // Each arm yields text without a subject. For example, a card from hand with one Move
        // activation gives "played X from hand: moved your small minion to (1, 2)". SetGameLength
        // also prints the enum's numeric value cast to int as the point count.
        return a.ActionCase switch
        {
            Action.ActionOneofCase.CardFromHand => $"played {CardName(a.CardFromHand.Card)} from hand{Activations(a.CardFromHand.MinionActivations, names)}",
            Action.ActionOneofCase.CardFromBoard => $"activated {CardName(a.CardFromBoard.Card)} at {Space(a.CardFromBoard.BoardSpace)}{Activations(a.CardFromBoard.MinionActivations, names)}",
            Action.ActionOneofCase.InnerCard => $"played {CardName(a.InnerCard.Card)}{Activations(a.InnerCard.MinionActivations, names)}",
            Action.ActionOneofCase.DiscardAndDraw => DiscardAndDraw(a.DiscardAndDraw),
            Action.ActionOneofCase.ReorientMinion => $"turned {names.Minion(a.ReorientMinion.Minion)} at {Space(a.ReorientMinion.BoardSpace)} to face {Words(a.ReorientMinion.Minion?.Orientation)}",
            Action.ActionOneofCase.PlaceInitialMinion => $"placed a first minion at {Space(a.PlaceInitialMinion.BoardSpace)}",
            Action.ActionOneofCase.DealCard => $"dealt {CardName(a.DealCard.Card)} to {names.Player(a.DealCard.Player)}",
            Action.ActionOneofCase.DealCardToBoard => $"dealt {CardName(a.DealCardToBoard.Card)} to the board at {Space(a.DealCardToBoard.BoardSpace)}",
            Action.ActionOneofCase.BidInAuction => $"bid {CardName(a.BidInAuction.BidCard)} in the auction",
            Action.ActionOneofCase.DrawCardFromAuction => $"took {CardName(a.DrawCardFromAuction.DrawnCard)} from the auction",
            Action.ActionOneofCase.ShuffleDrawPile => "shuffled the discard pile into the deck",
            Action.ActionOneofCase.EliminatePlayer => $"eliminated {names.Player(a.EliminatePlayer.EliminatedPlayer)}",
            Action.ActionOneofCase.Disconnect => a.Disconnect.Type == DisconnectionType.Exceptional
                ? $"lost the connection{(string.IsNullOrEmpty(a.Disconnect.Explanation) ? "" : $" ({a.Disconnect.Explanation})")}"
                : "disconnected",
            Action.ActionOneofCase.Join => "joined the game",
            Action.ActionOneofCase.Leave => "left the game",
            Action.ActionOneofCase.SelectFaction => $"chose the {a.SelectFaction.Faction} faction",
            Action.ActionOneofCase.SelectColor => $"chose the colour {Words(a.SelectColor.Color)}",
            Action.ActionOneofCase.StartGame => "started the game",
            Action.ActionOneofCase.ChangeLobbyState => $"set the game to {Words(a.ChangeLobbyState.State)}",
            Action.ActionOneofCase.AdvanceGamePhase => $"began the {Words(a.AdvanceGamePhase.Phase)} phase",
            Action.ActionOneofCase.SetGameLength => $"set the game length to {Words(a.SetGameLength.Length)} ({(int)a.SetGameLength.Length} points)",
            Action.ActionOneofCase.ToggleAuctionPhase => $"turned the auction phase {(a.ToggleAuctionPhase.EnableAuctionPhase ? "on" : "off")}",
            Action.ActionOneofCase.WinAuction => $"{names.Player(a.WinAuction.Winner)} won the auction",
            Action.ActionOneofCase.Pass => "passed",
            _ => throw new ArgumentException("The entry carries no action.", nameof(action)),
        };
    }

    /// <summary>The card's name, or "a card" when it is hidden from this player.</summary>
    private static string CardName(Card? card)
        => card is null || card.Id == CardIdentifier.Unspecified ? "a card" : card.GetFriendlyCardName();

    /// <summary>
    /// A null space prints "an unknown space" rather than throwing. Coordinates print X first, then
    /// Y, e.g. "(1, 2)".
    /// </summary>
    private static string Space(BoardSpace? space) => space is null ? "an unknown space" : $"({space.X}, {space.Y})";

    /// <summary>An enum value in lower-case words: GamePhase.Main → "main", LobbyOpen → "lobby open".</summary>
    private static string Words(Enum? value)
        => value is null ? "unknown" : Regex.Replace(value.ToString(), "(?<=[a-z])(?=[A-Z])", " ").ToLowerInvariant();

    /// <summary>
    /// Discards are counted from the list and draws come from DrawCount, which has no noun after
    /// it. Two discards with DrawCount 2 give "discarded 2 cards and drew 2".
    /// </summary>
    private static string DiscardAndDraw(DiscardAndDrawAction action)
        => $"discarded {Count(action.Discards.Count, "card")} and drew {action.DrawCount}";

    /// <summary>
    /// Only exactly 1 takes the singular, so 0 gives "0 cards"; the plural just appends "s".
    /// </summary>
    private static string Count(int count, string noun) => count == 1 ? $"1 {noun}" : $"{count} {noun}s";

    /// <summary>": " and the card's activations in order, or nothing when there are none.</summary>
    private static string Activations(ICollection<MinionActivation> activations, Names names)
        => activations.Count == 0 ? string.Empty : ": " + Steps(activations, names);

    /// <summary>
    /// Shared by top-level activations and by nested inner cards, so Activation and Nested recurse
    /// as deep as the data goes.
    /// </summary>
    private static string Steps(IEnumerable<MinionActivation> activations, Names names)
        => string.Join("; ", activations.Select(activation => Activation(activation, names)));

    /// <summary>
    /// Every part is built up front even though each arm uses only some of them. Each helper
    /// accepts null, so computing an unused part does not throw.
    /// </summary>
    private static string Activation(MinionActivation a, Names names)
    {
        // The target is read as a card only when the oneof says TargetCard. In every other case,
        // including none set, it is read as a minion, and a null minion prints "a player's
        // minion".
        var target = a.TargetCase == MinionActivation.TargetOneofCase.TargetCard ? CardName(a.TargetCard) : names.Minion(a.TargetMinion);
        var destination = Space(a.DestinationBoardSpace);
        // A replacement minion takes precedence over a replacement card; with neither, CardName
        // gives "a card".
        var replacement = a.ReplacementMinion is { } minion ? names.Minion(minion) : CardName(a.ReplacementCard);
        // Only UseDrawnCard and UseBoardArcanaCard read this. A missing inner action leaves it
        // null, which prints "a card" and no nested steps.
        var inner = a.InnerAction?.InnerCard;
        // Shrink reads as "shrank … into …" only with a real replacement: a minion, or a card
        // whose id isn't Unspecified. Otherwise it reads as a removal, e.g. "removed your small
        // minion from (0, 0)". Unlisted types give "did nothing".
        return a.Type switch
        {
            MinionActionType.Create => $"created {target} at {destination}",
            MinionActionType.Grow => $"grew {target} into {replacement} at {destination}",
            MinionActionType.Move => $"moved {target} to {destination}",
            MinionActionType.Shrink => a.ReplacementMinion != null || a.ReplacementCard is { Id: not CardIdentifier.Unspecified }
                ? $"shrank {target} into {replacement} at {destination}"
                : $"removed {target} from {destination}",
            MinionActionType.UseDrawnCard => $"drew and played {CardName(inner?.Card)}{Nested(inner, names)}",
            MinionActionType.Reorient => $"turned {target} to face {Words(a.TargetMinion?.Orientation)}",
            MinionActionType.DiscardAndDraw => DiscardAndDraw(a.DiscardAndDraw ?? new DiscardAndDrawAction()),
            MinionActionType.DrawFromDiscards => $"drew {Count(a.DrawFromDiscard?.Cards.Count ?? 0, "card")} from the discard pile",
            MinionActionType.Convert => $"converted {target} at {destination}",
            MinionActionType.Teleport => $"teleported {target} to {destination}",
            MinionActionType.TradeHands => $"traded hands with {names.Id(a.TargetMinion?.Id?.OwnerId)}",
            MinionActionType.UseBoardArcanaCard => $"used {CardName(inner?.Card)} on the board{Nested(inner, names)}",
            MinionActionType.Skip => "skipped a step",
            MinionActionType.Continuation => "paused for the draw",
            _ => "did nothing",
        };
    }

    /// <summary>
    /// The parentheses keep nested steps apart from the outer "; " list, e.g. "drew and played X
    /// (moved your small minion to (1, 2))". No inner card, or one with no activations, adds
    /// nothing.
    /// </summary>
    private static string Nested(InnerCardAction? inner, Names names)
        => inner is null || inner.MinionActivations.Count == 0 ? string.Empty : $" ({Steps(inner.MinionActivations, names)})";

    /// <summary>Names players and minions: the local player is "you", others by the resolver.</summary>
    private sealed class Names(string? selfPlayerId, Func<string, string>? nameResolver)
    {
        /// <summary>
        /// An empty id returns "a player" before the self check, so a null self id can never match
        /// and yield "you". A resolver that is absent or returns empty also falls back to "a
        /// player".
        /// </summary>
        public string Id(string? playerId)
        {
            if (string.IsNullOrEmpty(playerId)) return "a player";
            if (playerId == selfPlayerId) return "you";
            var name = nameResolver?.Invoke(playerId);
            return string.IsNullOrEmpty(name) ? "a player" : name;
        }

        /// <summary>
        /// For other players, the name carried on the Player wins. For the local player, or a
        /// player with no name, it falls back to Id, so a matching non-empty id gives "you".
        /// </summary>
        public string Player(Player? player)
            => player is null ? "a player"
                : player.Id != selfPlayerId && !string.IsNullOrEmpty(player.Name) ? player.Name
                : Id(player.Id);

        /// <summary>E.g. "your small minion", "Ann's large minion".</summary>
        public string Minion(Minion? minion)
        {
            var owner = Id(minion?.Id?.OwnerId);
            // The possessive is derived from Id's output: "you" becomes "your", the fallback
            // becomes "a player's", and any other name gets "'s".
            var possessive = owner switch { "you" => "your", "a player" => "a player's", _ => owner + "'s" };
            // Only the three listed sizes print a word; any other value, or a null minion, drops
            // it, giving e.g. "your minion".
            var size = minion?.Size is MinionSize.Small or MinionSize.Medium or MinionSize.Large ? Words(minion.Size) + " " : "";
            return $"{possessive} {size}minion";
        }
    }
}
