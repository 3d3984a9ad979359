using System;

using Godot;

using Gnostica.Client.Components.Card;
using Gnostica.Client.Components.Minion;

using Gnostica.Game;
using Gnostica.Game.Hub;

namespace Gnostica.Client;

/// <summary>
/// The EventBus is a static entry point for raising application-wide events.
///
/// Lots of discussion and rationale here:
/// https://gameprogrammingpatterns.com/event-queue.html
/// https://gameprogrammingpatterns.com/observer.html
/// http://wiki.c2.com/?ObserverPattern
///
/// It's tailored to Gnostica's scenario wherein there is a single, global, event triggering
/// scenario. That is, parent Controls neither know, nor care, about their direct children who
/// are interested in game-level events. For example, the Game class doesn't care
/// about each Card Component instance, and vice-versa.
///
/// Using a global event bus removes the need for maintaining hookups to each of those
/// direct children. Alternatively, we could have pushed events down the tree quite
/// easily, but as the tree become deeper (and if game Components choose to contain other
/// game components), the manual hookup mechanism starts to get cumbersome. Extending the
/// event-passing down the tree remains a possibility if/when needed, though.
///
/// Most popular game development styles are tacit acknowledgements of the same issue,
/// e.g. URP/ECS, Unity Bolt, and Unreal Slate.
/// </summary>
public static class EventBus
{
    #region Card Drag

    /// <summary>
    /// Every Broadcast method raises its event with a null sender, so handlers must take the source
    /// from the event args. Handlers run synchronously in subscription order on the broadcaster's
    /// thread, and an exception in one skips the rest and propagates to the caller. Because these
    /// events are static, a subscriber stays referenced until it unsubscribes, so a Godot node must
    /// detach its handlers before it is freed.
    /// </summary>
    public static event EventHandler<CardEventArgs>? CardDragStarted;
    public static void BroadcastCardDragStarted(CardEventArgs e)
        => CardDragStarted?.Invoke(null, e);

    public static event EventHandler<CardEventArgs>? CardDragEnded;
    public static void BroadcastCardDragEnded(CardEventArgs e)
        => CardDragEnded?.Invoke(null, e);
    #endregion

    #region Card Click

    public static event EventHandler<CardEventArgs>? CardClicked;
    public static void BroadcastCardClicked(CardEventArgs e)
        => CardClicked?.Invoke(null, e);
    #endregion

    #region Card Drop

    public static event EventHandler<CardDroppedEventArgs>? CardDropped;
    public static void BroadcastCardDropped(CardDroppedEventArgs e)
        => CardDropped?.Invoke(null, e);
    #endregion

    #region Card Hover

    public static event EventHandler<CardEventArgs>? CardHoverStarted;
    public static void BroadcastCardHoverStarted(CardEventArgs e)
        => CardHoverStarted?.Invoke(null, e);

    public static event EventHandler<CardEventArgs>? CardHoverEnded;
    public static void BroadcastCardHoverEnded(CardEventArgs e)
        => CardHoverEnded?.Invoke(null, e);
    #endregion Card Hover

    #region Minion Drag

    public static event EventHandler<MinionEventArgs>? MinionDragStarted;
    public static void BroadcastMinionDragStarted(MinionEventArgs e)
        => MinionDragStarted?.Invoke(null, e);

    public static event EventHandler<MinionEventArgs>? MinionDragEnded;
    public static void BroadcastMinionDragEnded(MinionEventArgs e)
        => MinionDragEnded?.Invoke(null, e);
    #endregion

    #region Minion Click

    public static event EventHandler<MinionEventArgs>? MinionClicked;
    public static void BroadcastMinionClicked(MinionEventArgs e)
        => MinionClicked?.Invoke(null, e);
    #endregion

    #region Minion Drop

    public static event EventHandler<MinionDroppedEventArgs>? MinionDropped;
    public static void BroadcastMinionDropped(MinionDroppedEventArgs e)
        => MinionDropped?.Invoke(null, e);
    #endregion

    #region Minion Hover

    public static event EventHandler<MinionEventArgs>? MinionHoverStarted;
    public static void BroadcastMinionHoverStarted(MinionEventArgs e)
        => MinionHoverStarted?.Invoke(null, e);

    public static event EventHandler<MinionEventArgs>? MinionHoverEnded;
    public static void BroadcastMinionHoverEnded(MinionEventArgs e)
        => MinionHoverEnded?.Invoke(null, e);
    #endregion

    #region Screen Effect

    /// <summary>
    /// Only the new effect type is carried, with no previous value, so subscribers must track their
    /// own state.
    /// </summary>
    public static event EventHandler<ScreenEffectEventArgs>? ScreenEffectChanged;
    public static void BroadcastScreenEffectChanged(ScreenEffectEventArgs e)
        => ScreenEffectChanged?.Invoke(null, e);
    #endregion

    #region Music

    /// <summary>
    /// Called to notify subscribers that music options have been changed. Subscribers (usually game Nodes
    /// with the MusicPlayer component), should use the new choices.
    /// </summary>
    public static event EventHandler? MusicOptionsChanged;

    /// <summary>
    /// Sends EventArgs.Empty, so subscribers must read the current music options themselves instead
    /// of receiving them in the event.
    /// </summary>
    public static void BroadcastMusicOptionsChanged() => MusicOptionsChanged?.Invoke(null, EventArgs.Empty);

    #endregion
}
