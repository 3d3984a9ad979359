/*
 * Fills the window width with vertical strips of tiled card backs that scroll forever, with
 * neighbouring strips moving in opposite directions. The layer's visibility follows the node two
 * levels up.
 */
using Godot;
using System.Collections.Generic;
using Godot.Collections;

namespace Gnostica.Client.Components.Pregame;

[GlobalClass]
public partial class BackgroundScrollLayer : CanvasLayer
{
	private Node2D _parent;
	private readonly List<TextureRect> _scrollers = new();
	private Tween _scrollTween;

	public override void _Ready()
	{
		_parent = GetNode<Node2D>("../..");
		_parent.VisibilityChanged += OnParentVisibilityChanged;
		Visible = _parent.Visible;
	}

	private void OnParentVisibilityChanged()
	{
		Visible = _parent.Visible;
	}

	public override void _ExitTree()
	{
		_parent.VisibilityChanged -= OnParentVisibilityChanged;
	}

	public void SetSize(Vector2I size)
	{
		// Each call rebuilds the strips from nothing, so a resize leaves no old strips or tweens
		// behind.
		_scrollTween?.Kill();
		foreach (var v in _scrollers)
		{
			v.Free();
		}
		_scrollers.Clear();

		const int verticalSizeExtra = 540;

		var height = size.Y + verticalSizeExtra;

		// Strips are 270 px wide with a 5 px gap, so a width of 1000 gives strips at x = 0, 275,
		// 550 and 825.
		for (var x = 0; x < size.X; x += 275)
		{
			var item = new TextureRect
			{
				Texture = GD.Load<Texture2D>("res://assets/cards/_back_noborder.png"),
				Position = new Vector2(x, -270),
				Size = new Vector2(270, height),
				StretchMode = TextureRect.StretchModeEnum.Tile
			};
			AddChild(item, forceReadableName: false, @internal: Node.InternalMode.Disabled);
			_scrollers.Add(item);
		}

		_scrollTween = CreateTween().SetLoops(0).SetParallel();
		
		for (var i = 0; i < _scrollers.Count; i++)
		{
			var item = _scrollers[i];

			// Each strip starts at -270. Even indices slide up to -540 and odd ones slide down to
			// 0, each over 12 seconds.
			var toY = i % 2 == 1 ? 0 : -verticalSizeExtra;

			_scrollTween.TweenProperty(item, PropertyNodePaths.PositionY, toY, 12).FromCurrent();
		}
	}
}
