// Stand-in for the Godot engine (not the engine): folders, writing files and overriding project settings, written from the calls in src/.
using System.IO;

namespace Godot;

/// <summary>An open folder under res://, user:// or an absolute path.</summary>
public partial class DirAccess : GodotObject
{
    private readonly string _directory;

    private DirAccess(string directory) => _directory = directory;

    /// <summary>Opens an existing folder, or null.</summary>
    public static DirAccess? Open(string path)
    {
        var directory = ProjectSettings.GlobalizePath(path);
        return Directory.Exists(directory) ? new DirAccess(directory) : null;
    }

    /// <summary>Whether the file (relative to this folder, or absolute) exists.</summary>
    public bool FileExists(string path) => File.Exists(Path.Combine(_directory, ProjectSettings.GlobalizePath(path)));

    /// <summary>Deletes the file (relative to this folder, or absolute).</summary>
    public Error Remove(string path)
    {
        var file = Path.Combine(_directory, ProjectSettings.GlobalizePath(path));
        if (!File.Exists(file)) return Error.Failed;
        File.Delete(file);
        return Error.Ok;
    }
}

public partial class FileAccess
{
    /// <summary>Writes the text as UTF-8 at the current position, with no newline.</summary>
    public bool StoreString(string @string)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(@string);
        _stream.Write(bytes);
        _stream.Flush();
        return true;
    }
}

public static partial class ProjectSettings
{
    /// <summary>Sets a setting for this run ("section/key"); null erases it.</summary>
    public static void SetSetting(string name, Variant value)
    {
        _settings ??= Read(Path.Combine(ProjectDirectory, "project.godot"));
        if (value.Obj == null) _settings.Remove(name);
        else _settings[name] = value.ToString();
    }
}
