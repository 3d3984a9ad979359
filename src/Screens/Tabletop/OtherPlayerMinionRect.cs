using System.Linq;
using Gnostica.Client.Components;
using Gnostica.Game;
using Godot;
using Minion = Gnostica.Client.Components.Minion.Minion;

namespace Gnostica.Client.Screens.Tabletop;

/// <summary>
/// The pointer area over one of an opponent's stash stacks. When dragging is permitted it glows,
/// and a press lifts a new piece of that size from the opponent's stash onto the table under the
/// pointer; a cancelled drag puts it back (frees it).
/// </summary>
public partial class OtherPlayerMinionRect : Control
{
    private static readonly PackedScene MinionScene = ResourceLoader.Load<PackedScene>("res://scenes/components/minion/minion.tscn");
    private static readonly ShaderMaterial InteractableMaterial = ResourceLoader.Load<ShaderMaterial>("res://scenes/components/interactable_shader_material.tres");

    private InteractionFlags _permittedInteractions;
    private Player? _player;

    /// <summary>The size of the stack this area covers; the scene sets it.</summary>
    [Export]
    public MinionSize MinionSize { get; set; }

    public Player Player
    {
        set => _player = value;
    }

    public InteractionFlags PermittedInteractions
    {
        get => _permittedInteractions;
        set
        {
            _permittedInteractions = value;
            Material = value.HasFlag(InteractionFlags.Drag) ? InteractableMaterial : null;
        }
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is not InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true } press
            || !PermittedInteractions.HasFlag(InteractionFlags.Drag)
            || _player?.Stash.FirstOrDefault(m => m.Size == MinionSize) is not { } stashMinion)
        {
            return;
        }
        AcceptEvent();

        var minion = MinionScene.Instantiate<Minion>();
        minion.Faction = _player.Faction;
        minion.Color = _player.Color;
        minion.OwnerId = _player.Id;
        minion.Ordinal = stashMinion.Id.Ordinal;
        minion.Size = MinionSize;
        minion.Orientation = MinionOrientation.Up;
        minion.PermittedInteractions = InteractionFlags.Drag;
        // The piece goes to the play area, which holds the board and its drop zones, under the
        // pointer.
        var playArea = GetTree().GetFirstNodeInGroup(NodeGroupNames.PlayArea) as CanvasItem;
        var pointer = GetGlobalTransformWithCanvas() * press.Position;
        minion.Position = playArea != null ? playArea.GetGlobalTransformWithCanvas().AffineInverse() * pointer : pointer;
        (playArea ?? (Node)GetTree().Root).AddChild(minion);
        minion.DragEnded += OnMinionDragEnded;
        minion.Dropped += OnMinionDropped;
        minion.ForceStartDrag();
    }

    private void OnMinionDragEnded(object? sender, MinionEventArgs e)
    {
        Release(e.Minion!);
        e.Minion!.QueueFree();
    }

    private void OnMinionDropped(object? sender, MinionDroppedEventArgs e) => Release(e.Minion!);

    private void Release(Minion minion)
    {
        minion.DragEnded -= OnMinionDragEnded;
        minion.Dropped -= OnMinionDropped;
    }
}
