/*
 * Assigns an icon to each of the four option tabs when ready.
 */
using Godot;

namespace Gnostica.Client.Screens.Options;

public partial class OptionsTabs : TabContainer {
  public override void _Ready() {
    var audioIcon = ResourceLoader.Load<Texture2D>("res://assets/ui_icons/audio_options.svg");
    var videoIcon = ResourceLoader.Load<Texture2D>("res://assets/ui_icons/video_options.svg");
    var controlsIcon = ResourceLoader.Load<Texture2D>("res://assets/ui_icons/controls_options.svg");
    var aboutIcon = ResourceLoader.Load<Texture2D>("res://assets/ui_icons/about_options.svg");

    // TabContainer indices follow child order, so these assume the tabs are ordered audio, video,
    // controls, about. Reordering the tabs means updating these indices.
    SetTabIcon(0, audioIcon);
    SetTabIcon(1, videoIcon);
    SetTabIcon(2, controlsIcon);
    SetTabIcon(3, aboutIcon);
  }
}
