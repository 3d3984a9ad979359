using Gnostica.Game;

namespace Gnostica.Client.Screens.Tabletop.TurnStates;

/// <summary>
/// BoardSpace is where the minion sits. BoardSpacePointedAt is the space its activation reaches; it
/// is null when it points off the board, and callers must check.
/// </summary>
public sealed record CandidateMinion(
   string OwnerId, 
   uint Ordinal, 
   MinionSize Size, 
   MinionOrientation Orientation, 
   BoardSpace BoardSpace,
   BoardSpace BoardSpacePointedAt);
