// Stands in for a setting of the (unwritten) tabletop scene: the action history panel starts hidden,
// as its toggle button starts up, so no history is fetched until the player opens it.
using System.Runtime.CompilerServices;
using Godot;
using Gnostica.Client.Screens.Tabletop;

namespace Gnostica.Client;

internal static class TabletopScene
{
    [ModuleInitializer]
    internal static void Register() => PackedScene.Instantiated += node =>
    {
        if (node is Tabletop table) table.AddChild(new ActionHistoryPanel { Name = "ActionHistoryPanel", Visible = false });
    };
}
