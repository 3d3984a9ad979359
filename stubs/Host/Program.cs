// The host that stands in for the Godot engine's player: it builds the tree with the autoloaded Game
// and the main scene's Main, steps frames, and takes short commands on standard input:
//   call <node path> <method> [args]   deliver a signal the scene would connect to a script method
//   set <node path> <property> <value> type into a field, choose an option
//   wait <frames>                      let frames pass
//   mouse <x> <y> [down|up]            move the pointer there, then press or release the left button
//   show                               print the visible labels, buttons and fields, and where the
//                                      cards, minions and drop zones are
// Options: --user-dir <folder> (user://, default ./user), --frames <n> (stop after n frames).
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using Godot;

namespace Gnostica.Client;

public static class Program
{
    public static int Main(string[] args)
    {
        string? Option(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
        ProjectSettings.UserDirectory = System.IO.Path.GetFullPath(Option("--user-dir") ?? "user");
        var maxFrames = int.TryParse(Option("--frames"), out var frames) ? frames : int.MaxValue;

        var tree = new SceneTree();
        tree.Root.AddChild(new Gnostica.Game.Game { Name = "Game" });
        tree.Root.AddChild(ResourceLoader.Load<PackedScene>(ProjectSettings.GetSetting("application/run/main_scene").ToString()).Instantiate<Main>());

        var commands = new BlockingCollection<string>();
        new Thread(() =>
        {
            while (Console.ReadLine() is { } line) commands.Add(line);
            commands.CompleteAdding();
        }) { IsBackground = true }.Start();

        var waitFrames = 0;
        for (var frame = 0; frame < maxFrames; frame++)
        {
            tree.Step();
            Thread.Sleep(16);
            if (waitFrames > 0) { waitFrames--; continue; }
            if (commands.IsCompleted) break;
            if (!commands.TryTake(out var line)) continue;
            try { waitFrames = Run(tree, line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
            catch (Exception e) { Console.WriteLine($"! {e.GetBaseException().Message}"); }
        }
        tree.Quit();
        return 0;
    }

    /// <summary>Runs one command; returns the frames to wait before the next.</summary>
    private static int Run(SceneTree tree, string[] words)
    {
        if (words.Length == 0) return 0;
        Node Find(string path) => tree.Root.GetNodeOrNull<Node>(path) ?? throw new ArgumentException($"no node {path}");
        switch (words[0])
        {
            case "call":
                Find(words[1]).Call(words[2], words.Skip(3).Select(a => new Variant(a)).ToArray());
                return 0;
            case "set":
                var node = Find(words[1]);
                var property = node.GetType().GetProperty(words[2]) ?? throw new ArgumentException($"no property {words[2]}");
                var text = string.Join(' ', words.Skip(3));
                property.SetValue(node, property.PropertyType.IsEnum ? Enum.Parse(property.PropertyType, text) : Convert.ChangeType(text, property.PropertyType));
                return 0;
            case "mouse":
                var at = new Vector2(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture));
                tree.Root.PushInput(new InputEventMouseMotion { Position = at });
                if (words.Length > 3)
                    tree.Root.PushInput(new InputEventMouseButton { Position = at, ButtonIndex = MouseButton.Left, Pressed = words[3] == "down" });
                return 0;
            case "wait":
                return int.Parse(words[1]);
            case "show":
                Show(tree.Root, "");
                return 0;
            default:
                throw new ArgumentException($"unknown command {words[0]}");
        }
    }

    private static void Show(Node node, string path)
    {
        foreach (var child in node.GetChildren())
        {
            if (child is CanvasItem { Visible: false } or CanvasLayer { Visible: false }) continue;
            var childPath = path.Length == 0 ? child.Name.ToString() : $"{path}/{child.Name}";
            var text = child switch
            {
                Label label => $"label \"{label.Text}\"",
                Button button => $"button \"{button.Text}\"{(button.Disabled ? " (disabled)" : "")}",
                LineEdit field => $"field \"{field.Text}\"",
                Components.Card.Card card => $"card {card.CardId} at {card.GlobalPosition}",
                Components.Minion.Minion minion => $"minion {minion.OwnerId} {minion.Ordinal} {minion.Size} {minion.Orientation} at {minion.GlobalPosition}",
                Node2D zone and (ICardDropTarget or IMinionDropTarget) => $"drop zone at {zone.GlobalPosition}",
                _ => null,
            };
            if (text != null) Console.WriteLine($"{childPath}: {text}");
            Show(child, childPath);
        }
    }
}
