/*
 * An immutable grid coordinate for a board space, compared by value.
 */
namespace Gnostica.Client.Screens.Tabletop.TurnStates;

public sealed record CandidateBoardSpace(int X, int Y);
