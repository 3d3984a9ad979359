/*
 * Lets a player use a minion's reorient activation to change a minion's facing without moving it.
 * SetInteractionStates marks the possible target minions draggable. Drag start picks the
 * activating candidate and opens a drop zone on the target's own space. The drop then records a
 * Reorient MinionActivation and proposes it to the state.
 */
using Godot;
using Gnostica.Client.Components;
using Gnostica.Game;
using System.Linq;
using System.Threading.Tasks;

namespace Gnostica.Client.Screens.Tabletop.TurnStates.ActivationHandlers;

internal class ReorientActivationHandler : MinionActivationHandlerBase, IMinionActivationHandler
{
	private CandidateMinion _activeMinion;

	public ReorientActivationHandler(Tabletop tabletop, CardIdentifier cardId, ActivateCardBaseState state) : base(tabletop, cardId, state) { }

	public void OnMinionDragStarted(object sender, MinionEventArgs e)
	{
		// The dragged minion is preferred as the activating candidate; otherwise the first
		// candidate pointing at its space is used, and First throws if there is none.
		_activeMinion = _eligibleMinions.FirstOrDefault(candidate => candidate.OwnerId.Equals(e.Minion.OwnerId) && candidate.Ordinal == e.Minion.Ordinal);
		if (_activeMinion == null)
		{
			_activeMinion = _eligibleMinions.First(candidate => candidate.BoardSpacePointedAt != null && candidate.BoardSpacePointedAt.Minions.Any(m => m.Id.OwnerId.Equals(e.Minion.OwnerId) && m.Id.Ordinal == e.Minion.Ordinal));
		}

		BoardSpace minionBoardSpace = e.Minion.BoardSpace;
		// Only the minion's current space accepts the drop, with no minion-count cap, so only its
		// facing can change.
		_tabletop.InstantiateMinionDropZone(minionBoardSpace).AllowDrop(Components.Minion.MinionLimit.MoreThanThree);
	}

	public Task OnMinionDropped(object sender, MinionDroppedEventArgs e)
	{
		BoardSpace dropBoardSpace = e.DropTarget.BoardSpace;
		var minionActivation = new MinionActivation
		{
			Minion = MinionActivationHandlerBase.CreateActiveMinionFromCandidate(_activeMinion),
			MinionBoardSpace = _activeMinion.BoardSpace,
			Type = MinionActionType.Reorient,
			TargetMinion = new Minion { Id = new MinionIdentifier { OwnerId = e.Minion.OwnerId, Ordinal = e.Minion.Ordinal }, Size = e.Minion.Size, Orientation = e.Minion.Orientation },
			DestinationBoardSpace = new BoardSpace { X = dropBoardSpace.X, Y = dropBoardSpace.Y },
		};

		_state.AppendActivationToList(minionActivation);
		_state.ProposeMinionActivation();

		return Task.CompletedTask;
	}

	public void SetInteractionStates()
	{
		foreach (var eligible in _eligibleMinions)
		{
			var validTargets = GetTargetMinionsIncludingActive(eligible);
			// Only the Devil can reorient opponents' minions; other cards keep just the player's
			// own minions.
			if (_cardId != CardIdentifier.A15Devil)
			{
				validTargets = [.. validTargets.Where(m => m.OwnerId.Equals(_tabletop.Self.Id))];
			}
			foreach (var minion in validTargets)
			{
				minion.PermittedInteractions |= InteractionFlags.Drag;
			}
		}
	}
}
