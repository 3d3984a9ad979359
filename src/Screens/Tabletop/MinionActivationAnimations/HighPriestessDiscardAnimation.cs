/*
 * Removes each card in the activation's discard list from the acting player's hand display, one at
 * a time and in list order, awaiting each removal.
 */
using System.Threading.Tasks;
using Gnostica.Game;

namespace Gnostica.Client.Screens.Tabletop.MinionActivationAnimations;

public class HighPriestessDiscardAnimation : IMinionActivationAnimation
{
    public async Task Animate(Tabletop tabletop, Gnostica.Game.Player player, Gnostica.Game.MinionActivation activation, Card activatedCard)
    {
        foreach (Card playerCard in activation.DiscardAndDraw.Discards)
        {
            await tabletop.DiscardCardFromOtherPlayer(player, playerCard);
        }        
    }
}
