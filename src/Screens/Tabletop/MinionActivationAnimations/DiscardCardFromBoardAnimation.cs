/*
 * Slides the card on an activation's destination space to the discard pile, records its id there,
 * and calls WasDiscarded. Unlike the wasteland variant, it does not take the card out of the
 * BoardSpaces group and does not move any minions.
 */
using System.Linq;
using System.Threading.Tasks;
using Gnostica.Client.Components;
using Gnostica.Client.Components.Card;
using Gnostica.Game;
using Godot;

using Card = Gnostica.Client.Components.Card.Card;

namespace Gnostica.Client.Screens.Tabletop.MinionActivationAnimations;

public class DiscardCardFromBoardAnimation : IMinionActivationAnimation
{
    public async Task Animate(Tabletop tabletop, Gnostica.Game.Player player, Gnostica.Game.MinionActivation activation, Gnostica.Game.Card activatedCard)
    {
        // grab the card on the board space
        var cardToDiscard = tabletop.GetTree().GetNodesInGroup(NodeGroupNames.BoardSpaces).First(
            bs => bs.Name.Equals(activation.DestinationBoardSpace.GetNodeName())) as Card;
        // Renamed so it no longer matches its board-space name during the tween.
        cardToDiscard.Name = "__discarding";

        // animate movement of the card from the board space to the discard
        var t = tabletop.CreateTween().SetTrans(Tween.TransitionType.Cubic);
        // Only the global position is tweened; scale and rotation stay as they were.
        t.TweenProperty(cardToDiscard, PropertyNodePaths.GlobalPosition, tabletop.Discard.GlobalPosition, 0.5f);
        await tabletop.ToSignal(t, Tween.SignalName.Finished);

        tabletop.Discard.AddCard(new Gnostica.Game.Card() { Id = cardToDiscard.CardId });
        cardToDiscard.WasDiscarded();
    }
}
