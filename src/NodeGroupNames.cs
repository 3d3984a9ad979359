namespace Gnostica.Client;

/// <summary>The names of the node groups the tabletop looks nodes up by.</summary>
public static class NodeGroupNames
{
    /// <summary>The cards and wastelands on the board.</summary>
    public const string BoardSpaces = "board_spaces";
    /// <summary>The minions on the board.</summary>
    public const string Minions = "minions";
    /// <summary>The minion drop zones offered during a move.</summary>
    public const string DropZones = "drop_zones";
    /// <summary>The node that holds the board.</summary>
    public const string PlayArea = "play_area";
}
