// Stand-in for the Godot engine (not the engine): the mouse cursor and interface sound players, written from the calls in src/. Nothing is shown or heard.
namespace Godot;

public static partial class Input
{
    /// <summary>Sets the mouse cursor's image (null: the system cursor); the stand-in shows no cursor, it keeps the image.</summary>
    public static void SetCustomMouseCursor(Resource? image) => CustomMouseCursor = image;
}

/// <summary>A sound player without a position (interface sounds, music); the stand-in only tracks play and stop.</summary>
public partial class AudioStreamPlayer : Node
{
    public AudioStream? Stream { get; set; }
    public bool Playing { get; private set; }

    public void Play(float fromPosition = 0) => Playing = true;

    public void Stop() => Playing = false;
}

/// <summary>A list of streams played one after another.</summary>
public partial class AudioStreamPlaylist : AudioStream
{
    private readonly System.Collections.Generic.Dictionary<int, AudioStream?> _streams = new();

    public bool Loop { get; set; }
    public int StreamCount { get; set; }

    public void SetListStream(int streamIndex, AudioStream? stream) => _streams[streamIndex] = stream;
}
