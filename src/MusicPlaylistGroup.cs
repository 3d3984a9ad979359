namespace Gnostica.Client;

/// <summary>The playlist a music track belongs to: before the game or at the table.</summary>
public enum MusicPlaylistGroup
{
    Pregame,
    Ingame,
}
