using System;
using Godot;

namespace Gnostica.Client.Screens.Options;

/// <summary>The video tab: %ScreenEffect chooses the screen effect drawn over the game.</summary>
public partial class Video : MarginContainer {
  // Constructing the options broadcasts the saved effect again, which Main applies unchanged.
  private readonly VideoOptions _videoOptions = new();
  private OptionButton _screenEffect = null!;

  public override void _Ready() {
    _screenEffect = GetNode<OptionButton>("%ScreenEffect");

    // Item ids hold the ScreenEffectType value.
    foreach (var effect in Enum.GetValues<ScreenEffectType>()) {
      _screenEffect.AddItem(effect == ScreenEffectType.Crt ? "CRT" : effect.ToString(), (int)effect);
    }
    _screenEffect.Selected = _screenEffect.GetItemIndex((int)_videoOptions.ScreenEffect);
  }

  /// <summary>%ScreenEffect's item_selected: the chosen effect is saved and broadcast at once.</summary>
  private void OnScreenEffectSelected(int index) {
    _videoOptions.ScreenEffect = (ScreenEffectType)_screenEffect.GetItemId(index);
  }
}
