/*
 * Builds the read-only controls reference tab from a fixed table. Each table entry becomes one
 * horizontal row, with a right-aligned action label followed by one or more input icons. Rows are
 * appended in table order to the scene's row list when the node is ready.
 */
using Godot;

namespace Gnostica.Client.Screens.Options;

public partial class Controls : MarginContainer {
  private const string IconPath_MouseLeft = "res://assets/control_icons/mouse-left-outlined.png";
  private const string IconPath_MouseRight = "res://assets/control_icons/mouse-right-outlined.png";
  private const string IconPath_MouseMiddle = "res://assets/control_icons/mouse-middle-outlined.png";
  private const string IconPath_KeyboardWasd = "res://assets/control_icons/key-keyboard-wasd-outlined.png";
  private const string IconPath_KeyboardArrows = "res://assets/control_icons/key-keyboard-arrows-outlined.png";
  private const string IconPath_KeyH = "res://assets/control_icons/key-h-outlined.png";

  /// <summary>
  /// Height is the icon height in pixels. Every icon in the row uses the same height, and its width
  /// comes from the texture's aspect ratio.
  /// </summary>
  private record struct ControlRow(string Label, string[] IconPaths, float Height);

  /// <summary>
  /// Array order is display order. "Pan Camera" appears twice: once for the mouse, and once for the
  /// keyboard with two icons at double height (128).
  /// </summary>
  private static readonly ControlRow[] Rows = [
    new("Interact", [IconPath_MouseLeft], 64),
    new("Pan Camera", [IconPath_MouseRight], 64),
    new("Zoom Camera", [IconPath_MouseMiddle], 64),
    new("Pan Camera", [IconPath_KeyboardWasd, IconPath_KeyboardArrows], 128),
    new("Toggle History", [IconPath_KeyH], 64)
  ];

  public override void _Ready() {
    var controlsContainer = GetNode<VBoxContainer>("%ControlRowList");
    PopulateRows(controlsContainer);
  }

  private static void PopulateRows(VBoxContainer container) {
    foreach (var row in Rows) {
      container.AddChild(BuildRow(row));
    }
  }

  /// <summary>
  /// The fixed 360 px minimum label width keeps the labels of all rows in one aligned column. The
  /// 40 px separation spaces the label from the icons.
  /// </summary>
  private static HBoxContainer BuildRow(ControlRow row) {
    var hbox = new HBoxContainer();
    hbox.AddThemeConstantOverride("separation", 40);

    var label = new Label {
      Text = row.Label,
      CustomMinimumSize = new Vector2(360, 0),
      HorizontalAlignment = HorizontalAlignment.Right,
      VerticalAlignment = VerticalAlignment.Top
    };

    hbox.AddChild(label);

    foreach (string path in row.IconPaths) {
      // The minimum size fixes only the height. FitWidthProportional derives the width, so a 2:1
      // texture at height 64 would be 128 wide.
      var icon = new TextureRect {
        Texture = ResourceLoader.Load<Texture2D>(path),
        CustomMinimumSize = new Vector2(0, row.Height),
        ExpandMode = TextureRect.ExpandModeEnum.FitWidthProportional,
      };

      hbox.AddChild(icon);
    }

    return hbox;
  }
}
