/*
 * Sends the card on a board space to the discard pile and leaves a wasteland under its minions.
 * The card is first renamed and taken out of the BoardSpaces group. Next, an existing wasteland on
 * the space is reused or a new one is placed. The card's minions move onto the wasteland before
 * the card slides to the discard, where a model card with the same id is added.
 */
using System.Linq;
using System.Threading.Tasks;
using Gnostica.Client.Components;
using Gnostica.Client.Components.Card;
using Gnostica.Client.Components.Minion;
using Gnostica.Client.Components.Wasteland;
using Gnostica.Game;
using Godot;

using Card = Gnostica.Client.Components.Card.Card;
using Minion = Gnostica.Client.Components.Minion.Minion;

namespace Gnostica.Client.Screens.Tabletop.MinionActivationAnimations;

public class DiscardCardFromBoardAndReplaceWithWastelandAnimation : IMinionActivationAnimation
{
    public async Task Animate(Tabletop tabletop, Gnostica.Game.Player player, Gnostica.Game.MinionActivation activation, Gnostica.Game.Card activatedCard)
    {
        // grab the card and detach it from the board space
        var cardToDiscard = tabletop.GetTree().GetNodesInGroup(NodeGroupNames.BoardSpaces).First(
            bs => bs.Name.Equals(activation.DestinationBoardSpace.GetNodeName())) as Card;
        // Renamed so that it no longer matches the board-space node name while it leaves.
        cardToDiscard.Name = "__discarding";

        // Out of the group, the card is no longer found by BoardSpaces lookups like the one above.
        cardToDiscard.RemoveFromGroup(NodeGroupNames.BoardSpaces);

        // add the wasteland, move the minions under the wasteland
        Gnostica.Client.Components.Wasteland.Wasteland wasteland = tabletop.GetBoardSpaceNode(activation.DestinationBoardSpace) as Gnostica.Client.Components.Wasteland.Wasteland;
        // A new wasteland is placed only when the space does not already hold one.
        if(wasteland is null)
        {
            wasteland = tabletop.PlaceWastelandOnBoard(activation.DestinationBoardSpace);
        }

        var children = cardToDiscard.GetChildren(includeInternal: false);
        foreach(var minion in children.OfType<Minion>())
        {
            minion.Reparent(wasteland);
            // Whatever position Reparent kept is replaced with the orientation's drop-zone offset
            // under the wasteland.
            minion.Position = Components.Minion.DropZone.PositionForOrientation[minion.Orientation];
        }

        // animate movement of the card from the board space to the discard
        var t = tabletop.CreateTween().SetTrans(Tween.TransitionType.Cubic);
        t.TweenProperty(cardToDiscard, PropertyNodePaths.GlobalPosition, tabletop.Discard.GlobalPosition, 0.5f);
        await tabletop.ToSignal(t, Tween.SignalName.Finished);

        // The discard pile gets a new model card that carries only the discarded card's id.
        tabletop.Discard.AddCard(new Gnostica.Game.Card() { Id = cardToDiscard.CardId });
        cardToDiscard.WasDiscarded();
    }
}
