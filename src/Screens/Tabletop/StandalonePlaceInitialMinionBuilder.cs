/*
 * Returns a fresh single-entry guidance list, marked current, prompting the player to drag a small
 * minion onto the board.
 */
using System.Collections.Generic;

namespace Gnostica.Client.Screens.Tabletop;

internal static class StandalonePlaceInitialMinionBuilder
{
  public static IReadOnlyList<TurnGuidanceEntry> Build()
  {
    return [
      new TurnGuidanceEntry
      {
        Description = "Drag a small minion and place it on the board.",
        IsCurrent = true
      }
    ];
  }
}
