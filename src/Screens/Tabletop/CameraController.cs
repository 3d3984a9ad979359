/*
 * Pans and zooms a Camera2D found at "../Camera" for the tabletop. Right-button drags and the move
 * actions pan it, and the zoom actions tween its zoom. Setting CameraLock to Locked makes both
 * input handlers ignore every event. A pan is kept only if the new position lies within four
 * boundaries. These start as the root viewport's size and are recomputed by UpdateCameraBoundaries
 * from the positions of this control's Node2D children.
 */
using System.Linq;
using Godot;

namespace Gnostica.Client.Screens.Tabletop;

public partial class CameraController : Control
{
  public enum CameraLockState { Locked, Unlocked }

  public CameraLockState CameraLock { get; set; }

  private Camera2D _camera;
  private float _leftBoundary;
  private float _rightBoundary;
  private float _topBoundary;
  private float _bottomBoundary;
  /// <summary>
  /// Screen position of the last drag event; each motion moves the camera by the difference from
  /// it, so dragging the mouse left moves the camera right.
  /// </summary>
  private Vector2 _previousCameraMovePosition = new Vector2(0, 0);
  // True while the right mouse button is down, so _UnhandledInput knows whether a
  // mouse-motion event should pan the camera.
  private bool _dragMovesCamera;

  private const float CAMERA_MIN_ZOOM = 0.2f;
  private const float CAMERA_MAX_ZOOM = 1.5f;
  private const float CAMERA_ZOOM_DELTA = 0.1f;
  private const int CAMERA_PAN_DELTA = 50;

  private const float CARD_SIZE = 270;

  public override void _Ready()
  {
    _camera = GetNode<Camera2D>("../Camera");
    AddToGroup(NodeGroupNames.PlayArea);
    Vector2I viewportSize = GetTree().Root.Size;

    _leftBoundary = 0;
    _rightBoundary = viewportSize.X;
    _topBoundary = 0;
    _bottomBoundary = viewportSize.Y;
  }

  // Runs only for events no UI has already consumed, so a drag that starts over a
  // Control that handles it never pans the camera.
  public override void _UnhandledInput(InputEvent @event)
  {
    if (CameraLock is CameraLockState.Locked) return;
    if (@event is InputEventMouseButton buttonEvent
        && buttonEvent.ButtonIndex == MouseButton.Right)
    {
      if (buttonEvent.IsPressed())
      {
        _previousCameraMovePosition = buttonEvent.Position;
        _dragMovesCamera = true;
      }
      else
      {
        _dragMovesCamera = false;
      }
    }
    else if (@event is InputEventMouseMotion motionEvent && _dragMovesCamera)
    {
      // Example: previous position (100,100) and motion at (90,100) move the camera 10 units
      // right.
      var newPosition = _camera.Position + (_previousCameraMovePosition - motionEvent.Position);
      // Updated even when the move is rejected, so a drag that leaves the bounds doesn't build up
      // into a jump later.
      _previousCameraMovePosition = motionEvent.Position;
      if (CameraPositionIsInBounds(newPosition))
      {
        _camera.Position = newPosition;
      }
    }
  }

  private bool CameraPositionIsInBounds(Vector2 position)
  {
    // Inclusive on every edge, so a position exactly on a boundary is allowed.
    return position.X >= _leftBoundary && position.X <= _rightBoundary
      && position.Y >= _topBoundary && position.Y <= _bottomBoundary;
  }

  public override void _Input(InputEvent @event)
  {
    if (CameraLock is CameraLockState.Locked)
    {
      return;
    }

    Vector2 newPosition = _camera.Position;

    if (@event.IsActionPressed("move_right", true))
    {
      newPosition = new Vector2(newPosition.X + CAMERA_PAN_DELTA, newPosition.Y);
    }
    if (@event.IsActionPressed("move_left", true))
    {
      newPosition = new Vector2(newPosition.X - CAMERA_PAN_DELTA, newPosition.Y);
    }
    if (@event.IsActionPressed("move_up", true))
    {
      // The vertical actions rebuild from the camera's current position, so an up or down press in
      // the same event drops any horizontal change made just above.
      newPosition = new Vector2(_camera.Position.X, _camera.Position.Y - CAMERA_PAN_DELTA);
    }
    if (@event.IsActionPressed("move_down", true))
    {
      newPosition = new Vector2(_camera.Position.X, _camera.Position.Y + CAMERA_PAN_DELTA);
    }

    // A pan that is accepted returns early, so the same event is never also handled as a zoom.
    if (newPosition != _camera.Position && CameraPositionIsInBounds(newPosition))
    {
      _camera.Position = newPosition;
      return;
    }

    if (!CardBrowser.IsOpen && @event.IsActionPressed("zoom_in"))
    {
      // Only X is read, and both axes are set to the same value; a step past 1.5 or below 0.2 is
      // refused rather than clamped.
      var newZoom = _camera.Zoom.X + CAMERA_ZOOM_DELTA;
      if (newZoom <= CAMERA_MAX_ZOOM)
      {
        Vector2 zoom = new(newZoom, newZoom);
        CreateTween().TweenProperty(_camera, PropertyNodePaths.Zoom, zoom, 0.1f);
      }
    }
    if (!CardBrowser.IsOpen && @event.IsActionPressed("zoom_out"))
    {
      var newZoom = _camera.Zoom.X - CAMERA_ZOOM_DELTA;
      if (newZoom >= CAMERA_MIN_ZOOM)
      {
        Vector2 zoom = new(newZoom, newZoom);
        CreateTween().TweenProperty(_camera, PropertyNodePaths.Zoom, zoom, 0.1f);
      }
    }
  }

  public void UpdateCameraBoundaries()
  {
    var zones = GetChildren()
      .Where(c => c is Node2D).Cast<Node2D>()
      .Select(c => c.Position);

    // With no Node2D children, the previous boundaries stay as they are.
    if (!zones.Any()) { return; }

    // The region reaches one CARD_SIZE past the outermost children on each side, plus 435 more on
    // the left and 300 more at the bottom; children spanning x 0 to 1000 give a left of -705 and a
    // right of 1270.
    Vector2 viewBounds = new(
      zones.Min(p => p.X) - CARD_SIZE - 435,
      zones.Min(p => p.Y) - CARD_SIZE);

    Vector2 viewBoundsMax = new(
      zones.Max(p => p.X) + CARD_SIZE,
      zones.Max(p => p.Y) + CARD_SIZE + 300);

    // The corners are computed in this control's local space and moved into global space here, so
    // they can be compared with the camera position.
    var worldBounds = GetGlobalTransform() * viewBounds;
    var worldBoundsMax = GetGlobalTransform() * viewBoundsMax;

    _leftBoundary = worldBounds.X;
    _topBoundary = worldBounds.Y;
    _rightBoundary = worldBoundsMax.X;
    _bottomBoundary = worldBoundsMax.Y;
  }

  public void PanCameraToPosition(Vector2 position)
  {
    // Sets the position directly, without the boundary check that panning uses.
    _camera.Position = position;
  }
}
