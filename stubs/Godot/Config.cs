// Stand-in for the Godot engine (not the engine): settings files and the Variant reads they need, written from the calls in src/.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Godot;

/// <summary>
/// Sections of keys and values, saved as "[section]" and "key=value" lines. Values read back from a
/// file are text, which the Variant conversions (AsSingle, AsBool, ToString) read.
/// </summary>
public partial class ConfigFile : GodotObject
{
    private readonly Dictionary<string, Dictionary<string, Variant>> _sections = new();

    public void SetValue(string section, string key, Variant value)
    {
        if (!_sections.TryGetValue(section, out var keys)) _sections[section] = keys = new();
        keys[key] = value;
    }

    public Variant GetValue(string section, string key, Variant @default = default)
        => _sections.TryGetValue(section, out var keys) && keys.TryGetValue(key, out var value) ? value : @default;

    /// <summary>Replaces the contents with the file's; a missing file fails and leaves them as they were.</summary>
    public Error Load(string path)
    {
        var file = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(file)) return Error.Failed;
        _sections.Clear();
        var section = "";
        foreach (var line in File.ReadAllLines(file))
        {
            if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
            else if (line.IndexOf('=') is > 0 and var equals) SetValue(section, line[..equals], line[(equals + 1)..]);
        }
        return Error.Ok;
    }

    public Error Save(string path)
    {
        var lines = _sections.SelectMany(section => section.Value
            .Select(entry => $"{entry.Key}={Convert.ToString(entry.Value.Obj, CultureInfo.InvariantCulture)}")
            .Prepend($"[{section.Key}]"));
        File.WriteAllLines(ProjectSettings.GlobalizePath(path), lines);
        return Error.Ok;
    }
}

public readonly partial record struct Variant
{
    public float AsSingle() => (float)ToType(typeof(float))!;

    public bool AsBool() => (bool)ToType(typeof(bool))!;
}
