/*
 * Translates a card's identifier into what the client shows for it: point value, short display
 * name, image resource path, expected slot count, activation category and per-slot description
 * texts. Each method reads only `card.Id`, and the `Card` overload of the image-path method
 * forwards to the `CardIdentifier` overload. Minor cards are classified by comparing against enum
 * bounds: `C01..C14`, `G01..G14`, `M01..M14` and `S01..S14` are worth 1 point for ranks 01..10 and
 * 2 points for ranks 11..14, and the `A00Fool..A21World` range is worth 3. The string constants
 * are shared slot texts that `GetActivationSlotDescriptors` pairs into `ActivationSlotDescriptor`
 * records, each a description with its matching drag or click instruction. Identifiers outside
 * every known range get 0 points, an empty name, one expected activation, `SimpleCard` and an
 * empty descriptor array.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace Gnostica.Client;

/// <summary>
/// Extensions on the <see cref="Gnostica.Game.Card"/> class.
/// </summary>
public static class CardExtensions
{

    /// <summary>
    /// Slot descriptions for the four minor-card actions and for reorienting.
    /// `GetActivationSlotDescriptors` gives every card in `C01..C14` a single slot with this Create
    /// text, and the `G`, `M` and `S` ranges likewise get the Grow, Move and Shrink texts. Major
    /// cards reuse these constants for some of their slots, e.g. `A06Lovers` uses Move then Create,
    /// and `A14Temperance` uses Create twice.
    /// </summary>
    public const string StandardCreateDescription = "Create a 1-point card or small minion.";
    /// <summary>
    /// Used by `G01..G14` and by the second slot of `A08Strength`, `A17Star` and `A19Sun`.
    /// </summary>
    public const string StandardGrowDescription = "Grow a card or minion.";
    /// <summary>
    /// Used by `M01..M14`, by both slots of `A07Chariot`, and by the first slot of `A06Lovers`,
    /// `A12HangedMan` and `A18Moon`.
    /// </summary>
    public const string StandardMoveDescription = "Move a card or minion.";
    /// <summary>
    /// Used by `S01..S14` and by the second slot of `A11Justice`, `A13Death`, `A16Tower` and
    /// `A18Moon`.
    /// </summary>
    public const string StandardShrinkDescription = "Shrink a card or minion.";
    /// <summary>
    /// Used as the first slot of `A03Empress`, `A04Emperor`, `A16Tower` and `A17Star`; `A15Devil`
    /// uses `DevilReorientDescription` instead.
    /// </summary>
    public const string StandardReorientDescription = "Reorient a minion.";
    /// <summary>
    /// Action texts tell the player what to drag or click to carry out the matching description. A
    /// newline followed by five spaces, as in the Shrink and Reorient texts, continues the text on
    /// an indented next line. The literal texts in `GetActivationSlotDescriptors` follow the same
    /// pattern. This Create instruction also serves the second slot of `A03Empress` and `A06Lovers`
    /// and both slots of `A14Temperance`.
    /// </summary>
    public const string StandardCreateActionText = "Drag a card or small minion to the board.";
    /// <summary>
    /// Used by `G01..G14`, both slots of `A08Strength` and the second slot of `A19Sun`. `A17Star`
    /// has its own literal that starts with this same sentence and adds a line, so edits here do
    /// not reach it.
    /// </summary>
    public const string StandardGrowActionText = "Drag a card or replacement minion to the board.";
    public const string StandardMoveActionText = "Drag a card or minion to its destination.";
    /// <summary>
    /// Offers two alternatives on separate lines. `A16Tower`'s second slot uses a copy of this text
    /// with a third line appended, written out as a literal rather than built from this constant,
    /// so changes here are not reflected there.
    /// </summary>
    public const string StandardShrinkActionText = "Drag a replacement card or minion to the board,\n     or drag a card or minion to discards.";
    /// <summary>
    /// Paired with both Reorient descriptions: the first slot of `A03Empress`, `A04Emperor`,
    /// `A16Tower` and `A17Star`, and all three `A15Devil` slots.
    /// </summary>
    public const string StandardReorientActionText = "Drag a minion into a new orientation\n     in the same space.";

    /// <summary>
    /// `A15Devil`'s three slots all carry this description with `StandardReorientActionText`,
    /// giving a three-element array that matches the 3 returned by `ExpectedActivationCount` for
    /// that card.
    /// </summary>
    public const string DevilReorientDescription = "Reorient a minion (even an enemy).";

    /// <summary>
    /// Shared by the first slot of `A11Justice` and the second slot of `A12HangedMan`; unlike the
    /// other actions it is carried out by clicking an opponent's minion rather than dragging.
    /// </summary>
    public const string StandardTradeHandsDescription = "Trade hands with an opponent.";
    public const string StandardTradeHandsActionText = "Click on an opponent's minion to trade\n     hands with that opponent.";

    public const string StandardDiscardAndDrawDescription = "Discard and Draw.";

    /// <summary>
    /// Gets the point value of the card - e.g. 1, 2, or 3 points. Returns 0 for invalid cards.
    /// </summary>
    /// <param name="card">The card whose point value should be returned.</param>
    public static int GetPointValue(this Gnostica.Game.Card card)
        => card.Id switch
        {
            Gnostica.Game.CardIdentifier id when id >= Gnostica.Game.CardIdentifier.C01 && id <= Gnostica.Game.CardIdentifier.C10 => 1,
            Gnostica.Game.CardIdentifier id when id >= Gnostica.Game.CardIdentifier.G01 && id <= Gnostica.Game.CardIdentifier.G10 => 1,
            Gnostica.Game.CardIdentifier id when id >= Gnostica.Game.CardIdentifier.M01 && id <= Gnostica.Game.CardIdentifier.M10 => 1,
            Gnostica.Game.CardIdentifier id when id >= Gnostica.Game.CardIdentifier.S01 && id <= Gnostica.Game.CardIdentifier.S10 => 1,

            Gnostica.Game.CardIdentifier id when id >= Gnostica.Game.CardIdentifier.C11 && id <= Gnostica.Game.CardIdentifier.C14 => 2,
            Gnostica.Game.CardIdentifier id when id >= Gnostica.Game.CardIdentifier.G11 && id <= Gnostica.Game.CardIdentifier.G14 => 2,
            Gnostica.Game.CardIdentifier id when id >= Gnostica.Game.CardIdentifier.M11 && id <= Gnostica.Game.CardIdentifier.M14 => 2,
            Gnostica.Game.CardIdentifier id when id >= Gnostica.Game.CardIdentifier.S11 && id <= Gnostica.Game.CardIdentifier.S14 => 2,

            Gnostica.Game.CardIdentifier id when id >= Gnostica.Game.CardIdentifier.A00Fool && id <= Gnostica.Game.CardIdentifier.A21World => 3,

            _ => 0
        };

    /// <summary>
    /// Gets a 'friendlier' name for the given card -- e.g. 'Create' or 'Shrink'.
    /// </summary>
    public static string GetFriendlyCardName(this Gnostica.Game.Card card)
        => card.Id switch
        {
            Gnostica.Game.CardIdentifier id when id >= Gnostica.Game.CardIdentifier.C01 && id <= Gnostica.Game.CardIdentifier.C14 => "Create",
            Gnostica.Game.CardIdentifier id when id >= Gnostica.Game.CardIdentifier.G01 && id <= Gnostica.Game.CardIdentifier.G14 => "Grow",
            Gnostica.Game.CardIdentifier id when id >= Gnostica.Game.CardIdentifier.M01 && id <= Gnostica.Game.CardIdentifier.M14 => "Move",
            Gnostica.Game.CardIdentifier id when id >= Gnostica.Game.CardIdentifier.S01 && id <= Gnostica.Game.CardIdentifier.S14 => "Shrink",
            Gnostica.Game.CardIdentifier.A00Fool => "Fool",
            Gnostica.Game.CardIdentifier.A01Magician => "Magician",
            Gnostica.Game.CardIdentifier.A02HighPriestess => "High Priestess",
            Gnostica.Game.CardIdentifier.A03Empress => "Empress",
            Gnostica.Game.CardIdentifier.A04Emperor => "Emperor",
            Gnostica.Game.CardIdentifier.A05Hierophant => "Hierophant",
            Gnostica.Game.CardIdentifier.A06Lovers => "Lovers",
            Gnostica.Game.CardIdentifier.A07Chariot => "Chariot",
            Gnostica.Game.CardIdentifier.A08Strength => "Strength",
            Gnostica.Game.CardIdentifier.A09Hermit => "Hermit",
            Gnostica.Game.CardIdentifier.A10WheelOfFortune => "Wheel of Fortune",
            Gnostica.Game.CardIdentifier.A11Justice => "Justice",
            Gnostica.Game.CardIdentifier.A12HangedMan => "Hanged Man",
            Gnostica.Game.CardIdentifier.A13Death => "Death",
            Gnostica.Game.CardIdentifier.A14Temperance => "Temperance",
            Gnostica.Game.CardIdentifier.A15Devil => "Devil",
            Gnostica.Game.CardIdentifier.A16Tower => "Tower",
            Gnostica.Game.CardIdentifier.A17Star => "Star",
            Gnostica.Game.CardIdentifier.A18Moon => "Moon",
            Gnostica.Game.CardIdentifier.A19Sun => "Sun",
            Gnostica.Game.CardIdentifier.A20Judgement => "Judgement",
            Gnostica.Game.CardIdentifier.A21World => "World",
            _ => string.Empty,
        };

    /// <summary>
    /// Gets the resource URI for the card's image.
    /// </summary>
    public static string GetCardImageResourcePath(this Gnostica.Game.Card card)
        => card.Id.GetCardImageResourcePath();

    /// <summary>
    /// Gets the resource URI for the card's image.
    /// </summary>
    public static string GetCardImageResourcePath(this Gnostica.Game.CardIdentifier id)
    {
        // Atlas cards are from 0-21 and are stored as i.e. "res://assets/cards/a00_fool.png".
        //   (Note the underscore.)

        var idString = id.ToString().ToLowerInvariant();

        // This range test assumes the Major Arcana ids run contiguously in the enum from A00Fool
        // to A21World. Every switch in this class makes the same contiguous-range assumption
        // (01..10, 11..14, C01..S14), so reordering the enum changes points,
        // names and paths.
        if (id >= Gnostica.Game.CardIdentifier.A00Fool && id <= Gnostica.Game.CardIdentifier.A21World)
        {
            // Only major identifiers get an underscore after their three-character prefix:
            // `A18Moon` lowercases to "a18moon" and becomes "a18" + "_" + "moon" = "a18_moon".
            // Minor identifiers skip this step and keep the lowercased name, e.g. `S14` stays
            // "s14".
            idString = idString[..3] + "_" + idString[3..];
        }

        return $"res://assets/cards/{idString}.png";
    }

    /// <summary>
    /// Gets the expected number of activation slots for the card. (For nearly all cards it's 1.)
    /// Useful for validating cards loaded from JSON, where the raw data may not be complete.
    /// </summary>
    public static int ExpectedActivationCount(this Gnostica.Game.Card card) => card.Id switch
    {
        // Standard Minor Arcana
        Gnostica.Game.CardIdentifier id when id >= Gnostica.Game.CardIdentifier.C01 && id <= Gnostica.Game.CardIdentifier.S14 => 1,

        // Major Arcana
        Gnostica.Game.CardIdentifier.A00Fool => 2,
        Gnostica.Game.CardIdentifier.A01Magician => 1,
        Gnostica.Game.CardIdentifier.A02HighPriestess => 2,
        Gnostica.Game.CardIdentifier.A03Empress => 2,
        Gnostica.Game.CardIdentifier.A04Emperor => 2,
        Gnostica.Game.CardIdentifier.A05Hierophant => 1,
        Gnostica.Game.CardIdentifier.A06Lovers => 2,
        Gnostica.Game.CardIdentifier.A07Chariot => 2,
        Gnostica.Game.CardIdentifier.A08Strength => 2,
        Gnostica.Game.CardIdentifier.A09Hermit => 1,
        Gnostica.Game.CardIdentifier.A10WheelOfFortune => 1,
        Gnostica.Game.CardIdentifier.A11Justice => 2,
        Gnostica.Game.CardIdentifier.A12HangedMan => 2,
        Gnostica.Game.CardIdentifier.A13Death => 2,
        Gnostica.Game.CardIdentifier.A14Temperance => 2,
        Gnostica.Game.CardIdentifier.A15Devil => 3,
        Gnostica.Game.CardIdentifier.A16Tower => 2,
        Gnostica.Game.CardIdentifier.A17Star => 2,
        Gnostica.Game.CardIdentifier.A18Moon => 2,
        Gnostica.Game.CardIdentifier.A19Sun => 2,
        Gnostica.Game.CardIdentifier.A20Judgement => 1,
        Gnostica.Game.CardIdentifier.A21World => 1,
        _ => 1,
    };

    /// <summary>
    /// Sorts cards by how their activation is handled. `A00Fool` and `A21World` get
    /// `NestedCardActivation`, `A01Magician` gets `DisambiguatedCard`, and every other identifier,
    /// including all minor cards, `A02HighPriestess` and unknown values, gets `SimpleCard`. Fool,
    /// Magician, World and High Priestess all return an empty array from
    /// `GetActivationSlotDescriptors`, yet `ExpectedActivationCount` gives them 2, 1, 1 and 2. For
    /// these cards the descriptor count cannot stand in for the slot count.
    /// </summary>
    public static CardActivationCategory GetActivationCategory(this Gnostica.Game.Card card) => card.Id switch
    {
        Gnostica.Game.CardIdentifier.A00Fool => CardActivationCategory.NestedCardActivation,
        Gnostica.Game.CardIdentifier.A01Magician => CardActivationCategory.DisambiguatedCard,
        Gnostica.Game.CardIdentifier.A21World => CardActivationCategory.NestedCardActivation,
        _ => CardActivationCategory.SimpleCard,
    };

    /// <summary>
    /// Gets a description for each card activation slot -- e.g. for use in the
    ///   card details ("Card Inspector") dialog.
    /// </summary>
    public static ImmutableArray<ActivationSlotDescriptor> GetActivationSlotDescriptors(this Gnostica.Game.Card card) => card.Id switch
    {
        // Minor basics
        Gnostica.Game.CardIdentifier id when id >=
            Gnostica.Game.CardIdentifier.C01 &&
            id <= Gnostica.Game.CardIdentifier.C14 => ImmutableArray.Create(new ActivationSlotDescriptor(StandardCreateDescription, StandardCreateActionText)),

        Gnostica.Game.CardIdentifier id when id >= Gnostica.Game.CardIdentifier.G01 &&
            id <= Gnostica.Game.CardIdentifier.G14 => ImmutableArray.Create(new ActivationSlotDescriptor(StandardGrowDescription, StandardGrowActionText)),

        Gnostica.Game.CardIdentifier id when id >= Gnostica.Game.CardIdentifier.M01 &&
            id <= Gnostica.Game.CardIdentifier.M14 => ImmutableArray.Create(new ActivationSlotDescriptor(StandardMoveDescription, StandardMoveActionText)),

        Gnostica.Game.CardIdentifier id when id >= Gnostica.Game.CardIdentifier.S01 &&
            id <= Gnostica.Game.CardIdentifier.S14 => ImmutableArray.Create(new ActivationSlotDescriptor(StandardShrinkDescription, StandardShrinkActionText)),

        // Major arcana, i.e. the rest
        Gnostica.Game.CardIdentifier.A05Hierophant => [new ActivationSlotDescriptor("Convert an enemy minion.", "Drag a replacement minion to the board.")],
        Gnostica.Game.CardIdentifier.A09Hermit => [new ActivationSlotDescriptor("Teleport target card or minion to an empty space.", "Drag the card or minion to an empty space.")],
        Gnostica.Game.CardIdentifier.A10WheelOfFortune => [new ActivationSlotDescriptor("Create a 1-point card or small minion.\n     May also create the top card of the deck.", "Drag a card or small minion to the board.\n     Or click the top card of the deck.")],
        Gnostica.Game.CardIdentifier.A20Judgement => [new ActivationSlotDescriptor("Draw cards from the discard pile\n     (based on minion size).", "Click cards from the discard pile to draw them.")],

        Gnostica.Game.CardIdentifier.A03Empress => [new ActivationSlotDescriptor(StandardReorientDescription, StandardReorientActionText), new ActivationSlotDescriptor("Create a 1-point card or small minion.\n     (May ignore 3 piece limit)", StandardCreateActionText)],
        Gnostica.Game.CardIdentifier.A04Emperor => [new ActivationSlotDescriptor(StandardReorientDescription, StandardReorientActionText), new ActivationSlotDescriptor("Move a card or minion.\n     (May ignore 3 piece limit)", StandardMoveActionText)],
        Gnostica.Game.CardIdentifier.A06Lovers => [new ActivationSlotDescriptor(StandardMoveDescription, StandardMoveActionText), new ActivationSlotDescriptor(StandardCreateDescription, StandardCreateActionText)],
        Gnostica.Game.CardIdentifier.A07Chariot => [new ActivationSlotDescriptor(StandardMoveDescription, StandardMoveActionText), new ActivationSlotDescriptor(StandardMoveDescription, StandardMoveActionText)],
        Gnostica.Game.CardIdentifier.A08Strength => [new ActivationSlotDescriptor("Grow a card or minon up to 2 sizes.", StandardGrowActionText), new ActivationSlotDescriptor(StandardGrowDescription, StandardGrowActionText)],
        Gnostica.Game.CardIdentifier.A11Justice => [new ActivationSlotDescriptor(StandardTradeHandsDescription, StandardTradeHandsActionText), new ActivationSlotDescriptor(StandardShrinkDescription, StandardShrinkActionText)],
        Gnostica.Game.CardIdentifier.A12HangedMan => [new ActivationSlotDescriptor(StandardMoveDescription, StandardMoveActionText), new ActivationSlotDescriptor(StandardTradeHandsDescription, StandardTradeHandsActionText)],
        Gnostica.Game.CardIdentifier.A13Death => [new ActivationSlotDescriptor("Shink a card or minon (may double shrink).", StandardShrinkActionText), new ActivationSlotDescriptor(StandardShrinkDescription, StandardShrinkActionText)],
        Gnostica.Game.CardIdentifier.A14Temperance => [new ActivationSlotDescriptor(StandardCreateDescription, StandardCreateActionText), new ActivationSlotDescriptor(StandardCreateDescription, StandardCreateActionText)],
        Gnostica.Game.CardIdentifier.A16Tower => [new ActivationSlotDescriptor(StandardReorientDescription, StandardReorientActionText), new ActivationSlotDescriptor(StandardShrinkDescription, "Drag a replacement card or minion to the board,\n     or drag a card or minion to discards.\n     (replacement card may be chosen from discards)")],
        Gnostica.Game.CardIdentifier.A17Star => [new ActivationSlotDescriptor(StandardReorientDescription, StandardReorientActionText), new ActivationSlotDescriptor(StandardGrowDescription, "Drag a card or replacement minion to the board.\n     (new territory may be chosen from discards)")],
        Gnostica.Game.CardIdentifier.A18Moon => [new ActivationSlotDescriptor(StandardMoveDescription, StandardMoveActionText), new ActivationSlotDescriptor(StandardShrinkDescription, StandardShrinkActionText)],
        Gnostica.Game.CardIdentifier.A19Sun => [new ActivationSlotDescriptor("Create a 1-point or two point card\n     or small or medium minion.", "Drag a card or minion to the board."), new ActivationSlotDescriptor(StandardGrowDescription, StandardGrowActionText)],
        Gnostica.Game.CardIdentifier.A15Devil => [new ActivationSlotDescriptor(DevilReorientDescription, StandardReorientActionText), new ActivationSlotDescriptor(DevilReorientDescription, StandardReorientActionText), new ActivationSlotDescriptor(DevilReorientDescription, StandardReorientActionText)],
        Gnostica.Game.CardIdentifier.A00Fool => [],
        Gnostica.Game.CardIdentifier.A01Magician => [],
        Gnostica.Game.CardIdentifier.A02HighPriestess => [],
        Gnostica.Game.CardIdentifier.A21World => [],
        _ => [],
    };
}
