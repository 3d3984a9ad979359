/*
 * Keeps the background colour rect and the scrolling strips the same size as the window.
 */
using Godot;
using Godot.Collections;

namespace Gnostica.Client.Components.Pregame;

[GlobalClass]
public partial class BackgroundScrollRoot : Node2D
{
	private ColorRect _background;
	private BackgroundScrollLayer _scrollLayer;
	public override void _Ready()
	{
		_background = GetNode<ColorRect>("%Background");
		_scrollLayer = GetNode<BackgroundScrollLayer>("%BackgroundScrollLayer");
		// This is called once up front, because SizeChanged only reports later resizes.
		OnWindowResized();
		GetTree().Root.SizeChanged += OnWindowResized;
	}
	
	public override void _ExitTree()
	{
		GetTree().Root.SizeChanged -= OnWindowResized;
	}

	public void OnWindowResized()
	{
		var size = DisplayServer.WindowGetSize();
		_background.Size = size;
		_scrollLayer.SetSize(size);
	}
}
