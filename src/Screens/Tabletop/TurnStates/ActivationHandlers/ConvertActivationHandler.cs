using System.Collections.Frozen;
using System.Linq;
using System.Threading.Tasks;
using Gnostica.Client.Screens.Tabletop.MinionActivationAnimations;
using Gnostica.Game;

namespace Gnostica.Client.Screens.Tabletop.TurnStates.ActivationHandlers;

/// <summary>
/// Handles converting an opponent's minion. The player drags a stash minion of matching size onto a
/// space an eligible minion points at.
/// </summary>
internal class ConvertActivationHandler (
    Tabletop tabletop,
    CardIdentifier cardId,
    ActivateCardBaseState state) : MinionActivationHandlerBase(tabletop, cardId, state), IMinionActivationHandler
{
   /// <summary>
   /// Maps each droppable space to the candidate pointing at it. Built when a drag starts and read
   /// when it is dropped.
   /// </summary>
   FrozenDictionary<BoardSpace, CandidateMinion>? _provenanceForMinionDrag;
   MinionActivation? _activationInProgress;

   #region Events
   public void OnMinionDragStarted (object sender, MinionEventArgs e)
   {
      // Build a lookup for convertible minions by board space
      var candidateMinions = _eligibleMinions
          .Where(candidate =>
              candidate.BoardSpacePointedAt is not null &&
              candidate.BoardSpacePointedAt.Minions.Any(m => m.Size == e.Minion.Size &&
              !m.Id.OwnerId.Equals(candidate.OwnerId))
          );

      // Create dictionary of drop targets from frozen candidates
      _provenanceForMinionDrag = candidateMinions.ToFrozenDictionary(m => m.BoardSpacePointedAt);

      // Create drop zones for all valid convertible minion board spaces
      foreach (var bs in _provenanceForMinionDrag.Keys)
      {
         _tabletop.InstantiateMinionDropZone(bs).AllowDrop(Components.Minion.MinionLimit.MoreThanThree);
      }
   }
   public Task OnMinionDropped (object sender, MinionDroppedEventArgs e)
   {
      var dropBoardSpace = e.DropTarget.BoardSpace;
      // Resolved to the game-state space so its Minions list is the one searched. The dictionary
      // indexer throws if the space has no entry.
      var boardSpace = _tabletop.GameState.Board.First(bs => bs.X == dropBoardSpace.X && bs.Y == dropBoardSpace.Y);

      var provenance = _provenanceForMinionDrag[boardSpace];

      var replacementMinion = new Minion
      {
         Id = new MinionIdentifier
         {
            OwnerId = e.Minion.OwnerId,
            Ordinal = e.Minion.Ordinal
         },
         Orientation = e.Minion.Orientation,
         Size = e.Minion.Size
      };

      _activationInProgress = new MinionActivation
      {
         Minion = CreateActiveMinionFromCandidate(provenance),
         MinionBoardSpace = provenance.BoardSpace,
         Type = MinionActionType.Convert,
         ReplacementMinion = replacementMinion,
         DestinationBoardSpace = new BoardSpace
         {
            X = dropBoardSpace.X,
            Y = dropBoardSpace.Y,
         }
      };

      // Pull all of the opponents' minions in the target space that match the dragged minion's size.
      // If they differ in owner or orientation, the player has to choose which one to convert.
      var opponentsMinions = boardSpace.Minions.Where(m =>
         !m.Id.OwnerId.Equals(e.Minion.OwnerId) &&
         m.Size == e.Minion.Size);

      if (opponentsMinions.Count() > 1)
      {
         var firstMinion = opponentsMinions.First();

         if (!opponentsMinions.All(m =>
            m.Id.OwnerId.Equals(firstMinion.Id.OwnerId) &&
            m.Orientation == firstMinion.Orientation))
         {
            _state.ShowMinionDisambiguationPanel(_activationInProgress, opponentsMinions);
            return Task.CompletedTask;
         }
      }

      // If we get here there is only 1 valid target so proceed with the convert operation
      var targetMinion = opponentsMinions.First();
      return FinishMinionConvert(targetMinion);
   }

   /// <summary>
   /// Records the target and awaits the removal animation before appending and proposing. The
   /// pending activation is cleared last.
   /// </summary>
   async Task FinishMinionConvert (Minion minionToConvert)
   {
      _activationInProgress!.TargetMinion = minionToConvert;

      var minionOwner = _tabletop.GameState.Players.First(p => p.Id.Equals(minionToConvert.Id.OwnerId));
      await new DiscardOtherPlayerMinionAnimation().Animate(_tabletop, minionOwner, _activationInProgress, _state._activatedCard!);

      _state.AppendActivationToList(_activationInProgress);
      _state.ProposeMinionActivation();
      _activationInProgress = null;
   }

   /// <summary>
   /// Completes the activation left pending when the disambiguation panel was shown, using the
   /// minion the player picked.
   /// </summary>
   public Task OnMinionDisambiguated (object sender, MinionEventArgs e)
   {
      var minionToConvert = new Minion
      {
         Id = new MinionIdentifier
         {
            OwnerId = e.Minion.OwnerId,
            Ordinal = e.Minion.Ordinal,
         },
         Orientation = e.Minion.Orientation,
         Size = e.Minion.Size,
      };

      return FinishMinionConvert(minionToConvert);
   }
   #endregion // Events

   public void SetInteractionStates ()
   {
      // Filter out CandiateMinions whose board space is the same as another. Doesn't matter which one we choose.
      _eligibleMinions = new(
         _eligibleMinions
         .DistinctBy(m => m.BoardSpacePointedAt)
         .ToList());

      // Enable the stash zone for the other player's size that can be converted
      foreach (var candidate in _eligibleMinions)
      {
         if (candidate.BoardSpacePointedAt is not null)
         {
            // Stash drag is enabled per size, only for sizes on non-self minions at pointed-at
            // spaces that the player still holds in the stash.
            foreach (var minion in candidate.BoardSpacePointedAt!.Minions.Where(m => !m.Id.OwnerId.Equals(_tabletop.Self.Id)))
            {
               if (_tabletop.Self.Stash.Any(m => m.Size == minion.Size))
               {
                  _tabletop.Stash.SetPermittedInteractions(minion.Size, Components.InteractionFlags.Drag);
               }
            }
         }
      }
   }
}
