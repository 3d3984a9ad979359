using System.Collections.Generic;
using System.Linq;
using Gnostica.Game;
using Godot;

namespace Gnostica.Client;

/// <summary>Where the minions on one board space stand.</summary>
public static class MinionLayout
{
    /// <summary>
    /// Places each minion toward the edge it faces (a third of the space from the centre), upright
    /// ones in the centre; minions sharing a side stand side by side along it, centred.
    /// </summary>
    public static Dictionary<Components.Minion.Minion, Vector2> GetMinionPositions(
        List<Components.Minion.Minion> minions, Vector2 spaceSize, float minionWidth, float minionHeight)
    {
        var positions = new Dictionary<Components.Minion.Minion, Vector2>();
        foreach (var side in minions.GroupBy(m => m.Orientation))
        {
            var anchor = side.Key switch
            {
                MinionOrientation.North => new Vector2(0, -spaceSize.Y / 3),
                MinionOrientation.East => new Vector2(spaceSize.X / 3, 0),
                MinionOrientation.South => new Vector2(0, spaceSize.Y / 3),
                MinionOrientation.West => new Vector2(-spaceSize.X / 3, 0),
                _ => Vector2.Zero,
            };
            var step = side.Key is MinionOrientation.East or MinionOrientation.West
                ? new Vector2(0, minionHeight)
                : new Vector2(minionWidth, 0);
            var group = side.ToList();
            for (var i = 0; i < group.Count; i++)
            {
                positions[group[i]] = anchor + step * (i - (group.Count - 1) / 2f);
            }
        }
        return positions;
    }
}
