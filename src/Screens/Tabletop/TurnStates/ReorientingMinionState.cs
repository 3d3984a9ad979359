/*
 * Lets the player reorient one of their minions where it stands. Enter resets interactions and
 * makes a drop zone only on the board space holding that minion, and Exit removes all drop zones.
 * Dropping the minion proposes a ReorientMinion action, carrying the component's owner, ordinal,
 * size and orientation, then returns the handler to its default state. Ending a drag moves to
 * AwaitingActionState.
 */
using System;
using System.Linq;
using Gnostica.Client.Components.Card;
using Gnostica.Client.Components.Minion;
using Godot;
using Gnostica.Client.Screens.Tabletop.PhaseHandlers;
using Gnostica.Game;

namespace Gnostica.Client.Screens.Tabletop.TurnStates;

internal class ReorientingMinionState : IPlayerTurnState
{  
   readonly MainPhaseHandler _handler;
   readonly Tabletop _tabletop;
   readonly Gnostica.Client.Components.Minion.Minion _minionBeingReoriented;

   public ReorientingMinionState (MainPhaseHandler handler, Tabletop tabletop, Gnostica.Client.Components.Minion.Minion minionBeingReoriented)
   {
      this._handler = handler;
      this._tabletop = tabletop;
      this._minionBeingReoriented = minionBeingReoriented;
   }

   public void Enter ()
   {
      _handler.ResetInteractionState();

      // For reorientation, valid drop zones are the current location of the minion
      EnableValidDropZones();
   }

   public void Exit ()
   {
      _handler.RemoveAllDropZones();
   }

   void EnableValidDropZones ()
   {
      var board = _tabletop.GameState.Board;

      foreach (var space in board)
      {
         // Check if this space holds the minion being reoriented
         if (space.Minions.Any(m =>
            m.Id.Ordinal.Equals(_minionBeingReoriented.Ordinal) &&
            m.Id.OwnerId.Equals(_minionBeingReoriented.OwnerId)))
         {
            var dropZone = _tabletop.InstantiateMinionDropZone(space);
            // The zone uses the MoreThanThree limit because the space already holds this minion
            // and may hold others.
            dropZone.AllowDrop(MinionLimit.MoreThanThree);
         }
      }
   }
   public void OnCardClicked (object sender, CardEventArgs e) { }
   public void OnCardDragEnded (object sender, CardEventArgs e) { }
   public void OnCardDragStarted (object sender, CardEventArgs e) { }
   public void OnCardDropped (object sender, CardDroppedEventArgs e) { }
   public void OnMinionClicked (object sender, MinionEventArgs e) { }
   /// <summary>
   /// Ending the drag leaves reorientation for AwaitingActionState.
   /// </summary>
   public void OnMinionDragEnded (object sender, MinionEventArgs e)
   {
      _handler.ChangeState(new AwaitingActionState(_handler, _tabletop));
   }
   public void OnMinionDragStarted (object sender, MinionEventArgs e)
   {
   }
   public void OnMinionDropped (object sender, MinionDroppedEventArgs e)
   {
      // Unlike placement, Size is copied too, and Orientation is read from the component, so it
      // should already hold the player's new choice.
      var minion = new Gnostica.Game.Minion
      {
         Id = new Gnostica.Game.MinionIdentifier
         {
            OwnerId = _minionBeingReoriented.OwnerId,
            Ordinal = _minionBeingReoriented.Ordinal
         },
         Size = _minionBeingReoriented.Size,
         Orientation = _minionBeingReoriented.Orientation
      };

      var boardSpace = e.Minion.BoardSpace;

      // Replaces any previously proposed action with the reorientation.
      _tabletop.ProposedAction = new PlayerAction
      {
         Action = new Gnostica.Game.Action
         {
            ReorientMinion = new ReorientMinionAction
            {
               BoardSpace = boardSpace,
               Minion = minion
            }
         }
      };

      _tabletop.ProposePlayerAction(canEndTurn: true);
      // Passing null returns the handler to its default state after proposing.
      _handler.ChangeState(null);
   }
}
