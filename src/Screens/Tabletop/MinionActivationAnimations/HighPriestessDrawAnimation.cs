/*
 * Deals DrawCount cards one after another to the acting player's panel; each carries an
 * Unspecified id, so no card face is shown. A count of zero or less deals nothing.
 */
using System.Threading.Tasks;
using Gnostica.Game;

namespace Gnostica.Client.Screens.Tabletop.MinionActivationAnimations;

public class HighPriestessDrawAnimation : IMinionActivationAnimation
{
    public async Task Animate(Tabletop tabletop, Gnostica.Game.Player player, Gnostica.Game.MinionActivation activation, Card activatedCard)
    {
        for (int i = 0; i < activation.DiscardAndDraw.DrawCount; i++)
        {
            await tabletop.DealCardToOtherPlayer(player, new Card()
            {
                Id = CardIdentifier.Unspecified
            });
        }
    }
}
