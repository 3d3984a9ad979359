/*
 * Lets a minion be dropped on another player's area. While targeted, its %DropImage sprite wears a
 * shared highlight shader, which is removed when untargeted. _Ready looks up that sprite, so it
 * must run before SetTargeted or RemoveTargeted.
 */
using Gnostica.Game;
using Godot;

namespace Gnostica.Client.Components.Minion;

public partial class OtherPlayerDropZone : Area2D, IMinionDropTarget
{
    /// <summary>
    /// Loaded once for the type and shared by every instance.
    /// </summary>
    private static readonly ShaderMaterial _targetedShader =
        ResourceLoader.Load<ShaderMaterial>("res://scenes/components/drop_target_active_shader_material.tres");
    private Sprite2D _image;
    private Area2D _collisionArea;
    private bool _isTargeted;

    public bool CanDrop { get; set; } = true;
    public Node2D Node => this;
    public MinionOrientation Orientation => MinionOrientation.Up;
    public BoardSpace BoardSpace => null;
    public Vector2 DropPosition => new(178, 67);

    public void SetTargeted()
    {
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
