// Stand-in for the Godot engine (not the engine): sprites, particles and sound players, written from the calls in src/. Nothing is drawn or heard.
using System;

namespace Godot;

public partial class Sprite2D : Node2D
{
    public Texture2D? Texture { get; set; }
}

public partial class GpuParticles2D : Node2D
{
    public bool Emitting { get; set; }
}

public partial class AudioStream : Resource { }

public partial class AudioStreamRandomizer : AudioStream { }

/// <summary>A sound player: the stand-in tracks play and stop; its streams are blank, so a sound ends with the main loop's next deferred calls, or on Stop.</summary>
public partial class AudioStreamPlayer2D : Node2D
{
    public AudioStream? Stream { get; set; }
    public bool Playing { get; private set; }

    /// <summary>Raised when a sound has ended.</summary>
    public event Action? Finished;

    public void Play(float fromPosition = 0)
    {
        Playing = true;
        SceneTree.EnqueueOnMainLoop(Stop);
    }

    public void Stop()
    {
        if (!Playing) return;
        Playing = false;
        Finished?.Invoke();
    }
}
