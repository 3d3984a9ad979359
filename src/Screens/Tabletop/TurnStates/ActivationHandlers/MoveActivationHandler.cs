/*
 * Lets a player use a minion's move activation to drag either a card or a minion along that
 * minion's facing, up to a distance equal to its size. SetInteractionStates runs first: it drops
 * "Up" candidates from _eligibleMinions and marks draggable only those minions and cards that have
 * at least one destination. Each drag start rebuilds _provenanceForDrag, creates the drop zones
 * and records which candidate supplies each destination. The matching drop handler reads that map,
 * so a drop must follow its own drag start. The drop then builds a MinionActivation, appends it to
 * the state and proposes it. The Chariot doubles the distance or adds a turn on the first action,
 * and the Emperor lifts the three-minion cap.
 */
using Godot;
using Gnostica.Client.Components;
using Gnostica.Client.Components.Card;
using Gnostica.Game;
using Gnostica.Client.Screens.Tabletop.MinionActivationAnimations;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading.Tasks;
using Gnostica.Client.Components.Minion;

namespace Gnostica.Client.Screens.Tabletop.TurnStates.ActivationHandlers;
internal class MoveActivationHandler : MinionActivationHandlerBase, IMinionActivationHandler
{
	// Provenance tracking for drag operations — maps destination BoardSpace to the candidate
	// that contributed it, populated per drag-start so OnDropped can resolve the correct
	// original BoardSpace when multiple candidates target the same cell.
	private Dictionary<BoardSpace, CandidateMinion> _provenanceForDrag;

	public MoveActivationHandler(Tabletop tabletop, CardIdentifier cardId, ActivateCardBaseState state) : base(tabletop, cardId, state) { }

	public void OnCardDragStarted(object sender, CardEventArgs e)
	{
		var candidatesToProcess = new List<CandidateMinion>();
		_provenanceForDrag = new Dictionary<BoardSpace, CandidateMinion>();

		var candidatesPointingAtCard = _eligibleMinions
			.Where(candidate => e.Card.CardId == candidate.BoardSpacePointedAt?.Card?.Id);

		// Candidates are grouped by the space they stand on, and only the largest from each space
		// is kept, since distance equals size; for example, sizes 1 and 3 on one space keep the 3,
		// which reaches up to three spaces.
		foreach (var group in candidatesPointingAtCard.GroupBy(candidate => candidate.BoardSpace))
		{
			var biggestMinionInGroup = group.MaxBy(candidate => candidate.Size);
			candidatesToProcess.Add(biggestMinionInGroup);
		}

		foreach (var candidate in candidatesToProcess)
		{
			foreach (var eligibleDestination in GetValidDestinationBoardSpacesForCardMove(candidate.BoardSpacePointedAt, (int)candidate.Size, candidate.Orientation, _state.IsFirstAction))
			{
				// When two candidates reach the same space, the later one overwrites the earlier,
				// so that candidate is the one credited on drop.
				_provenanceForDrag[eligibleDestination] = candidate;
				_tabletop.InstantiateCardDropZone(eligibleDestination);
			}
		}
	}

