using System.Threading.Tasks;

namespace Gnostica.Client.Screens.Tabletop.MinionActivationAnimations;

/// <summary>Shows on the table what one minion activation did.</summary>
public interface IMinionActivationAnimation
{
    /// <summary>Animates the activation that the player made with the activated card.</summary>
    Task Animate(Tabletop tabletop, Gnostica.Game.Player player, Gnostica.Game.MinionActivation activation, Gnostica.Game.Card activatedCard);
}
