/*
 * Plays a list of activation animations one after another with the same arguments. Each one's task
 * must complete before the next starts, and an empty list completes at once.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Gnostica.Client.Components.Card;
using Gnostica.Game;

namespace Gnostica.Client.Screens.Tabletop.MinionActivationAnimations;

public class CompoundSequentialAnimation : IMinionActivationAnimation
{
    /// <summary>
    /// Holds the caller's list by reference, so changes made to it later show up in later Animate
    /// calls.
    /// </summary>
    private IList<IMinionActivationAnimation> _animations;

    public CompoundSequentialAnimation(IList<IMinionActivationAnimation> animations)
    {
        _animations = animations;
    }

    public async Task Animate(Tabletop tabletop, Gnostica.Game.Player player, Gnostica.Game.MinionActivation activation, Gnostica.Game.Card activatedCard)
    {
        foreach (IMinionActivationAnimation animation in _animations)
        {
            await animation.Animate(tabletop, player, activation, activatedCard);
        }
    }
}
