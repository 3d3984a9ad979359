using System;
using Gnostica.Game;
using Godot;

namespace Gnostica.Client.Screens.Tabletop;

/// <summary>
/// Asks which action the Magician performs: one button each for Create, Grow, Move and Shrink.
/// </summary>
public partial class MagicianDisambiguationPanel : Node2D
{
    private static readonly MinionActionType[] Choices =
        [MinionActionType.Create, MinionActionType.Grow, MinionActionType.Move, MinionActionType.Shrink];

    public event EventHandler<MagicianActionDisambiguationEventArgs>? MagicianActionDisambiguated;

    public override void _Ready()
    {
        foreach (var choice in Choices)
        {
            GetNode<Button>($"%{choice}").Pressed += () => MagicianActionDisambiguated?.Invoke(
                this, new MagicianActionDisambiguationEventArgs { ActionType = choice });
        }
    }
}
