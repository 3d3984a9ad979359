/*
 * Common contract for the turn states that MainPhaseHandler switches between. The handler calls
 * Enter and Exit around a state change and forwards minion and card input events to the current
 * state.
 */
namespace Gnostica.Client.Screens.Tabletop.TurnStates;

internal interface IPlayerTurnState
{
   void Enter ();
   void Exit ();
   void OnMinionDragStarted (object sender, MinionEventArgs e);
   void OnMinionDragEnded (object sender, MinionEventArgs e);
   void OnMinionDropped (object sender, MinionDroppedEventArgs e);
   void OnMinionClicked (object sender, MinionEventArgs e);

   void OnCardDragStarted (object sender, CardEventArgs e);
   void OnCardDragEnded (object sender, CardEventArgs e);
   void OnCardDropped (object sender, CardDroppedEventArgs e);
   void OnCardClicked (object sender, CardEventArgs e);

   /// <summary>
   /// Has an empty default body, so states that do not override it ignore a restart.
   /// </summary>
   void RestartTurn () {}
}
