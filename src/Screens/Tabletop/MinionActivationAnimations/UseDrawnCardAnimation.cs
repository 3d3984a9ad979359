using Gnostica.Client.Screens.Tabletop.PhaseHandlers;
using Gnostica.Game;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Gnostica.Client.Screens.Tabletop.MinionActivationAnimations;

/// <summary>
/// This animation plays the activation of a drawn card, then the minion activations
/// that result from using it.
/// </summary>
class UseDrawnCardAnimation(MainPhaseHandler handler) : IMinionActivationAnimation
{
    public async Task Animate(Tabletop tabletop, Player player, MinionActivation activation, Card activatedCard)
    {
        // The drawn card's own animation finishes before any of its effects are shown.
        ActivateDrawnCardAnimation animation = new();
        await animation.Animate(tabletop, player, activation, activatedCard);
        
        // Process the cascading minion activations that result from using the drawn card.
        Card? drawnCard = activation.InnerAction?.InnerCard?.Card;
        // An Id of 0 counts as having no card; then only the drawn-card animation plays.
        if (drawnCard != null && drawnCard.Id != CardIdentifier.Unspecified)
        {
            IEnumerable<MinionActivation> cardMinionActivations =
                activation.InnerAction!.InnerCard!.MinionActivations;
            foreach (MinionActivation minionActivation in cardMinionActivations)
            {
                IMinionActivationAnimation cardAnimation =
                    handler.GetMinionActivationAnimation(minionActivation);
                // The drawn card, not the activated card passed in, is given to the nested
                // animations.
                await cardAnimation.Animate(tabletop, player, minionActivation, drawnCard);
            }
        }
    }
}
