/*
 * Finds the on-screen minion whose owner and ordinal match the activation's target, moves it under
 * the node for the destination board space, gives it the new orientation and tweens it over 0.5 s
 * to the drop-zone position for that orientation. Once the tween finishes it plays the table sound
 * and waits for the destination space to re-lay out its minions.
 */
using Gnostica.Client.Components.Minion;
using Gnostica.Game;
using Godot;
using System;
using System.Linq;
using System.Threading.Tasks;
using Minion = Gnostica.Client.Components.Minion.Minion;
using Wasteland = Gnostica.Client.Components.Wasteland.Wasteland;

namespace Gnostica.Client.Screens.Tabletop.MinionActivationAnimations;

public class MoveMinionAnimation : IMinionActivationAnimation
{
    public async Task Animate(Tabletop tabletop, Player player, MinionActivation activation, Card activatedCard)
    {
        // Move the minion to its new position on the board space.
        Minion minionToMove = tabletop.GetTree().GetNodesInGroup(NodeGroupNames.Minions).Cast<Minion>()
            .First(m => m.Ordinal == activation.TargetMinion.Id.Ordinal && m.OwnerId.Equals(activation.TargetMinion.Id.OwnerId));
        
        Node2D destinationBoardSpaceNode = tabletop.GetBoardSpaceNode(activation.DestinationBoardSpace);
        // Reparent keeps the global transform by default, so the minion stays where it was on
        // screen and the tween below starts from there.
        minionToMove.Reparent(destinationBoardSpaceNode);

        minionToMove.Orientation = activation.TargetMinion.Orientation;
        
        // Animate the activated minion moving to the position for its new orientation.
        Vector2 targetPosition = DropZone.PositionForOrientation[minionToMove.Orientation];
        PropertyTweener? tween = tabletop.CreateTween()
            .SetTrans(Tween.TransitionType.Cubic)
            .TweenProperty(minionToMove, "position", targetPosition, 0.5);
        
        await tabletop.ToSignal(tween, Tween.SignalName.Finished);
        
        minionToMove.PlayTableSfx();
        // The cast requires the destination board-space node to implement IBoardSpaceNode.
        await ((IBoardSpaceNode)destinationBoardSpaceNode).UpdateMinionLayout();
    }
}
