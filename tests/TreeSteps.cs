using System.Linq;
using Gnostica.Client.Screens.Tabletop;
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

    /// <summary>Presses the skip button the table's turn guidance offers for the current step, and lets it play out.</summary>
    public static void Skip(this SceneTree tree, Tabletop table)
    {
        var rows = table.GetTurnGuidancePanel().GetNode<VBoxContainer>("%GuidanceTree").GetChildren().Where(r => !r.IsQueuedForDeletion());
        rows.SelectMany(r => r.GetChildren()).OfType<Button>().Single().EmitSignal(BaseButton.SignalName.Pressed);
        tree.Animate();
    }
}
