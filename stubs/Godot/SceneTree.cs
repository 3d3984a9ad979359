// Stand-in for the Godot engine (not the engine): the scene tree and the project settings, written from the calls in src/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Godot;

/// <summary>Delivers input to the controls under it.</summary>
public partial class Viewport : Node
{
    /// <summary>Where the pointer is, from the last mouse event pushed.</summary>
    public Vector2 MousePosition { get; private set; }

    /// <summary>Stops the event being delivered from going further.</summary>
    public void SetInputAsHandled() => InputEvent.Current?.Accept();

    /// <summary>Raised when the size changes (the stand-in's only sized viewport is the window).</summary>
    public event System.Action? SizeChanged;

    private protected void OnSizeChanged() => SizeChanged?.Invoke();
}

/// <summary>The window; its size can be set by the host, which raises SizeChanged.</summary>
public partial class Window : Viewport
{
    private Vector2I _size = new(1920, 1080);

    public Vector2I Size
    {
        get => _size;
        set
        {
            _size = value;
            OnSizeChanged();
        }
    }
}

public static partial class DisplayServer
{
    public static Vector2I WindowGetSize(int windowId = 0) => SceneTree.Current?.Root.Size ?? new Vector2I(1920, 1080);
}

/// <summary>The tree of nodes the host runs; nodes added under Root enter it.</summary>
public partial class SceneTree : GodotObject
{
    public SceneTree()
    {
        Root = new Window { Name = "root" };
        Root.Tree = this;
        Install();
    }

    public Window Root { get; }

    /// <summary>The world of the tree's 2D nodes.</summary>
    internal World2D World => _world ??= new World2D(Root);

    private World2D? _world;
}

/// <summary>Reads project.godot and maps res:// and user:// to folders.</summary>
public static partial class ProjectSettings
{
    private static Dictionary<string, string>? _settings;

    /// <summary>The folder that holds project.godot: found upwards from the working and the program folder.</summary>
    public static string ProjectDirectory { get; set; } = FindProjectDirectory();

    /// <summary>The folder user:// stands for; the host sets it from --user-dir.</summary>
    public static string UserDirectory { get; set; } = Path.GetFullPath("user");

    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("res://")) return Path.Combine(ProjectDirectory, path[6..]);
        if (!path.StartsWith("user://")) return path;
        Directory.CreateDirectory(UserDirectory);
        return Path.Combine(UserDirectory, path[7..]);
    }

    /// <summary>A setting as "section/key" (e.g. "application/config/version"), or default.</summary>
    public static Variant GetSetting(string name, Variant @default = default)
    {
        _settings ??= Read(Path.Combine(ProjectDirectory, "project.godot"));
        return _settings.TryGetValue(name, out var value) ? new Variant(value) : @default;
    }

    private static Dictionary<string, string> Read(string file)
    {
        var settings = new Dictionary<string, string>();
        var section = "";
        foreach (var line in File.Exists(file) ? File.ReadAllLines(file) : [])
        {
            if (Regex.Match(line, @"^\[(.+)\]$") is { Success: true } header) section = header.Groups[1].Value + "/";
            else if (Regex.Match(line, @"^([\w/]+)=(.*)$") is { Success: true } entry)
                settings[section + entry.Groups[1].Value] = entry.Groups[2].Value.Trim('"');
        }
        return settings;
    }

    private static string FindProjectDirectory()
    {
        foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
        {
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "project.godot"))) return dir.FullName;
        }
        return Directory.GetCurrentDirectory();
    }
}

public partial class SceneTree
{
    /// <summary>Ends the tree: every node leaves it, and it stops being the current tree.</summary>
    public void Quit(int exitCode = 0)
    {
        foreach (var child in Root.GetChildren()) Root.RemoveChild(child);
        if (_current == this) _current = null;
    }
}
