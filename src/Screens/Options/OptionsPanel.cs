/*
 * Closing raises OnClosed for any listeners, then queues the panel to be freed.
 */
using Godot;
using System;

namespace Gnostica.Client.Screens.Options;

public partial class OptionsPanel : PanelContainer {
  public event EventHandler OnClosed;

  private void OnCloseClicked() {
    OnClosed?.Invoke(this, EventArgs.Empty);
    QueueFree();
  }
}
