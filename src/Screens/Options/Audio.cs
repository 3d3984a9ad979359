/*
 * Builds the audio options tab from stored settings. The volume sliders start at the stored
 * levels, and their change handlers write new levels back. Each playlist group gets one checkbox
 * per library track, ticked when that track is enabled. The volume settings are saved when the
 * node leaves the tree.
 */
using Godot;

namespace Gnostica.Client.Screens.Options;

public partial class Audio : MarginContainer {
  private readonly AudioOptions _audioOptions = new();
  private readonly MusicOptions _musicOptions = new();

  public override void _Ready() {
    var masterVolumeSlider = GetNode<Slider>("%MasterVolume");
    var musicVolumeSlider = GetNode<Slider>("%MusicVolume");
    var sfxVolumeSlider = GetNode<Slider>("%SfxVolume");

    // Setting these before any user input makes each slider open at the saved level instead of its
    // scene default.
    masterVolumeSlider.Value = _audioOptions.MasterVolume;
    musicVolumeSlider.Value = _audioOptions.MusicVolume;
    sfxVolumeSlider.Value = _audioOptions.SfxVolume;

    var pregameTrackList = GetNode<VBoxContainer>("%PregameTrackList");
    var ingameTrackList = GetNode<VBoxContainer>("%IngameTrackList");

    PopulateTrackList(pregameTrackList, MusicPlaylistGroup.Pregame);
    PopulateTrackList(ingameTrackList, MusicPlaylistGroup.Ingame);
  }

  public override void _ExitTree() {
    _audioOptions.Save();
  }

  /// <summary>
  /// Scans the whole library once per group and skips tracks from other playlists. A track
  /// therefore appears in at most one list, the one matching its group.
  /// </summary>
  private void PopulateTrackList(VBoxContainer container, MusicPlaylistGroup group) {
    foreach (var track in MusicLibrary.Tracks) {
      if (track.Playlist != group) continue;

      var item = new CheckBox {
        Text = track.Title,
        ButtonPressed = _musicOptions.IsTrackEnabled(track.Id)
      };
      // The lambda's parameter is the new toggled state. It is written back for this
      // track's id.
      item.Toggled += (enabled) => _musicOptions.SetTrackEnabled(track.Id, enabled);

      container.AddChild(item);
    }
  }

  /// <summary>
  /// Each volume handler only updates the in-memory option object. Persisting it waits until
  /// _ExitTree calls Save.
  /// </summary>
  private void OnMasterVolumeChanged(float volume) {
    _audioOptions.MasterVolume = volume;
  }

  private void OnMusicVolumeChanged(float volume) {
    _audioOptions.MusicVolume = volume;
  }

  private void OnSfxVolumeChanged(float volume) {
    _audioOptions.SfxVolume = volume;
  }
}
