using Godot;

namespace Gnostica.Client.Screens.Tabletop;

/// <summary>Turns its sprite once a second while the table waits for the first game state.</summary>
public partial class LoadingSpinner : Node2D
{
    private const float DegreesPerSecond = 360f;

    public override void _Process(double delta)
    {
        RotationDegrees = (RotationDegrees + (float)delta * DegreesPerSecond) % 360f;
    }
}
