/*
 * Moves one of the acting player's own minions from the stash to its slot on a board space. The
 * stash minion is found by the size and ordinal of the replacement minion, or the target minion if
 * there is none. It turns to its final orientation, tweens its GlobalPosition, and is reparented
 * with the local drop-zone offset. It then plays a sound, and the space's minion layout is
 * awaited.
 */
using System.Linq;
using System.Threading.Tasks;
using Gnostica.Client;
using Gnostica.Client.Components;
using Gnostica.Client.Components.Minion;
using Gnostica.Game;
using Godot;

namespace Gnostica.Client.Screens.Tabletop.MinionActivationAnimations;

public class CreateOwnMinionAnimation : IMinionActivationAnimation
{
    public async Task Animate(Tabletop tabletop, Gnostica.Game.Player player, Gnostica.Game.MinionActivation activation, Gnostica.Game.Card activatedCard)
    {
        var minion = activation.ReplacementMinion ?? activation.TargetMinion;
        var minionToPlace = tabletop.FindMinionInStash(minion.Size, minion.Id.Ordinal);
        var destinationBoardSpaceObject = tabletop.GetTree().GetNodesInGroup(NodeGroupNames.BoardSpaces).First(
        bs => bs.Name.Equals(activation.DestinationBoardSpace.GetNodeName())) as Godot.Node2D;
        // The target is in global coordinates because the tween drives GlobalPosition while the
        // minion is still under the stash.
        var targetPosition = destinationBoardSpaceObject.GlobalPosition + DropZone.PositionForOrientation[minion.Orientation];
        // Orientation is set before the move, so the minion already faces its final way in flight.
        minionToPlace.Orientation = minion.Orientation;

        Tween t = tabletop.CreateTween().SetTrans(Tween.TransitionType.Cubic);
        t.TweenProperty(minionToPlace, PropertyNodePaths.GlobalPosition, targetPosition, 0.5f);
        await tabletop.ToSignal(t, Tween.SignalName.Finished);
        minionToPlace.Reparent(destinationBoardSpaceObject, keepGlobalTransform: true);
        minionToPlace.Position = DropZone.PositionForOrientation[minion.Orientation];

        var boardSpaceNode = destinationBoardSpaceObject as IBoardSpaceNode;
        minionToPlace.PlayTableSfx();

        await boardSpaceNode.UpdateMinionLayout();
    }
}
