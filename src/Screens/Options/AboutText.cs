/*
 * Loads the bundled about text into the label when ready, and opens clicked link values through
 * the system shell.
 */
using Godot;

namespace Gnostica.Client.Screens.Options;

public partial class AboutText : RichTextLabel {
  public override void _Ready() {
    using var file = FileAccess.Open("res://scenes/screens/options/about.txt", FileAccess.ModeFlags.Read);
    Text = file.GetAsText();
  }

  private static void OnMetaClicked(Variant meta) {
    OS.ShellOpen(meta.ToString());
  }
}
