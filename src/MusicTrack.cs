namespace Gnostica.Client;

/// <summary>
/// A music track: Id keys its on/off choice in MusicOptions, Title labels its check box in the
/// Audio tab, and ResourcePath is the AudioStream that Main loads into its playlist.
/// </summary>
public sealed record MusicTrack(string Id, string Title, MusicPlaylistGroup Playlist, string ResourcePath);
