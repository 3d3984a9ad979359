using System.Linq;
using Godot;

namespace Gnostica.Tests;

internal static class TreeSteps
{
    /// <summary>
    /// Lets frames pass until every tween that ends has ended and none has started for five frames
    /// (so what awaited one has run too), at most <paramref name="maxFrames"/>; calls
    /// <paramref name="each"/> after every frame.
    /// </summary>
    public static void Animate(this SceneTree tree, System.Action? each = null, int maxFrames = 1200)
    {
        var still = 0;
        for (var frame = 0; frame < maxFrames && still < 5; frame++)
        {
            tree.Step();
            each?.Invoke();
            still = tree.GetProcessedTweens().All(t => t.GetLoopsLeft() < 0) ? still + 1 : 0;
        }
    }
}
