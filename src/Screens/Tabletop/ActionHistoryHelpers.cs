using Gnostica.Game;

namespace Gnostica.Client.ScreenSupport;

/// <summary>The rules the action history panel lays its rows out by.</summary>
public static class ActionHistoryHelpers
{
    /// <summary>Names longer than this are cut to fit the name column.</summary>
    private const int MaxNameLength = 14;

    /// <summary>Only entries that carry an action get a row.</summary>
    public static bool ShouldDisplayAction(PlayerAction? action)
        => action?.Action is { } inner && inner.ActionCase != Action.ActionOneofCase.None;

    /// <summary>A new row pulls the list to the end only if the reader was already at the end.</summary>
    public static bool ShouldScrollToBottom(bool wasScrolledToBottom) => wasScrolledToBottom;

    /// <summary>A faction's icon: its small upright minion.</summary>
    public static string GetFactionIconPath(PlayerFaction faction)
        => faction.GetMinionUpTexture(MinionSize.Small).ResourcePath;

    /// <summary>The name as is, or cut with an ellipsis when too long; empty for none.</summary>
    public static string TruncateName(string? name)
        => name is null ? string.Empty
            : name.Length <= MaxNameLength ? name
            : name[..(MaxNameLength - 1)] + "…";
}
