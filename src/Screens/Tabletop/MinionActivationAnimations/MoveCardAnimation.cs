using Gnostica.Game;
using Godot;
using System.Linq;
using System.Threading.Tasks;
using Card = Gnostica.Client.Components.Card;
using DropZone = Gnostica.Client.Components.Minion.DropZone;
using Minion = Gnostica.Client.Components.Minion;
using Wasteland = Gnostica.Client.Components.Wasteland;

namespace Gnostica.Client.Screens.Tabletop.MinionActivationAnimations;

/// <summary>
/// Animates a card sliding from the space its activated minion points at onto a wasteland, leaving
/// a new wasteland behind and carrying minions across both swaps.
/// </summary>
public class MoveCardAnimation : IMinionActivationAnimation
{
    public async Task Animate(Tabletop tabletop, Player player, MinionActivation activation, Game.Card activatedCard)
    {
        // Get a reference to the board space the minion is pointing to *before* the activation is applied.
        BoardSpace sourceBoardSpace = activation.GetBoardSpacePointedToByActivatedMinion();
        
        // Find the Wasteland we're traveling to.
        Wasteland.Wasteland? outgoingWasteland = tabletop.GetBoardSpaceNode(activation.DestinationBoardSpace) as Wasteland.Wasteland;
        // Renamed first so the card can take the name this wasteland held; a null cast here
        // throws, so the destination must be a wasteland.
        outgoingWasteland!.Name = "__discarding";

        // Grab the card that is the target of the minion activation.
        Card.Card? cardToAnimate = tabletop.GetBoardSpaceNode(sourceBoardSpace) as Card.Card;
        // The card takes the destination's node name while still at its old position, so lookups
        // by name find it at its new space.
        cardToAnimate!.Name = activation.DestinationBoardSpace.GetNodeName();
        
        // Take the place of the card on the board with a new Wasteland.
        Wasteland.Wasteland landingWasteland = tabletop.PlaceWastelandOnBoard(sourceBoardSpace);
        
        // Move any minions currently on the card to the new Wasteland.
        foreach (Minion.Minion sourceMinion in cardToAnimate.GetChildren(false).OfType<Minion.Minion>())
        {
            // Keeps the global transform while reparenting, then snaps each minion to the slot for
            // its orientation on the new parent.
            sourceMinion.Reparent(landingWasteland, true);
            sourceMinion.Position = DropZone.PositionForOrientation[sourceMinion.Orientation];
        }

        // Compute the final position of the target card.
        Vector2 destinationNodePosition = Tabletop.ComputeBoardSpacePosition(activation.DestinationBoardSpace);
        
        // Animate the card to the destination.
        Tween? tween = tabletop.CreateTween();
        // The transition set here applies to the tweener added next; the 0.5 second slide is
        // awaited before minions move.
        tween.SetTrans(Tween.TransitionType.Cubic);
        tween.TweenProperty(cardToAnimate, "position", destinationNodePosition, 0.5);
        await tween.ToSignal(tween, Tween.SignalName.Finished);

        // After the animation has been completed, move any minions currently on the wasteland to the target card.
        foreach (Minion.Minion minion in outgoingWasteland.GetChildren(false).OfType<Minion.Minion>())
        {
            // Minions on the destination jump onto the card only after it arrives, so they never
            // sit on a card that is still moving.
            minion.Reparent(cardToAnimate, true);
            minion.Position = DropZone.PositionForOrientation[minion.Orientation];
        }

        // Finally, clear the wasteland from the board.
        outgoingWasteland.QueueFree();
    }
}