	public async Task OnCardDropped(object sender, CardDroppedEventArgs e)
	{
		BoardSpace originalBoardSpace = e.Card.BoardSpace;
		// The result is discarded; First throws if the card's original space is not on the live
		// board.
		BoardSpace _ = _tabletop.GameState.Board.First(bs => bs.X == originalBoardSpace.X && bs.Y == originalBoardSpace.Y);
		bool isFirstAction = _state.IsFirstAction;

		BoardSpace targetBoardSpace = e.DropTarget.BoardSpace;
		var liveTarget = _tabletop.GameState.Board.First(bs => bs.X == targetBoardSpace.X && bs.Y == targetBoardSpace.Y);
		// Throws KeyNotFoundException if the drop target was not recorded by the preceding drag
		// start.
		CandidateMinion candidate = _provenanceForDrag[liveTarget];

		Gnostica.Game.Minion activeMinion = MinionActivationHandlerBase.CreateActiveMinionFromCandidate(candidate);
		int moveDistance = (int)candidate.Size;
		MinionOrientation minionOrientation = candidate.Orientation;

		Node2D targetBoardSpaceNode = _tabletop.GetBoardSpaceNode(targetBoardSpace);
		// The target space node is renamed before the card takes its node name on the next line,
		// so the two siblings never share that name.
		targetBoardSpaceNode.Name = "__discarding";

		e.Card.Name = e.DropTarget.BoardSpace.GetNodeName();
		// The vacated space becomes a wasteland, and minion nodes are reparented among the card,
		// the wasteland and the target space node before that node is queued for freeing.
		Components.Wasteland.Wasteland wasteland = _tabletop.PlaceWastelandOnBoard(originalBoardSpace);
		MinionActivationHandlerBase.ReparentMinionsToWasteland(e.Card, wasteland);
		MinionActivationHandlerBase.ReparentMinionsToTargetCard(targetBoardSpaceNode, e.Card);

		targetBoardSpaceNode.QueueFree();

		MinionActivation minionActivation = new MinionActivation
		{
			Minion = activeMinion,
			MinionBoardSpace = candidate.BoardSpace,
			Type = MinionActionType.Move,
			TargetCard = new Gnostica.Game.Card { Id = e.Card.CardId },
			DestinationBoardSpace = new BoardSpace { X = targetBoardSpace.X, Y = targetBoardSpace.Y },
		};

		e.Card.Reparent(_tabletop.PlayArea);
		e.Card.Position = Tabletop.ComputeBoardSpacePosition(targetBoardSpace);

		_state.AppendActivationToList(minionActivation);
		_state.ProposeMinionActivation();

		// The range is recomputed from the original space with the Chariot doubling turned off; a
		// drop outside that single-move range also proposes a skip activation.
		if (!GetValidDestinationBoardSpacesForCardMove(originalBoardSpace, moveDistance, minionOrientation, isFirstAction, false).Any(bs => bs.X == targetBoardSpace.X && bs.Y == targetBoardSpace.Y))
		{
			_state.ProposeSkipActivation();
		}

		await new ReturnMinionsOnDestroyedWastelandsAnimation().Animate(_tabletop, _tabletop.Self, minionActivation, _state._activatedCard);
	}

	public void OnMinionDragStarted(object sender, MinionEventArgs e)
	{
		// Only the Emperor allows a destination that already holds three or more minions.
		MinionLimit minionLimit = _cardId == CardIdentifier.A04Emperor ? MinionLimit.MoreThanThree : MinionLimit.NotMoreThanThree;
		var candidatesToProcess = new List<CandidateMinion>();
		_provenanceForDrag = new Dictionary<BoardSpace, CandidateMinion>();

		// These are the candidates pointing at the space that holds the dragged minion, so they
		// can push it.
		var candidatesPointingAtMinion = _eligibleMinions
			.Where(candidate => candidate.BoardSpacePointedAt != null && e.Minion.BoardSpace.X == candidate.BoardSpacePointedAt.X && e.Minion.BoardSpace.Y == candidate.BoardSpacePointedAt.Y);

		foreach (var group in candidatesPointingAtMinion.GroupBy(candidate => candidate.BoardSpace))
		{
			var biggestMinionInGroup = group.MaxBy(candidate => candidate.Size);
			candidatesToProcess.Add(biggestMinionInGroup);
		}

		// When the dragged minion doesn't originate from a single-minion box it won't necessarily match the base filter in TransitionState
		// so we'll just add in a candidate for it ourselves
		var candidateForDraggedMinion = _eligibleMinions.FirstOrDefault(m => m.OwnerId.Equals(e.Minion.OwnerId) && m.Ordinal == e.Minion.Ordinal);
		if (candidateForDraggedMinion != null)
		{
			candidatesToProcess.Add(candidateForDraggedMinion);
		}

		// This set keeps one drop zone per destination, and the first candidate to reach a space
		// is credited.
		var processedBoardSpaces = new HashSet<BoardSpace>();

		foreach (var candidate in candidatesToProcess)
		{
			foreach (var eligibleDestination in GetValidDestinationBoardSpacesForMinionMove(candidate, e.Minion, minionLimit))
			{
				if (!processedBoardSpaces.Contains(eligibleDestination))
				{
					processedBoardSpaces.Add(eligibleDestination);
					_provenanceForDrag[eligibleDestination] = candidate;
					var dropZone = _tabletop.InstantiateMinionDropZone(eligibleDestination);
					// The player's own minions may be dropped in any orientation; an opponent's
					// minion is offered only its current orientation.
					if (e.Minion.OwnerId.Equals(_tabletop.Self.Id))
					{
						dropZone.AllowDrop(minionLimit);
					}
					else
					{
						dropZone.AllowDrop(minionLimit, new[] { e.Minion.Orientation });
					}
				}
			}
		}
	}

