/*
 * Looks up the on-screen minion by owner and ordinal, sets its new orientation and tweens it
 * within its current parent to the drop-zone position for that orientation. After the 0.5 s tween
 * it plays the table sound and asks the board space that holds it to re-lay out its minions.
 */
using Gnostica.Client.Components.Minion;
using Gnostica.Game;
using Godot;
using System.Linq;
using System.Threading.Tasks;
using Minion = Gnostica.Client.Components.Minion.Minion;

namespace Gnostica.Client.Screens.Tabletop.MinionActivationAnimations;

public class ReorientMinionAnimation : IMinionActivationAnimation
{
    public async Task Animate(Tabletop tabletop, Player player, MinionActivation activation, Card activatedCard)
    {
        // Set the minion's new orientation; it is moved to the matching position below.
        Minion minionOnScreen = tabletop.GetTree().GetNodesInGroup(NodeGroupNames.Minions).Cast<Minion>()
            .First(m => m.Ordinal == activation.TargetMinion.Id.Ordinal && m.OwnerId.Equals(activation.TargetMinion.Id.OwnerId));
        // The tween target below is read from the same activation orientation, so the node's
        // orientation and the position it ends at agree.
        minionOnScreen.Orientation = activation.TargetMinion.Orientation;
        
        // Animate the activated minion spinning from its old orientation to its new orientation.
        Tween? tween = tabletop.CreateTween();
        tween.SetTrans(Tween.TransitionType.Cubic);
        tween.TweenProperty(minionOnScreen, "position", DropZone.PositionForOrientation[activation.TargetMinion.Orientation], 0.5);

        await tabletop.ToSignal(tween, Tween.SignalName.Finished);
        
        // The minion's parent is expected to be a board-space node; the as cast gives null
        // otherwise.
        IBoardSpaceNode boardSpaceNode = minionOnScreen.GetParent<Node2D>() as IBoardSpaceNode;

        minionOnScreen.PlayTableSfx();
        await boardSpaceNode.UpdateMinionLayout();
    }
}
