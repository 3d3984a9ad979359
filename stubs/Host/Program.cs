// The host that stands in for the Godot engine's player: it builds the tree with the autoloaded Game
// and the main scene's Main, steps frames, and takes short commands on standard input:
//   call <node path> <method> [args]   deliver a signal the scene would connect to a script method
//   set <node path> <property> <value> type into a field, choose an option
//   wait <frames>                      let frames pass
//   mouse <x> <y> [down|up|rightdown|rightup|wheelup|wheeldown]
//                                      move the pointer there, then press or release the left or the
//                                      right button, or turn the wheel a notch
//   click <node path> [n]              click the control there (or the one holding the node there)
//                                      as a pointer would: its gui_input, and a button's toggled and
//                                      pressed; an option button's or a menu button's n-th item, a
//                                      rich text's n-th link; a control not shown is not clicked
//   press <action>                     press and release an input action of project.godot (move_left,
//                                      zoom_in, toggle_action_history ...)
//   show                               print the visible labels, buttons, menus, fields, choices,
//                                      sliders and dialogs, where the camera looks, and where the
//                                      cards, minions, drop zones and opponents' stash stacks are
// Options: --user-dir <folder> (user://, default ./user), --frames <n> (stop after n frames).
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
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
                var (button, presses) = words.ElementAtOrDefault(3) switch
                {
                    null => (MouseButton.None, Array.Empty<bool>()),
                    "down" or "up" => (MouseButton.Left, [words[3] == "down"]),
                    "rightdown" or "rightup" => (MouseButton.Right, [words[3] == "rightdown"]),
                    "wheelup" => (MouseButton.WheelUp, [true, false]),
                    "wheeldown" => (MouseButton.WheelDown, [true, false]),
                    _ => throw new ArgumentException($"unknown button {words[3]}"),
                };
                foreach (var pressed in presses) tree.Root.PushInput(new InputEventMouseButton { Position = at, ButtonIndex = button, Pressed = pressed });
                return 0;
            case "click":
                Click(Find(words[1]), words.Length > 2 ? int.Parse(words[2]) : 0);
                return 0;
            case "press":
                foreach (var pressed in new[] { true, false }) tree.Root.PushInput(new InputEventAction { Action = words[1], Pressed = pressed });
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

    /// <summary>A pointer click on the control (or the one holding the node): pressed and released on it.</summary>
    private static void Click(Node node, int n)
    {
        while (node is not Control) node = node.GetParent() ?? throw new ArgumentException($"{node.Name} is in no control");
        var control = (Control)node;
        if (!control.IsVisibleInTree()) throw new ArgumentException($"{control.Name} is not shown");
        foreach (var pressed in new[] { true, false })
        {
            var click = new InputEventMouseButton { Position = control.Size / 2, ButtonIndex = MouseButton.Left, Pressed = pressed }; // in the control's own space
            control._GuiInput(click);
            control.EmitSignal(Control.SignalName.GuiInput, new Variant(click));
        }
        switch (control)
        {
            case MenuButton { Disabled: false } menu:
                menu.GetPopup().EmitSignal(PopupMenu.SignalName.IdPressed, menu.GetPopup().GetItemId(n));
                break;
            case OptionButton { Disabled: false } options:
                options.Select(n);
                options.EmitSignal(OptionButton.SignalName.ItemSelected, n);
                break;
            case BaseButton { Disabled: false } button:
                if (button.ToggleMode) button.ButtonPressed = !button.ButtonPressed;
                button.EmitSignal(BaseButton.SignalName.Pressed);
                break;
            case RichTextLabel text:
                var link = Regex.Matches(text.Text, @"\[url=([^\]]+)\]")[n].Groups[1].Value;
                text.EmitSignal(RichTextLabel.SignalName.MetaClicked, link);
                break;
        }
    }

    private static void Show(Node node, string path)
    {
        foreach (var child in node.GetChildren())
        {
            if (child is CanvasItem { Visible: false } or CanvasLayer { Visible: false } or Window { Visible: false }) continue;
            var childPath = path.Length == 0 ? child.Name.ToString() : $"{path}/{child.Name}";
            var text = child switch
            {
                Label label => $"label \"{label.Text}\"",
                OptionButton options => $"options {string.Join(", ", Enumerable.Range(0, options.ItemCount).Select(i => (i == options.Selected ? "*" : "") + options.GetItemText(i)))}",
                MenuButton menu => $"menu \"{menu.Text}\": {string.Join(", ", Enumerable.Range(0, menu.GetPopup().ItemCount).Select(menu.GetPopup().GetItemText))}",
                Button button => $"button \"{button.Text}\"{(button.ButtonPressed ? " (pressed)" : "")}",
                LineEdit field => $"field \"{field.Text}\"",
                Godot.Range range => $"slider {range.Value.ToString(CultureInfo.InvariantCulture)}",
                RichTextLabel rich => $"text \"{rich.Text.ReplaceLineEndings(" ")}\"",
                AcceptDialog dialog => $"dialog \"{dialog.DialogText}\"",
                Camera2D camera => $"camera at {camera.Position} zoom {camera.Zoom.X.ToString(CultureInfo.InvariantCulture)}",
                Components.Card.Card card => $"card {card.CardId} at {card.GlobalPosition}",
                Components.Minion.Minion minion => $"minion {minion.OwnerId} {minion.Ordinal} {minion.Size} {minion.Orientation} at {minion.GlobalPosition}",
                Node2D zone and (ICardDropTarget or IMinionDropTarget) => $"drop zone at {zone.GlobalPosition}",
                Screens.Tabletop.OtherPlayerMinionRect stack => $"stash stack {stack.MinionSize} at {stack.GetGlobalTransform() * (stack.Size / 2)}",
                _ => null,
            };
            if (text != null) Console.WriteLine($"{childPath}: {text}{(child is BaseButton { Disabled: true } ? " (disabled)" : "")}");
            Show(child, childPath);
        }
    }
}
