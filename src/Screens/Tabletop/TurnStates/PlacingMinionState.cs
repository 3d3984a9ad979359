/*
 * Lets the player place an initial minion by dropping it on any empty board space. Enter clears
 * earlier interactions and creates drop zones for empty spaces only, and Exit removes them. A drop
 * replaces the proposed action with a PlaceInitialMinion action and returns the handler to its
 * default state. Ending the drag without that switches to AwaitingActionState.
 */
using System;
using Gnostica.Client.Components.Minion;
using Godot;
using Gnostica.Client.Screens.Tabletop.PhaseHandlers;
using Gnostica.Game;

namespace Gnostica.Client.Screens.Tabletop.TurnStates;

internal class PlacingMinionState : IPlayerTurnState
{
   readonly MainPhaseHandler _handler;
   readonly Tabletop _tabletop;
   readonly Gnostica.Client.Components.Minion.Minion _minionBeingPlaced;

   public PlacingMinionState (MainPhaseHandler handler, Tabletop tabletop, Gnostica.Client.Components.Minion.Minion minionBeingPlaced)
   {
      this._handler = handler;
      this._tabletop = tabletop;
      this._minionBeingPlaced = minionBeingPlaced;
   }

   public void Enter ()
   {
      _handler.ResetInteractionState();

      // For placement, valid drop zones are empty board spaces
      EnableValidDropZones();
   }

   /// <summary>
   /// Drop zones created in Enter would otherwise stay on the board after leaving this state.
   /// </summary>
   public void Exit ()
   {
      _handler.RemoveAllDropZones();
   }

   void EnableValidDropZones ()
   {
      var board = _tabletop.GameState.Board;

      foreach (var space in board)
      {
         // Check if space is empty (no minions)
         if (space.Minions.Count == 0)
         {
            var dropZone = _tabletop.InstantiateMinionDropZone(space);
            // Only spaces whose Minions count is zero get a zone, each using the Three limit.
            dropZone.AllowDrop(MinionLimit.Three);
         }
      }
   }

   public void OnMinionDropped (object sender, MinionDroppedEventArgs e)
   {
      // Builds the game-side minion from the component captured at construction, not from the
      // event's minion.
      var minion = new Gnostica.Game.Minion
      {
         Id = new Gnostica.Game.MinionIdentifier
         {
            OwnerId = _minionBeingPlaced.OwnerId,
            Ordinal = _minionBeingPlaced.Ordinal
         },
         Orientation = _minionBeingPlaced.Orientation
      };

      // The target space is read from the dropped minion rather than from a drop target.
      var boardSpace = e.Minion.BoardSpace;

      // The whole proposed action is replaced, dropping anything proposed earlier in the turn.
      _tabletop.ProposedAction = new PlayerAction
      {
         Action = new Gnostica.Game.Action {
            PlaceInitialMinion = new PlaceInitialMinionAction
            {
               BoardSpace = boardSpace,
               Minion = minion
            }
         }
      };

      _tabletop.ProposePlayerAction(canEndTurn: true);
      _handler.ChangeState(null); // Return to default state
   }

   public void OnMinionDragEnded (object sender, MinionEventArgs e)
   {
      // A drag that ends here goes back to awaiting an action, whether or not a drop was made.
      _handler.ChangeState(new AwaitingActionState(_handler, _tabletop));
   }

   // Unused events in this state
   public void OnMinionDragStarted (object sender, MinionEventArgs e) {}
   public void OnMinionClicked (object sender, MinionEventArgs e) {}
   public void OnCardDragStarted (object sender, CardEventArgs e) {}
   public void OnCardDragEnded (object sender, CardEventArgs e) {}
   public void OnCardDropped (object sender, CardDroppedEventArgs e) {}
   public void OnCardClicked (object sender, CardEventArgs e) {}
}
