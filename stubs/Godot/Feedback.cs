// Stand-in for the Godot engine (not the engine): the mouse cursor and interface sound players, written from the calls in src/. Nothing is shown or heard.
namespace Godot;

public static partial class Input
{
    /// <summary>Sets the mouse cursor's image (null: the system cursor); the stand-in shows no cursor, it keeps the image.</summary>
    public static void SetCustomMouseCursor(Resource? image) => CustomMouseCursor = image;
}

/// <summary>A sound player without a position (interface sounds); the stand-in only tracks Play.</summary>
public partial class AudioStreamPlayer : Node
{
    public bool Playing { get; private set; }

    public void Play(float fromPosition = 0) => Playing = true;
}
