using System;
using Godot;

namespace Gnostica.Client;

/// <summary>
/// The screen effect drawn over the game. Construction loads the saved effect (None when none is
/// saved) and broadcasts it, so Main must subscribe to EventBus.ScreenEffectChanged first; setting
/// ScreenEffect saves and broadcasts the new one.
/// </summary>
public class VideoOptions
{
    private const string SettingsPath = "user://video_options.cfg";
    private const string Section = "video";
    private const string ScreenEffectKey = "screen_effect";

    private ScreenEffectType _screenEffect;

    public VideoOptions()
    {
        var config = new ConfigFile();
        config.Load(SettingsPath);
        // The effect is saved by name; a missing or unknown name leaves None.
        Enum.TryParse(config.GetValue(Section, ScreenEffectKey, "").ToString(), out _screenEffect);
        Broadcast();
    }

    public ScreenEffectType ScreenEffect
    {
        get => _screenEffect;
        set
        {
            _screenEffect = value;
            var config = new ConfigFile();
            config.SetValue(Section, ScreenEffectKey, value.ToString());
            config.Save(SettingsPath);
            Broadcast();
        }
    }

    private void Broadcast()
        => EventBus.BroadcastScreenEffectChanged(new ScreenEffectEventArgs { ScreenEffect = _screenEffect });
}
