using System.Collections.Generic;
using System.Linq;
using Gnostica.Game;
using Google.Protobuf.Collections;

namespace Gnostica.Client.Screens.Tabletop;

/// <summary>
/// One line of the turn checklist: a card slot, an inner card, or the action text under the
/// current slot.
/// </summary>
public sealed class TurnGuidanceEntry
{
    public string Description { get; set; } = string.Empty;
    public bool IsCurrent { get; set; }
    public bool IsSkippable { get; set; }
    public bool IsCompleted { get; set; }
    public bool WasSkipped { get; set; }
    public IEnumerable<TurnGuidanceEntry> SubEntries { get; set; } = [];
}

/// <summary>The checklist for the turn being built: a title and its top-level entries.</summary>
public sealed record TurnGuidanceResult(string Title, IEnumerable<TurnGuidanceEntry> Entries);

/// <summary>Turns the proposed action into a checklist of what is done and what is left.</summary>
public static class TurnGuidance
{
    /// <summary>
    /// Null when there is nothing to guide: no action yet, or a turn other than placing the first
    /// minion or activating a card.
    /// </summary>
    public static TurnGuidanceResult? Compute(PlayerAction action)
    {
        var inner = action.Action;
        return inner?.ActionCase switch
        {
            Action.ActionOneofCase.PlaceInitialMinion => new TurnGuidanceResult("Place your first minion", StandalonePlaceInitialMinionBuilder.Build()),
            Action.ActionOneofCase.CardFromHand => ForCard(inner.CardFromHand.Card, inner.CardFromHand.MinionActivations),
            Action.ActionOneofCase.CardFromBoard => ForCard(inner.CardFromBoard.Card, inner.CardFromBoard.MinionActivations),
            _ => null,
        };
    }

    private static TurnGuidanceResult ForCard(Card card, RepeatedField<MinionActivation> activations)
        => new(card.GetFriendlyCardName(), SlotEntries(card, activations));

    /// <summary>
    /// One entry per slot, index-aligned with the activations. The first slot not yet done is
    /// current; it can be skipped unless its activation is recorded and waits on an inner card.
    /// </summary>
    private static List<TurnGuidanceEntry> SlotEntries(Card card, RepeatedField<MinionActivation> activations)
    {
        var descriptors = card.GetActivationSlotDescriptors();
        var entries = new List<TurnGuidanceEntry>();
        var currentFound = false;
        for (var slot = 0; slot < card.ExpectedActivationCount(); slot++)
        {
            var activation = slot < activations.Count ? activations[slot] : null;
            var innerCard = activation?.InnerAction?.InnerCard;
            var innerResolved = innerCard?.Card is not { } drawn || drawn.Id != CardIdentifier.Unspecified
                && innerCard.MinionActivations.AllFullyResolved(drawn.ExpectedActivationCount());
            var entry = new TurnGuidanceEntry
            {
                Description = slot < descriptors.Length ? descriptors[slot].Description : DescribeSlotWithoutDescriptor(card.Id),
                WasSkipped = activation?.Type == MinionActionType.Skip,
                IsCompleted = activation != null && activation.Type != MinionActionType.Skip && innerResolved,
            };
            if (!currentFound && !entry.WasSkipped && !entry.IsCompleted)
            {
                currentFound = entry.IsCurrent = true;
                entry.IsSkippable = activation == null;
                if (activation == null && slot < descriptors.Length)
                    entry.SubEntries = [new TurnGuidanceEntry { Description = descriptors[slot].ActionSubText }];
            }
            if (innerCard?.Card is { } shown && shown.Id != CardIdentifier.Unspecified)
            {
                entry.SubEntries = [new TurnGuidanceEntry { Description = shown.GetFriendlyCardName(), SubEntries = SlotEntries(shown, innerCard.MinionActivations) }];
            }
            entries.Add(entry);
        }
        return entries;
    }

    /// <summary>The cards whose slots have no descriptor (they choose or nest another card).</summary>
    private static string DescribeSlotWithoutDescriptor(CardIdentifier id) => id switch
    {
        CardIdentifier.A00Fool => "Draw the top card of the deck and play it.",
        CardIdentifier.A01Magician => "Create, Grow, Move or Shrink a card or minion.",
        CardIdentifier.A02HighPriestess => CardExtensions.StandardDiscardAndDrawDescription,
        CardIdentifier.A21World => "Use the ability of a 3-point card on the board.",
        _ => string.Empty,
    };
}
