/*
 * Flies another player's minion from that player's panel icon to its slot on a board space. A new
 * minion node is built from the replacement minion, or the target minion if there is none, and
 * moved across the HUD layer. It is then reparented into the board-space node, a sound plays, and
 * the space lays out its minions again.
 */
using System.Linq;
using System.Threading.Tasks;
using Gnostica.Client;
using Gnostica.Client.Components;
using Gnostica.Client.Components.Minion;
using Gnostica.Game;
using Godot;

namespace Gnostica.Client.Screens.Tabletop.MinionActivationAnimations;

public class CreateOtherPlayerMinionAnimation : IMinionActivationAnimation
{
    public async Task Animate(Tabletop tabletop, Gnostica.Game.Player player, Gnostica.Game.MinionActivation activation, Gnostica.Game.Card activatedCard)
    {
        var minionModel = activation.ReplacementMinion ?? activation.TargetMinion;
        // Finds the board space by node name in the BoardSpaces group; First throws when no node
        // matches.
        var destinationBoardSpaceObject = tabletop.GetTree().GetNodesInGroup(NodeGroupNames.BoardSpaces).First(
        bs => bs.Name.Equals(activation.DestinationBoardSpace.GetNodeName())) as Godot.Node2D;
        // Applies the space's canvas transform to the orientation's drop-zone offset. The tween
        // then ends where the minion sits once it is given the same local offset after
        // reparenting.
        var targetPosition = destinationBoardSpaceObject.GetGlobalTransformWithCanvas() * DropZone.PositionForOrientation[minionModel.Orientation];

        var minion = tabletop.InstantiateMinion(minionModel);
        tabletop.HudLayer.AddChild(minion);
        minion.Position = tabletop.OtherPlayers.GetNode<OtherPlayer>(player.Id).GetMinionIconGlobalPosition(minionModel.Size);

        Tween t = tabletop.CreateTween();
        t.SetTrans(Tween.TransitionType.Cubic);
        t.TweenProperty(minion, PropertyNodePaths.Position, targetPosition, 0.5f);
        await tabletop.ToSignal(t, Tween.SignalName.Finished);
        minion.Reparent(destinationBoardSpaceObject, keepGlobalTransform: true);
        minion.Position = DropZone.PositionForOrientation[minionModel.Orientation];

        var boardSpaceNode = destinationBoardSpaceObject as IBoardSpaceNode;
        minion.PlayTableSfx();
        
        // Awaiting the layout means this animation's task completes only after the minions on the
        // space are rearranged.
        await boardSpaceNode.UpdateMinionLayout();
    }
}