	public Task OnMinionDropped(object sender, MinionDroppedEventArgs e)
	{
		bool isFirstAction = _state.IsFirstAction;

		BoardSpace targetBoardSpace = e.DropTarget.BoardSpace;
		var liveTarget = _tabletop.GameState.Board.First(bs => bs.X == targetBoardSpace.X && bs.Y == targetBoardSpace.Y);
		// Throws KeyNotFoundException if this space was not recorded at drag start.
		CandidateMinion candidate = _provenanceForDrag[liveTarget];

		Gnostica.Game.Minion activeMinion = MinionActivationHandlerBase.CreateActiveMinionFromCandidate(candidate);
		int moveDistance = (int)candidate.Size;
		MinionOrientation minionOrientation = candidate.Orientation;

		BoardSpace originBoardSpace = e.OriginBoardSpace;
		BoardSpace dropBoardSpace = e.DropTarget.BoardSpace;

		var minionActivation = new MinionActivation
		{
			Minion = activeMinion,
			MinionBoardSpace = candidate.BoardSpace,
			Type = MinionActionType.Move,
			TargetMinion = new Gnostica.Game.Minion { Id = new MinionIdentifier { OwnerId = e.Minion.OwnerId, Ordinal = e.Minion.Ordinal }, Size = e.Minion.Size, Orientation = e.Minion.Orientation },
			DestinationBoardSpace = new BoardSpace { X = dropBoardSpace.X, Y = dropBoardSpace.Y }
		};

		_state.AppendActivationToList(minionActivation);
		_state.ProposeMinionActivation();

		// The check uses a straight line from the origin along the candidate's facing with no size
		// cap; a drop off that line, such as a Chariot move after a turn or beyond single
		// distance, also proposes a skip activation.
		if (!GetValidDestinationBoardSpacesForMinionMoveSingleDistance(moveDistance, originBoardSpace, minionOrientation, MinionLimit.MoreThanThree, true).Any(bs => bs.X == dropBoardSpace.X && bs.Y == dropBoardSpace.Y))
		{
			_state.ProposeSkipActivation();
		}

		return Task.CompletedTask;
	}

	public void SetInteractionStates()
	{
		// Filter out "up" oriented minions; up will never support any card movement, and there are never valid destinations for minions
		_eligibleMinions = [.._eligibleMinions.Where(em => em.Orientation != MinionOrientation.Up)];

		// Internally, move has largely the same mechanics no matter the cardId, though constraining by minion size can occur; passing it through ultimately to
		// filter when setting up the drop zones
		MinionLimit minionLimit = _cardId == CardIdentifier.A04Emperor ? MinionLimit.MoreThanThree : MinionLimit.NotMoreThanThree;

		foreach (var eligible in _eligibleMinions)
		{
			// A target minion becomes draggable only if this candidate gives it at least one
			// destination; several candidates can set the same flag.
			var validTargets = GetTargetMinionsIncludingActive(eligible);
			var validMoveTargets = validTargets.Where(m => MinionHasAtLeastOneValidMoveDestination(eligible, m, minionLimit));
			foreach (var minion in validMoveTargets)
			{
				minion.PermittedInteractions |= InteractionFlags.Drag;
			}

			// A pointed-at card is draggable only when every minion on its space belongs to the
			// player, which also holds when the space is empty, and a destination exists.
			if (eligible.BoardSpacePointedAt?.Card != null
				 && eligible.BoardSpacePointedAt.Minions.All(m => m.Id.OwnerId.Equals(_tabletop.Self.Id))
				 && CardInBoardSpaceHasAtLeastOneValidDestination(eligible, eligible.BoardSpacePointedAt))
			{
				if (_tabletop.GetBoardSpaceNode(eligible.BoardSpacePointedAt) is Components.Card.Card card)
				{
					card.PermittedInteractions |= InteractionFlags.Drag;
				}
			}
		}
	}

