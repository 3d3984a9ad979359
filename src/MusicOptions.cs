using Godot;

namespace Gnostica.Client;

/// <summary>
/// Which music tracks may play; every track is on until switched off. The saved file is the one
/// shared state: each instance reads it on every query, so Main and the Audio tab always agree.
/// </summary>
public class MusicOptions
{
    private const string SettingsPath = "user://music_options.cfg";
    private const string Section = "enabled_tracks";

    public bool IsTrackEnabled(string trackId) => Load().GetValue(Section, trackId, true).AsBool();

    /// <summary>
    /// Saves the choice at once and broadcasts MusicOptionsChanged, on which Main rebuilds its
    /// playlists.
    /// </summary>
    public void SetTrackEnabled(string trackId, bool enabled)
    {
        var config = Load();
        config.SetValue(Section, trackId, enabled);
        config.Save(SettingsPath);
        EventBus.BroadcastMusicOptionsChanged();
    }

    private static ConfigFile Load()
    {
        var config = new ConfigFile();
        // A missing file leaves the config empty, so every track reads as on.
        config.Load(SettingsPath);
        return config;
    }
}
