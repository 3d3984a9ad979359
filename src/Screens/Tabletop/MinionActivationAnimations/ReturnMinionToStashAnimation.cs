/*
 * Flies a minion node to the local stash target, then adds a fresh game-model minion with the same
 * owner and ordinal, facing Up, to the stash and frees the node.
 */
using Gnostica.Client.Components.Minion;
using Gnostica.Game;
using Godot;
using System.Linq;
using System.Threading.Tasks;
using Minion = Gnostica.Client.Components.Minion.Minion;

namespace Gnostica.Client.Screens.Tabletop.MinionActivationAnimations;

public class ReturnMinionToStashAnimation : IMinionActivationAnimation
{
    /// <summary>
    /// Resolves the node matching the activation's target minion and hands it to the static
    /// overload, which other animations also call directly.
    /// </summary>
    public Task Animate(Tabletop tabletop, Player player, MinionActivation activation, Card activatedCard)
    {
        Minion? minion = tabletop.GetTree().GetNodesInGroup(NodeGroupNames.Minions).Cast<Minion>()
            .FirstOrDefault(m => m.OwnerId.Equals(activation.TargetMinion.Id.OwnerId) &&
                                 m.Ordinal == activation.TargetMinion.Id.Ordinal);
        
        return Animate(tabletop, minion!);
    }
    
    /// <summary>
    /// The model minion is built only after the tween, so the stash gains it when the node arrives.
    /// </summary>
    public static async Task Animate(Tabletop tabletop, Minion minion)
    {
        // Animate the minion moving off the board to the stash.
        Vector2 target = tabletop.GetPlayerStashAnimationTargetGlobalPosition();
        Tween? tween = tabletop.CreateTween();
        tween.SetTrans(Tween.TransitionType.Cubic);
        // The stash target is a global position, so global_position is tweened and the result does
        // not depend on the minion's parent.
        tween.TweenProperty(minion, "global_position", target, 0.5);

        await tabletop.ToSignal(tween, Tween.SignalName.Finished);
                
        // Reset the minion and return it to the stash.
        minion.Orientation = MinionOrientation.Up;
        var minionForStash = new Game.Minion
        {
            Id = new MinionIdentifier
            {
                OwnerId = minion.OwnerId,
                Ordinal = minion.Ordinal
            },
            Orientation = MinionOrientation.Up
        };
        minionForStash.SetToNaturalSize();
        tabletop.Stash.AddMinion(minionForStash);
        // QueueFree removes the node at the end of the frame, after the stash already holds its
        // model counterpart.
        minion.QueueFree();
    }
}
