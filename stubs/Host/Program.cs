// The host that stands in for the Godot engine's player: it runs the client's code on the engine stand-in.
// It starts Main once Main compiles (see README.md); until then it only builds the tree.
using Godot;

namespace Gnostica.Client;

public static class Program
{
    public static int Main(string[] args)
    {
        var tree = new SceneTree();
        System.Console.WriteLine($"{ProjectSettings.GetSetting("application/config/name")} {ProjectSettings.GetSetting("application/config/version")}: the host cannot start the client yet (src/Main.cs does not compile).");
        return tree.Root.GetChildCount() == 0 ? 0 : 1;
    }
}
