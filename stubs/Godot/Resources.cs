// Stand-in for the Godot engine (not the engine): resources and files. Missing art loads as a blank resource.
using System;
using System.IO;

namespace Godot;

public partial class Resource : GodotObject
{
    public string ResourcePath { get; set; } = "";

    /// <summary>A copy of the resource (shallow: the stand-in's resources hold plain values).</summary>
    public Resource Duplicate(bool subresources = false) => (Resource)MemberwiseClone();
}

public partial class Texture : Resource { }

/// <summary>An image; the stand-in's blank images have the size they are given (none by default).</summary>
public partial class Texture2D : Texture
{
    public Vector2 Size { get; set; }

    public virtual Vector2 GetSize() => Size;
}

/// <summary>A texture made of a diffuse image (and, in the engine, normal and specular maps).</summary>
public partial class CanvasTexture : Texture2D
{
    public Texture2D? DiffuseTexture { get; set; }

    public override Vector2 GetSize() => DiffuseTexture?.GetSize() ?? Size;
}

public partial class Material : Resource { }

/// <summary>A shader's material; the stand-in draws nothing, so it keeps no parameters.</summary>
public partial class ShaderMaterial : Material
{
    public void SetShaderParameter(StringName param, Variant value) { }
}

/// <summary>A curve resource; a blank one samples 0 everywhere.</summary>
public partial class Curve : Resource
{
    public float Sample(float offset) => 0f;
}

/// <summary>A scene file. Scenes are not written: instantiating one constructs the scripted class.</summary>
public partial class PackedScene : Resource
{
    /// <summary>
    /// Raised for each node that stands in for a scene's, so the host can give it what its scene
    /// would: with no owner for a scene instantiated, with the node that looked it up for a node
    /// made where the scene would have held it (see <see cref="Node.GetNode{T}"/>).
    /// </summary>
    public static event Action<Node, Node?>? Instantiated;

    public T Instantiate<T>() where T : Node, new()
    {
        var node = new T();
        Instantiated?.Invoke(node, null);
        return node;
    }

    internal static void MadeFor(Node owner, Node node) => Instantiated?.Invoke(node, owner);
}

public static partial class ResourceLoader
{
    public enum CacheMode { Ignore, Reuse, Replace, IgnoreDeep, ReplaceDeep }

    /// <summary>Loads a resource: here a blank instance of T that remembers its path.</summary>
    public static T Load<T>(string path, string? typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : Resource, new()
        => new() { ResourcePath = path };
}

/// <summary>Reads and writes files under res:// (the project folder) and user:// (the host's user folder).</summary>
public partial class FileAccess : IDisposable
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

public static partial class OS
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
