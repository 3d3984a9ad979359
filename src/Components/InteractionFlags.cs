using System;

namespace Gnostica.Client.Components;

/// <summary>What the player may do with a card or minion right now.</summary>
[Flags]
public enum InteractionFlags
{
    None = 0,
    /// <summary>The piece can be picked up and dragged.</summary>
    Drag = 1,
    /// <summary>The piece can be clicked once; the flag is cleared by the click.</summary>
    Click = 2,
    /// <summary>The piece glows in the activating player's colour.</summary>
    Activated = 4,
}
