using Godot;

namespace Gnostica.Client;

/// <summary>
/// The volumes of the audio buses "Master", "Music" and "SFX", each linear from 0 (silent) to 1
/// (full) as the Audio tab's sliders show them. Construction loads the saved volumes (full when
/// none are saved) and applies them; each setter applies its bus at once; only Save writes them.
/// </summary>
public class AudioOptions
{
    private const string SettingsPath = "user://audio_options.cfg";
    private const string Section = "volume";
    private const string MasterBus = "Master";
    private const string MusicBus = "Music";
    private const string SfxBus = "SFX";

    public AudioOptions()
    {
        var config = new ConfigFile();
        // A missing file leaves the config empty, so every bus gets the default.
        config.Load(SettingsPath);
        MasterVolume = config.GetValue(Section, MasterBus, 1f).AsSingle();
        MusicVolume = config.GetValue(Section, MusicBus, 1f).AsSingle();
        SfxVolume = config.GetValue(Section, SfxBus, 1f).AsSingle();
    }

    public float MasterVolume { get; set => field = Apply(MasterBus, value); }

    public float MusicVolume { get; set => field = Apply(MusicBus, value); }

    public float SfxVolume { get; set => field = Apply(SfxBus, value); }

    /// <summary>Writes the three volumes to the user folder, where the next AudioOptions reads them.</summary>
    public void Save()
    {
        var config = new ConfigFile();
        config.SetValue(Section, MasterBus, MasterVolume);
        config.SetValue(Section, MusicBus, MusicVolume);
        config.SetValue(Section, SfxBus, SfxVolume);
        config.Save(SettingsPath);
    }

    private static float Apply(string bus, float volume)
    {
        AudioServer.SetBusVolumeDb(AudioServer.GetBusIndex(bus), Mathf.LinearToDb(volume));
        return volume;
    }
}
