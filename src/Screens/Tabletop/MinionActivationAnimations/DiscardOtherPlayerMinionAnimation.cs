/*
 * Sends another player's minion from the board back to its owner's panel icon and frees it there.
 * The instance method finds the minion node from the activation. The static overload does the
 * move, so it can also take a minion node found some other way.
 */
using System.Linq;
using System.Threading.Tasks;
using Gnostica.Client.Components;
using Gnostica.Client.Components.Card;
using Gnostica.Client.Components.Minion;
using Gnostica.Game;
using Godot;

using Minion = Gnostica.Client.Components.Minion.Minion;

namespace Gnostica.Client.Screens.Tabletop.MinionActivationAnimations;

public class DiscardOtherPlayerMinionAnimation : IMinionActivationAnimation
{
    public Task Animate(Tabletop tabletop, Gnostica.Game.Player player, Gnostica.Game.MinionActivation activation, Gnostica.Game.Card activatedCard)
    {
        // Cast throws if any node in the Minions group is not a Minion. The match needs both the
        // ordinal and the owner id, and First throws when nothing matches.
        var minion = tabletop.GetTree().GetNodesInGroup(NodeGroupNames.Minions).Cast<Minion>().First(
            m => m.Ordinal == activation.TargetMinion.Id.Ordinal && m.OwnerId.Equals(activation.TargetMinion.Id.OwnerId));
        return DiscardOtherPlayerMinionAnimation.Animate(tabletop, player, minion);
    }

    public static async Task Animate(Tabletop tabletop, Gnostica.Game.Player player, Minion minion)
    {
        var targetPosition = tabletop.GetOtherPlayerPanel(minion.OwnerId).GetMinionIconGlobalPosition(minion.Size);

        // The canvas-space position is read before reparenting. It is then set as Position under
        // the HUD layer, so the minion starts where it was drawn on screen.
        var globalPosition = minion.GetGlobalTransformWithCanvas() * Vector2.Zero;
        minion.Reparent(tabletop.HudLayer, keepGlobalTransform: true);
        minion.Position = globalPosition;

        var t = tabletop.CreateTween().SetTrans(Tween.TransitionType.Cubic);
        t.TweenProperty(minion, PropertyNodePaths.Position, targetPosition, 0.5f);
        await tabletop.ToSignal(t, Tween.SignalName.Finished);
        // Freed only after the tween finishes, when it reaches the icon.
        minion.QueueFree();
    }
}
