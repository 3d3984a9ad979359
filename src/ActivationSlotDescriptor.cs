namespace Gnostica.Client;

/// <summary>
/// Contains the player-facing description and related action text for 
/// an "activation slot" in a card. Most cards have only one activation
/// slot, some have two, and some (e.g. the Devil card), have more.
/// </summary>
/// <param name="Description">Text describing the action the activation slot.</param>
/// <param name="ActionSubText">Text describing the required action (e.g. the required
///   move or move target).</param>
public sealed record ActivationSlotDescriptor(string Description, string ActionSubText);
