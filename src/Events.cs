using System;
using System.Collections.Generic;

using Gnostica.Client.Components.Card;
using Gnostica.Client.Components.Minion;

using Gnostica.Game;
using Gnostica.Game.Hub;

namespace Gnostica.Client;

/// <summary>
/// All event-arg properties are settable and nullable, so handlers must null-check them. EventBus
/// passes the same instance to every subscriber, so a change made by one handler is seen by the
/// later ones.
/// </summary>
public class GameReferenceEventArgs : EventArgs
{
    public GameReference? GameReference { get; set; }
}

public class GameReferenceListEventArgs : EventArgs
{
    public IEnumerable<GameReference>? GameReferenceList { get; set; }
}

public class CardEventArgs : EventArgs
{
    public Components.Card.Card? Card { get; set; }
}

public class CardDroppedEventArgs : CardEventArgs
{
    /// <summary>
    /// The Control onto which the card was dropped.
    /// </summary>
    public ICardDropTarget? DropTarget { get; set; }
}

public class MinionEventArgs : EventArgs
{
    public Components.Minion.Minion? Minion { get; set; }
}

public class MinionDroppedEventArgs : MinionEventArgs
{
    /// <summary>
    /// The orientation of the Minion as it *started* the drag.
    /// </summary>
    public MinionOrientation OriginOrientation { get; set; }

    /// <summary>
    /// The space on which the Minion was located as it *started* the drag.
    /// </summary>
    public BoardSpace? OriginBoardSpace { get; set; }
    public IMinionDropTarget? DropTarget { get; set; }
}

public class ScreenEffectEventArgs : EventArgs
{
    public ScreenEffectType ScreenEffect { get; set; }
}

public class MagicianActionDisambiguationEventArgs : EventArgs
{
    public MinionActionType ActionType { get; init; }
}
