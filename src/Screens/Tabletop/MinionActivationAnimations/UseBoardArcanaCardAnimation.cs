using Gnostica.Client.Screens.Tabletop.PhaseHandlers;
using Gnostica.Game;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Card = Gnostica.Client.Components.Card.Card;

namespace Gnostica.Client.Screens.Tabletop.MinionActivationAnimations;

/// <summary>
/// This animation marks an Arcana card on the board as activated by the player,
/// then plays the minion activations that result from using it.
/// </summary>
class UseBoardArcanaCardAnimation(MainPhaseHandler handler) : IMinionActivationAnimation
{
    /// <summary>
    /// Marks the used board Arcana as activated in the player's color, then plays its nested minion
    /// activations one at a time.
    /// </summary>
    public async Task Animate(Tabletop tabletop, Player player, MinionActivation activation, Game.Card activatedCard)
    {
        PlayerColor playerColor = tabletop.GameState.Players
            .First(p => player.Id.Equals(p.Id)).Color;
        
        // Reflect to the player the fact that the board-arcana card has been activated.
        Game.Card? arcanaOnBoard = activation.InnerAction?.InnerCard?.Card;
        // An Id of 0 counts as having no card, and nothing is marked or played.
        if (arcanaOnBoard != null && arcanaOnBoard.Id != CardIdentifier.Unspecified)
        {
            Card arcanaCard = tabletop.FindCardOnBoard(arcanaOnBoard.Id);
            arcanaCard.SetPermittedInteractions(Components.InteractionFlags.Activated, playerColor);
        
            // Process the cascading minion activations.
            IEnumerable<MinionActivation> minionActivations = activation.InnerAction!.InnerCard.MinionActivations;
            // Each nested animation is awaited before the next starts, so effects show in the
            // order received. They get the card the player played, which a trade leaves out of
            // the hand.
            foreach (MinionActivation minionActivation in minionActivations)
            {
                IMinionActivationAnimation animation = handler.GetMinionActivationAnimation(minionActivation);
                await animation.Animate(tabletop, player, minionActivation, activatedCard);
            }
        }
    }
}
