/*
 * Acts as a drop target for one board space, shown as highlighted by giving its first child sprite
 * a shared shader material while targeted and clearing it when no longer targeted; it joins the
 * drop-zone group once ready.
 */
using Gnostica.Game;
using Godot;
using Godot.Collections;

namespace Gnostica.Client.Components.Card;

public partial class DropZone : Area2D, ICardDropTarget
{
    /// <summary>
    /// Loaded once and shared by every drop zone.
    /// </summary>
    private static readonly ShaderMaterial _targetedShader =
        ResourceLoader.Load<ShaderMaterial>("res://scenes/components/drop_target_active_shader_material.tres");
    public bool CanDrop { get; set; } = true;
    public Node2D Node => this;
    private Sprite2D _image;
    private bool _isTargeted;
    private BoardSpace _boardSpace;


    public override void _Ready()
    {
        // The first child must be the Sprite2D to highlight.
        _image = GetChild<Sprite2D>(0);
        AddToGroup(NodeGroupNames.DropZones);
    }

    public void RemoveTargeted()
    {
        // The flag makes repeated calls do nothing.
        if (_isTargeted)
        {
            _image.Material = null;
            _isTargeted = false;
        }
    }

    public void SetTargeted()
    {
        if (!_isTargeted)
        {
            _image.Material = _targetedShader;
            _isTargeted = true;
        }
    }

    public BoardSpace BoardSpace
    {
        get => _boardSpace;
        set => _boardSpace = value;
    }
}
