namespace Gnostica.Client.Screens.Tabletop.TurnStates;

/// <summary>Where a discard-and-draw turn stands: choosing the cards to discard, then drawing.</summary>
internal enum DiscardAndDrawSubstate
{
    Discard,
    Draw,
}
