/*
 * Marks a stash area as a minion drop target. It reports no board space, an Up orientation and a
 * fixed drop position. While targeted, it swaps a shared shader onto its %DropImage sprite, which
 * _Ready must fetch first.
 */
using Gnostica.Game;
using Godot;

namespace Gnostica.Client.Components.Minion;

public partial class StashDropZone : Area2D, IMinionDropTarget
{
    private static readonly ShaderMaterial _targetedShader =
        ResourceLoader.Load<ShaderMaterial>("res://scenes/components/drop_target_active_shader_material.tres");
    private Sprite2D _image;
    private bool _isTargeted;

    public bool CanDrop { get; set; } = true;
    public Node2D Node => this;
    public MinionOrientation Orientation => MinionOrientation.Up;
    public BoardSpace BoardSpace => null;
    public Vector2 DropPosition => new(225, 138);

    public void SetTargeted()
    {
        // The flag turns repeated calls into no-ops, so the material changes only when the state
        // flips.
        if (!_isTargeted)
        {
            _image.Material = _targetedShader;
            _isTargeted = true;
        }
    }

    public void RemoveTargeted()
    {
        if (_isTargeted)
        {
            _image.Material = null;
            _isTargeted = false;
        }
    }

    public override void _Ready()
    {
        _image = GetNode<Sprite2D>("%DropImage");
        AddToGroup(NodeGroupNames.DropZones);
    }
}
