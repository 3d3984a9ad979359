namespace Gnostica.Client;

/// <summary>
/// How a card's activation is played out (see <see cref="CardExtensions.GetActivationCategory"/>).
/// </summary>
public enum CardActivationCategory
{
    /// <summary>The card's own activation slots are resolved one after another.</summary>
    SimpleCard,
    /// <summary>The card activates another card (Fool, World).</summary>
    NestedCardActivation,
    /// <summary>The player first chooses which action the card performs (Magician).</summary>
    DisambiguatedCard,
}
