/*
 * Marks a spot where a minion can be dropped. It shows its first child sprite only while CanDrop
 * is true, and puts a highlight shader on that sprite while it is targeted. It reports a drop
 * offset chosen by its exported Orientation.
 */
using Godot;
using Gnostica.Game;
using System.Collections.Generic;

namespace Gnostica.Client.Components.Minion;

[GlobalClass]
public partial class DropZone : Area2D, IMinionDropTarget
{
	private static readonly ShaderMaterial _targetedShader = ResourceLoader.Load<ShaderMaterial>("res://scenes/components/drop_target_active_shader_material.tres");

	/// <summary>
	/// Offsets are 90 px from the zone's centre for each compass direction, so East gives (90, 0).
	/// Unspecified and Up stay at the centre.
	/// </summary>
	public static readonly Dictionary<MinionOrientation, Vector2> PositionForOrientation =
		new()
		{
			{ MinionOrientation.Unspecified, Vector2.Zero },
			{ MinionOrientation.North, new Vector2(0, -90) },
			{ MinionOrientation.East, new Vector2(90, 0) },
			{ MinionOrientation.South, new Vector2(0, 90) },
			{ MinionOrientation.West, new Vector2(-90, 0)},
			{ MinionOrientation.Up, Vector2.Zero }
		};

	private Sprite2D _image;
	private bool _canDrop;
	private bool _isTargeted;

	public bool CanDrop
	{
		get => _canDrop;
		set
		{
			_canDrop = value;
			// Before _Ready, _image is unset, so the value is only stored here; _Ready applies it
			// later.
			if (IsNodeReady())
			{
				UpdateDropVisibility();
			}
		}
	}

	public Node2D Node => this;

	public Vector2 DropPosition => PositionForOrientation[Orientation];
	
	[Export] public MinionOrientation Orientation { get; set; }

	public void SetTargeted()
	{
		// The flag makes repeated calls no-ops, and RemoveTargeted mirrors it.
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

	public BoardSpace BoardSpace { get; set; }

	public override void _Ready()
	{
		// This expects the first child to be the Sprite2D.
		_image = GetChild<Sprite2D>(0);
		UpdateDropVisibility();
	}

	private void UpdateDropVisibility()
	{
		_image.Visible = _canDrop;
	}
}
