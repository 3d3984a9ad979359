/*
 * Records a continuation activation for the card being activated without waiting for any player
 * input, then proposes the updated activation list straight away.
 */
using System.Collections.Frozen;
using Gnostica.Client.Screens.Tabletop.MinionActivationAnimations;
using Gnostica.Game;

namespace Gnostica.Client.Screens.Tabletop.TurnStates.ActivationHandlers;

internal class ContinuationActivationHandler (
    Tabletop tabletop,
    CardIdentifier cardId,
    ActivateCardBaseState state) : MinionActivationHandlerBase(tabletop, cardId, state), IMinionActivationHandler
{
   public void AutoExecuteIfAble()
   {
      // The continuation entry sets only its type, with no minion or board space.
      _state.AppendActivationToList(new MinionActivation
      {
         Type = MinionActionType.Continuation,
      });
      _state.ProposeMinionActivation();
   }
}