	private bool CardInBoardSpaceHasAtLeastOneValidDestination(CandidateMinion candidateActiveMinion, BoardSpace boardSpace)
	{
		return GetValidDestinationBoardSpacesForCardMove(boardSpace, (int)candidateActiveMinion.Size, candidateActiveMinion.Orientation, _state.IsFirstAction).Count > 0;
	}

	/// <summary>
	/// The method walks outward one space at a time along the facing and tests each space on its
	/// own, so a blocked space does not stop the walk. For example, facing East with size 2 from
	/// (3,4), it checks (4,4) and (5,4); on the Chariot's first action it checks up to (7,4). For
	/// any orientation other than the four compass points, it tests the start space.
	/// </summary>
	private List<BoardSpace> GetValidDestinationBoardSpacesForCardMove(BoardSpace boardSpace, int moveDistance, MinionOrientation minionOrientation, bool isFirstAction = false, bool considerChariotDoubleMove = true)
	{
		var validDestinationBoardSpaces = new List<BoardSpace>();

		// With the Chariot, you make two moves as of your first action
		if (considerChariotDoubleMove && _cardId == CardIdentifier.A07Chariot && isFirstAction)
		{
			moveDistance *= 2;
		}
		for (int distance = 1; distance <= moveDistance; distance++)
		{
			int newX = boardSpace.X;
			int newY = boardSpace.Y;

			switch (minionOrientation)
			{
				case MinionOrientation.North:
					newY -= distance;
					break;
				case MinionOrientation.East:
					newX += distance;
					break;
				case MinionOrientation.South:
					newY += distance;
					break;
				case MinionOrientation.West:
					newX -= distance;
					break;
			}

			var validDestinationBoardSpace = _tabletop.GameState.Board.FirstOrDefault(bs => bs.X == newX && bs.Y == newY);

			// A space is valid only if it exists on the board, holds no card and holds no opponent
			// minion; the player's own minions do not block.
			if (validDestinationBoardSpace != null
				&& validDestinationBoardSpace.Card == null
				&& !validDestinationBoardSpace.Minions.Any(m => !m.Id.OwnerId.Equals(_tabletop.Self.Id))) // Only opponent minions block a card move
			{
				validDestinationBoardSpaces.Add(validDestinationBoardSpace);
			}
		}
		return validDestinationBoardSpaces;
	}

	private bool MinionHasAtLeastOneValidMoveDestination(CandidateMinion candidateActiveMinion, Client.Components.Minion.Minion minionToMove, MinionLimit minionLimit)
	{
		return GetValidDestinationBoardSpacesForMinionMove(candidateActiveMinion, minionToMove, minionLimit).Count > 0;
	}

