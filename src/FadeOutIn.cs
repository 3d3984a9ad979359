using System;
using Godot;

namespace Gnostica.Client;

/// <summary>
/// A screen transition: fades to black, raises <see cref="FadedOut"/> so the screens can be
/// swapped unseen, fades back in, raises <see cref="FadedIn"/> and frees itself.
/// </summary>
public partial class FadeOutIn : ColorRect
{
    private const double FadeSeconds = 0.3;

    public event EventHandler? FadedOut;
    public event EventHandler? FadedIn;

    public override async void _Ready()
    {
        Color = Colors.Black;
        Size = DisplayServer.WindowGetSize();
        Modulate = Colors.Transparent;

        var fadeOut = CreateTween();
        fadeOut.TweenProperty(this, PropertyNodePaths.ModulateAlpha, 1f, FadeSeconds);
        await ToSignal(fadeOut, Tween.SignalName.Finished);
        FadedOut?.Invoke(this, EventArgs.Empty);

        var fadeIn = CreateTween();
        fadeIn.TweenProperty(this, PropertyNodePaths.ModulateAlpha, 0f, FadeSeconds);
        await ToSignal(fadeIn, Tween.SignalName.Finished);
        FadedIn?.Invoke(this, EventArgs.Empty);
        QueueFree();
    }
}
