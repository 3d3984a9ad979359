/*
 * Completes at once, so a caller awaiting it moves straight on with nothing drawn or changed.
 */
using Gnostica.Game;
using System.Threading.Tasks;

namespace Gnostica.Client.Screens.Tabletop.MinionActivationAnimations;

public class NullMinionActivationAnimation : IMinionActivationAnimation
{
    public Task Animate(Tabletop tabletop, Player player, MinionActivation activation, Card activatedCard)
    {
        // This animation type is intentionally a no-op.
        return Task.CompletedTask;
    }
}
