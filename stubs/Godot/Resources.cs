// Stand-in for the Godot engine (not the engine): resources and files. Missing art loads as a blank resource.
using System;
using System.IO;

namespace Godot;

public class Resource : GodotObject
{
    public string ResourcePath { get; set; } = "";
}

public class Texture2D : Resource { }

public static class ResourceLoader
{
    /// <summary>Loads a resource: here a blank instance of T that remembers its path.</summary>
    public static T Load<T>(string path) where T : Resource, new() => new() { ResourcePath = path };
}

/// <summary>Reads and writes files under res:// (the project folder) and user:// (the host's user folder).</summary>
public sealed class FileAccess : IDisposable
{
    public enum ModeFlags { Read = 1, Write = 2, ReadWrite = 3, WriteRead = 7 }

    private readonly FileStream _stream;

    private FileAccess(FileStream stream) => _stream = stream;

    public static FileAccess? Open(string path, ModeFlags flags)
    {
        var file = ProjectSettings.GlobalizePath(path);
        try
        {
            return new FileAccess(flags == ModeFlags.Read ? File.OpenRead(file)
                : new FileStream(file, flags == ModeFlags.Write ? FileMode.Create : FileMode.OpenOrCreate));
        }
        catch (IOException)
        {
            return null;
        }
    }

    public string GetAsText()
    {
        _stream.Position = 0;
        return new StreamReader(_stream).ReadToEnd();
    }

    public void Dispose() => _stream.Dispose();
}

public static class OS
{
    /// <summary>The stand-in has no desktop: it records the last address it was asked to open.</summary>
    public static string? LastShellOpened { get; private set; }

    public static Error ShellOpen(string uri)
    {
        LastShellOpened = uri;
        return Error.Ok;
    }
}

public enum Error { Ok = 0, Failed = 1 }
