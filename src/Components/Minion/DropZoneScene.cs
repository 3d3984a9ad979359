using System.Collections.Generic;
using System.Linq;
using Gnostica.Game;
using Godot;

namespace Gnostica.Client.Components.Minion;

/// <summary>
/// The minion drop zones of one board space: one <see cref="DropZone"/> per orientation, each
/// offered by <see cref="AllowDrop"/>.
/// </summary>
public partial class DropZoneScene : Node2D
{
    private static readonly MinionOrientation[] Orientations =
        [MinionOrientation.North, MinionOrientation.East, MinionOrientation.South, MinionOrientation.West, MinionOrientation.Up];

    private readonly List<DropZone> _zones = new();
    private BoardSpace _boardSpace;

    /// <summary>The board space; handed on to every child zone, whose drops report it.</summary>
    public BoardSpace BoardSpace
    {
        get => _boardSpace;
        set
        {
            _boardSpace = value;
            foreach (var zone in _zones) zone.BoardSpace = value;
        }
    }

    public override void _Ready()
    {
        AddToGroup(NodeGroupNames.DropZones);
        foreach (var orientation in Orientations)
        {
            var zone = GetNode<DropZone>(orientation.ToString());
            zone.Orientation = orientation;
            zone.Position = DropZone.PositionForOrientation[orientation];
            zone.BoardSpace = _boardSpace;
            _zones.Add(zone);
        }
    }

    /// <summary>
    /// Offers the zones of the given orientations (all when null), unless the space already holds
    /// as many minions as the limit allows.
    /// </summary>
    public void AllowDrop(MinionLimit limit, IEnumerable<MinionOrientation>? allowedOrientations = null)
    {
        if (limit == MinionLimit.Three && _boardSpace.Minions.Count >= 3) return;
        var allowed = allowedOrientations?.ToList();
        foreach (var zone in _zones)
        {
            zone.CanDrop = allowed == null || allowed.Contains(zone.Orientation);
        }
    }
}
