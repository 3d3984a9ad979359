/*
 * A scroll container that accepts mouse wheel button events, so neither it nor any enclosing
 * container scrolls on them. All other input goes on to normal ScrollContainer handling.
 */
using Godot;

namespace Gnostica.Client.Screens.Tabletop;

public partial class NoWheelScrollContainer : ScrollContainer
{
  public override void _GuiInput(InputEvent @event)
  {
    if (@event is InputEventMouseButton mouseButton &&
        (mouseButton.ButtonIndex == MouseButton.WheelUp
      || mouseButton.ButtonIndex == MouseButton.WheelDown
      || mouseButton.ButtonIndex == MouseButton.WheelLeft
      || mouseButton.ButtonIndex == MouseButton.WheelRight)
    )
    {
        // Consume the event so it doesn't bubble up to outer scrollers
        AcceptEvent();
        return;
    }

    base._GuiInput(@event);
  }
}
