using System.Collections.Generic;

namespace Gnostica.Client;

/// <summary>
/// Every music track the game can play. Main builds each playlist from the enabled tracks of its
/// group in this order; the Audio tab lists them for switching on and off.
/// </summary>
public static class MusicLibrary
{
    public static IReadOnlyList<MusicTrack> Tracks { get; } =
    [
        new("menu_theme", "Menu Theme", MusicPlaylistGroup.Pregame, "res://assets/music/menu_theme.ogg"),
        new("lobby_ambience", "Lobby Ambience", MusicPlaylistGroup.Pregame, "res://assets/music/lobby_ambience.ogg"),
        new("table_theme", "Table Theme", MusicPlaylistGroup.Ingame, "res://assets/music/table_theme.ogg"),
        new("quiet_deliberation", "Quiet Deliberation", MusicPlaylistGroup.Ingame, "res://assets/music/quiet_deliberation.ogg"),
        new("rising_stakes", "Rising Stakes", MusicPlaylistGroup.Ingame, "res://assets/music/rising_stakes.ogg"),
    ];
}