	private List<BoardSpace> GetValidDestinationBoardSpacesForMinionMove(CandidateMinion candidateActiveMinion, Client.Components.Minion.Minion minionToMove, MinionLimit minionLimit)
	{
		int moveDistance = (int)candidateActiveMinion.Size;
		bool movingTheCandidateMinion = minionToMove.OwnerId.Equals(candidateActiveMinion.OwnerId) && minionToMove.Ordinal == candidateActiveMinion.Ordinal;
		// A minion moving itself starts from its own space, while any other minion is pushed from
		// the space the candidate points at.
		var originBoardSpace = movingTheCandidateMinion ? candidateActiveMinion.BoardSpace : candidateActiveMinion.BoardSpacePointedAt;

		// Chariot gets an extra sweet, sweet 90 degree turn
		MinionOrientation candidateOrientation = candidateActiveMinion.Orientation;
		if (_cardId == CardIdentifier.A07Chariot && _state.IsFirstAction && movingTheCandidateMinion)
		{
			// For the Chariot turn, the straight run is kept first, and then each first-step
			// space, which may lie off the board, branches in all four directions. For example,
			// size 1 at (2,2) facing East gives (3,2), then (3,1), (4,2), (3,3) and (2,2). The
			// list can hold duplicates, which the drag handler filters out.
			var validDestinations = GetValidDestinationBoardSpacesForMinionMoveSingleDistance(moveDistance, originBoardSpace, minionToMove.Orientation, minionLimit, true);

			foreach (var firstStepDestination in GetValidDestinationBoardSpacesForMinionMoveSingleDistance(moveDistance, originBoardSpace, candidateOrientation, minionLimit, false))
			{
				validDestinations.AddRange(GetValidDestinationBoardSpacesForMinionMoveSingleDistance(moveDistance, firstStepDestination, MinionOrientation.North, minionLimit, true));
				validDestinations.AddRange(GetValidDestinationBoardSpacesForMinionMoveSingleDistance(moveDistance, firstStepDestination, MinionOrientation.East, minionLimit, true));
				validDestinations.AddRange(GetValidDestinationBoardSpacesForMinionMoveSingleDistance(moveDistance, firstStepDestination, MinionOrientation.South, minionLimit, true));
				validDestinations.AddRange(GetValidDestinationBoardSpacesForMinionMoveSingleDistance(moveDistance, firstStepDestination, MinionOrientation.West, minionLimit, true));
			}

			// Turning back can land on the start space, so that space is removed.
			validDestinations = [.. validDestinations.Where(bs => bs.X != originBoardSpace.X || bs.Y != originBoardSpace.Y)];

			return validDestinations;
		}
		else
		{
			// Chariot makes two moves, so signal that to the main distance calculation
			if (_cardId == CardIdentifier.A07Chariot && _state.IsFirstAction)
			{
				moveDistance *= 2;
			}

			return GetValidDestinationBoardSpacesForMinionMoveSingleDistance(moveDistance, originBoardSpace, candidateOrientation, minionLimit, true);
		}
	}

	private List<BoardSpace> GetValidDestinationBoardSpacesForMinionMoveSingleDistance(int moveDistance, BoardSpace originBoardSpace, MinionOrientation minionOrientation, MinionLimit minionLimit, bool mustBeOnTheBoard)
	{
		var validDestinationBoardSpaces = new List<BoardSpace>();

		for (int distance = 1; distance <= moveDistance; distance++)
		{
			int newX = originBoardSpace.X;
			int newY = originBoardSpace.Y;

			switch (minionOrientation)
			{
				case MinionOrientation.North:
					newY -= distance;
					break;
				case MinionOrientation.East:
					newX += distance;
					break;
				case MinionOrientation.South:
					newY += distance;
					break;
				case MinionOrientation.West:
					newX -= distance;
					break;
			}

			var validDestinationBoardSpace = _tabletop.GameState.Board.FirstOrDefault(bs => bs.X == newX && bs.Y == newY);

			// Off-board spaces are created only for turn first steps, so a turn can pass outside
			// the board as long as it ends on it.
			if (!mustBeOnTheBoard && validDestinationBoardSpace == null)
			{
				validDestinationBoardSpace = new BoardSpace { X = newX, Y = newY };
			}

			// Under NotMoreThanThree, a space already holding three or more minions is rejected.
			if (validDestinationBoardSpace != null && (minionLimit == MinionLimit.MoreThanThree || validDestinationBoardSpace.Minions.Count < 3))
			{
				validDestinationBoardSpaces.Add(validDestinationBoardSpace);
			}
		}

		return validDestinationBoardSpaces;
	}
}
