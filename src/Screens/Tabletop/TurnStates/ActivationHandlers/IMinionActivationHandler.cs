using System.Collections.Generic;
using System.Threading.Tasks;

namespace Gnostica.Client.Screens.Tabletop.TurnStates.ActivationHandlers;

/// <summary>
/// Plays one activation slot of a card: it offers the eligible minions' legal targets, follows the
/// player's drags and clicks, and proposes the resulting MinionActivation to the turn state.
/// </summary>
internal interface IMinionActivationHandler
{
    void SetEligibleMinions(IReadOnlyList<CandidateMinion> eligibleMinions);
    void SetInteractionStates();
    void AutoExecuteIfAble();
    void Exit();
    Task OnCardClicked(object sender, CardEventArgs e);
    void OnCardDragStarted(object sender, CardEventArgs e);
    Task OnCardDropped(object sender, CardDroppedEventArgs e);
    Task OnMinionClicked(object sender, MinionEventArgs e);
    void OnMinionDragStarted(object sender, MinionEventArgs e);
    Task OnMinionDropped(object sender, MinionDroppedEventArgs e);
    Task OnMinionDisambiguated(object sender, MinionEventArgs e);
}
