using Gnostica.Game;

namespace Gnostica.Client.Screens.Tabletop.TurnStates;

/// <summary>
/// BoardSpace is where the minion sits. BoardSpacePointedAt is the space its activation reaches and
/// is checked for null.
/// </summary>
public sealed record CandidateMinion(
   string OwnerId, 
   uint Ordinal, 
   MinionSize Size, 
   MinionOrientation Orientation, 
   BoardSpace BoardSpace,
   BoardSpace BoardSpacePointedAt);
