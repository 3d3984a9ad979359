/*
 * A board piece that draws its sprite in the player's color and picks its texture and collision
 * shape from its size and orientation. It lets the player hover over it, click it, or drag it onto
 * drop targets. Hover uses a physics point query so that only the highest-ZIndex piece under the
 * cursor reports it, and other pieces recheck when they hear hover broadcasts. A left press starts
 * a drag and `_Process` makes the piece follow the mouse while choosing the nearest drop target. A
 * global release then either drops the piece into that target or slides it back. Each outcome is
 * raised as a local event and also broadcast through `EventBus`.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

using Godot;

using Gnostica.Game;

namespace Gnostica.Client.Components.Minion;

public partial class Minion : Area2D
{
    private string _ownerId;
    private PlayerFaction _faction;
    private PlayerColor _color;
    private MinionOrientation _orientation;
    private MinionSize _size;
    private uint _ordinal;
    /// <summary>
    /// Starting at None means no pulse and no highlight material until interactions are granted.
    /// </summary>
    private InteractionFlags _permittedInteractions = InteractionFlags.None;
    
    private Sprite2D _minionImage = default!;
    
    private AudioStreamPlayer2D _sfx = default!;
    
    private CollisionShape2D _smallCollision = default!;
    private CollisionShape2D _mediumCollisionNS = default!;
    private CollisionShape2D _mediumCollisionEW = default!;
    private CollisionShape2D _largeCollision = default!;
    
    private readonly AudioStreamRandomizer _minionPlayToTable =
        ResourceLoader.Load<AudioStreamRandomizer>("res://assets/sfx/card_play_to_table_random_pitch.tres");
    
    /* Shader materials */
    
    private readonly ShaderMaterial _interactableShaderMaterial =
        ResourceLoader.Load<ShaderMaterial>("res://scenes/components/interactable_shader_material.tres");
    private readonly ShaderMaterial _activatedShaderMaterial =
        ResourceLoader.Load<ShaderMaterial>("res://scenes/components/active_minion_shader_material.tres");
    
    private readonly ShaderMaterial _interactableAndActiveShaderMaterial =
        ResourceLoader.Load<ShaderMaterial>("res://scenes/components/active_and_interactable_minion_shader_material.tres");
    
    /// <summary>
    /// Duplicated so that the outline colors written in SetColor affect only this minion's copy,
    /// not the shared loaded resource.
    /// </summary>
    private readonly ShaderMaterial _draggingShaderMaterial =
        ResourceLoader.Load<ShaderMaterial>("res://scenes/components/dragging_minion_shader_material.tres").Duplicate() as ShaderMaterial;
    
    /// <summary>
    /// The pulse scales the sprite 2% below and above normal size.
    /// </summary>
    private static readonly Vector2 InteractionPulseScaleMin = new(0.98f, 0.98f);
    private static readonly Vector2 InteractionPulseScaleMax = new(1.02f, 1.02f);
    private Tween _interactableTween;
    
    [Export]
    public string OwnerId
    {
        get => _ownerId;
        set
        {
            _ownerId = value;
            // Name is rebuilt whenever the owner or ordinal changes, e.g. owner "p1" with ordinal
            // 3 gives "minion_p1_3".
            Name = FormatNodeName(_ownerId, _ordinal);
        }
    }
    
    [Export]
    public PlayerFaction Faction
    {
        get => _faction;
        set
        {
            _faction = value;
            // Before the node is ready the child nodes are not fetched yet, so the setter only
            // stores the value and `_Ready` applies it.
            if (IsNodeReady())
                SetMinionImage();
        }
    }
    
    [Export]
    public PlayerColor Color
    {
        get => _color;
        set
        {
            _color = value;
            if (IsNodeReady())
                SetColor();
        }
    }
    
    [Export]
    public MinionOrientation Orientation
    {
        get => _orientation;
        set
        {
            _orientation = value;
            if (IsNodeReady())
                SetMinionImage();
        }
    }

    [Export]
    public MinionSize Size
    {
        get => _size;
        set
        {
            _size = value;
            if (IsNodeReady())
                SetMinionImage();
        }
    }

    [Export]
    public uint Ordinal
    {
        get => _ordinal;
        set
        {
            _ordinal = value;
            Name = FormatNodeName(OwnerId, _ordinal);
        }
    }
    
    private static string FormatNodeName(string ownerId, uint ordinal) => $"minion_{ownerId}_{ordinal}";

    /// <summary>
    /// Null when there is no parent, when the parent is not in the board-spaces group, or when it
    /// is not an IBoardSpaceNode.
    /// </summary>
    public BoardSpace BoardSpace => GetParent() is { } parent && parent.IsInGroup(NodeGroupNames.BoardSpaces)
        ? (parent as IBoardSpaceNode)?.BoardSpace
        : null;

    [Export]
    public InteractionFlags PermittedInteractions
    {
        get => _permittedInteractions;
        set
        {
            _permittedInteractions = value;
            if (IsNodeReady())
                SetInteractableState();
        }
    }

    public override void _Ready()
    {
        _minionImage = GetNode<Sprite2D>("%MinionImage");
        AddToGroup(NodeGroupNames.Minions);
        _sfx = GetNode<AudioStreamPlayer2D>("%Sfx");

        _smallCollision = GetNode<CollisionShape2D>("%SmallCollision");
        _mediumCollisionNS = GetNode<CollisionShape2D>("%MediumCollisionNS");
        _mediumCollisionEW = GetNode<CollisionShape2D>("%MediumCollisionEW");
        _largeCollision = GetNode<CollisionShape2D>("%LargeCollision");
        
        // Applies the values that exported setters stored before the node was ready.
        SetColor();
        SetMinionImage();
    }

    private void SetColor()
    {
        var godotColor = Color.GetGodotColor();
        _minionImage.SelfModulate = godotColor;
        // The drag outline pulses between 15% darker and 15% lighter than the player's color.
        _draggingShaderMaterial.SetShaderParameter("outline_color_pulse_min", godotColor.Darkened(0.15f));
        _draggingShaderMaterial.SetShaderParameter("outline_color_pulse_max", godotColor.Lightened(0.15f));
    }

    private void SetMinionImage()
    {
        // Shapes are reset first so that only the one matching the current size is left enabled.
        // SmallCollision is not touched here, so it keeps the state the scene gave it.
        _mediumCollisionNS.Disabled = true;
        _mediumCollisionEW.Disabled = true;
        _largeCollision.Disabled = true;

        _minionImage.Texture = this.GetMinionCanvasTexture();
        
        switch (_size)
        {
            case MinionSize.Medium:
                // Any orientation other than East or West uses the north-south medium shape.
                if (_orientation is MinionOrientation.East or MinionOrientation.West)
                    _mediumCollisionEW.Disabled = false;
                else
                    _mediumCollisionNS.Disabled = false;
                break;
            case MinionSize.Large:
                _largeCollision.Disabled = false;
                break;
            default:
                // everything's already disabled, just leave it.
                break;
        }
    }
    
    private void SetInteractableState()
    {
        // The material is rebuilt from scratch on every call: the drag material first, then
        // possibly replaced by a highlight material below.
        _minionImage.Material = null;
        
        // If we're currently being dragged, use the drag material
        if (_isDragging)
            _minionImage.Material = _draggingShaderMaterial;

        // Don't allow interaction with nothing, or when we're being dragged (so we can drop on stuff)
        if (_permittedInteractions == InteractionFlags.None || _isDragging)
        {
            // Stopping the pulse also resets the scale, because the tween may have been killed
            // partway through a cycle.
            if (_interactableTween is not null)
            {
                _interactableTween.Kill();
                _interactableTween = null;
                _minionImage.Scale = Vector2.One;
            }
        }
        else if (_permittedInteractions.HasFlag(InteractionFlags.Drag) ||
                 _permittedInteractions.HasFlag(InteractionFlags.Click))
        {
            if (_interactableTween is null)
            {
                // Zero loops repeats forever. The steps run in sequence (0.5s shrink, 1.0s grow,
                // 0.5s back to normal), giving a 2-second cycle. The tween is only created if none
                // exists, so repeated calls don't stack pulses.
                _interactableTween = CreateTween().SetLoops(0);
                _interactableTween.TweenProperty(_minionImage, PropertyNodePaths.Scale, InteractionPulseScaleMin, 0.5);
                _interactableTween.TweenProperty(_minionImage, PropertyNodePaths.Scale, InteractionPulseScaleMax, 1.0);
                _interactableTween.TweenProperty(_minionImage, PropertyNodePaths.Scale, Vector2.One, 0.5);
            }
            // With both Activated and Drag or Click set, the combined material is used, e.g.
            // Drag|Activated gives the interactable-and-active highlight.
            _minionImage.Material = _permittedInteractions.HasFlag(InteractionFlags.Activated)
                ? _interactableAndActiveShaderMaterial
                : _interactableShaderMaterial;
        }
        else if (_permittedInteractions.HasFlag(InteractionFlags.Activated))
        {
            // Activated alone gets the active highlight and no new pulse.
            _minionImage.Material = _activatedShaderMaterial;
        }
    }

    public void PlayTableSfx()
    {
        _sfx.Stream = _minionPlayToTable;
        // Restarts the randomized-pitch clip from the beginning, even if it is already playing.
        _sfx.Play(0);
    }

    /// <summary>
    /// The unscaled texture size, so it ignores any Scale on the node or sprite.
    /// </summary>
    public Vector2 GetSize() => _minionImage.Texture.GetSize();
    
    public event EventHandler<MinionEventArgs> DragStarted;
    public event EventHandler<MinionEventArgs> DragEnded;
    public event EventHandler<MinionEventArgs> Clicked;
    public event EventHandler<MinionDroppedEventArgs> Dropped;
    public event EventHandler<MinionEventArgs> HoverStarted;
    public event EventHandler<MinionEventArgs> HoverEnded;

    /// <summary>
    /// Checks group membership only, while BoardSpace also requires the parent to be an
    /// IBoardSpaceNode.
    /// </summary>
    public bool IsInABoardSpace => GetParent()?.IsInGroup(NodeGroupNames.BoardSpaces) ?? false;

    /* Dragging */

    private bool _isDragging;
    /// <summary>
    /// True while the return-slide tween runs; StartDragging refuses to start during it.
    /// </summary>
    private bool _isReturning;
    /// <summary>
    /// Where the cursor grabbed the piece. Grabbed at (105,210) with the piece at (100,200), the
    /// offset is (5,10), so a mouse at (300,300) puts the piece at (295,290) without a jump.
    /// </summary>
    private Vector2 _dragOffset;
    private void OnMouseEntered()
    {
        _isMouseOver = true;
        CheckForHover();
    }

    private void CheckForHover()
    {
        // Only pieces under the cursor take part in choosing the topmost one.
        if (!_isMouseOver) return;

        var directSpaceState = GetWorld2D().DirectSpaceState;
        var globalMousePosition = GetGlobalMousePosition();
        
        var query = new PhysicsPointQueryParameters2D
        {
            Position = globalMousePosition,
            CollideWithAreas = true,
            CollisionMask = 2, // Minions are on layer 2
        };

        // Collects every canvas item on collision layer 2 at the cursor and picks the one with the
        // largest local ZIndex. If there are no hits, MaxBy gives null, which never matches this
        // node.
        var intersectingMinions = directSpaceState.IntersectPoint(query)
            .Select(r => r["collider"].AsGodotObject())
            .Where(c => c is CanvasItem)
            .Cast<CanvasItem>();
        var topmostItem = intersectingMinions.MaxBy(ci => ci.ZIndex);
        
        // We're the topmost item at the mouse position
        if (topmostItem == this)
        {
            // HoverStarted is raised on every check that finds this piece topmost, not only when
            // it first becomes topmost.
            _isTopmostMouseOver = true;
            var args = new MinionEventArgs { Minion = this };
            HoverStarted?.Invoke(this, args);
            EventBus.BroadcastMinionHoverStarted(args);
            return;
        }
        
        // Still under the cursor but now covered by another piece, so hover ends once and the flag
        // clears.
        if (_isTopmostMouseOver)
        {
            _isTopmostMouseOver = false;
            var args = new MinionEventArgs { Minion = this };
            HoverEnded?.Invoke(this, args);
            EventBus.BroadcastMinionHoverEnded(args);
        }
    }
    
    private void OnMouseExited()
    {
        _isMouseOver = false;
        if (_isTopmostMouseOver)
        {
            var args = new MinionEventArgs { Minion = this };
            HoverEnded?.Invoke(this, args);
            EventBus.BroadcastMinionHoverEnded(args);
        }
        // Cleared even when it was not set, so the next enter starts fresh.
        _isTopmostMouseOver = false;
    }

    private bool _isMouseOver;
    private bool _isTopmostMouseOver;

    private void SetDropTargetBasedOnShortestDistance()
    {
        // Built as a collection once, so Any and MinBy below do not query the overlaps twice. Only
        // targets currently reporting CanDrop qualify.
        IEnumerable<Area2D> overlappingDropTargets =
        [
            ..GetOverlappingAreas()
                .Where(a => a is IMinionDropTarget { CanDrop: true })
        ];

        // With no target in reach, the piece takes back its pre-drag orientation and clears any
        // highlight it had placed.
        if (!overlappingDropTargets.Any())
        {
            // Unorient myself
            Orientation = _predragOrientation;

            // No targets, remove the target if we have one and exit
            _dropTarget?.RemoveTargeted();
            _dropTarget = null;
            return;
        }

        // The nearest target by global distance wins. The previous highlight is removed before the
        // new one is set, which also runs when the same target is picked again on the next frame.
        var closestTarget = overlappingDropTargets.MinBy(a => a.GlobalPosition.DistanceTo(GlobalPosition));
        _dropTarget?.RemoveTargeted();
        _dropTarget = closestTarget as IMinionDropTarget;
    
        // Orient myself to face "into" the direction of the target (towards "up" in its local space)
        Orientation = _dropTarget!.Orientation;
    
        _dropTarget.SetTargeted();
    }
    
    /// <summary>
    /// Handled in `_Input` rather than OnInputEvent so that a release anywhere ends the drag, even
    /// when the cursor has left the area.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        base._Input(@event);
        
        if (!_isDragging) return;

        if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false })
        {
            // A release over a target drops the piece. Otherwise it slides back to where the drag
            // began.
            if (_dropTarget is not null)
            {
                _dropTarget!.RemoveTargeted();
                DropInto(_dropTarget);
                _dropTarget = null;
                return;
            }
            
            StopDragging();
        }
    }

    private void OnInputEvent(Node _, InputEvent @event, int __)
    {
        // Only the topmost hovered piece reacts, so overlapping pieces don't all respond to one
        // press.
        if (!_isTopmostMouseOver || PermittedInteractions == InteractionFlags.None)
            return;
        
        if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true })
        {
            // Marks the press as handled so later input handlers don't also act on it.
            GetViewport().SetInputAsHandled();
            // Drag takes precedence, so a piece allowed both Drag and Click never fires Clicked on
            // a press.
            if (PermittedInteractions.HasFlag(InteractionFlags.Drag))
            {
                StartDragging(GetGlobalMousePosition());
            }
            else if (PermittedInteractions.HasFlag(InteractionFlags.Click))
            {
                MinionClicked();
            }
        }
    }

    /// <summary>
    /// Saved when a drag starts and restored by StopDragging. `_predragOrientation` is also
    /// reported as the origin in Dropped.
    /// </summary>
    private Vector2 _predragPosition;
    private Vector2 _predragScale;
    private float _predragRotation;
    private int _predragZIndex;
    private MinionOrientation _predragOrientation;
    private IMinionDropTarget _dropTarget;

    /// <summary>
    /// Skips the topmost and permission checks that OnInputEvent applies, starting a drag from the
    /// current mouse position.
    /// </summary>
    public void ForceStartDrag()
    {
        StartDragging(GetGlobalMousePosition());
    }
    
    private void StartDragging(Vector2 globalMousePosition)
    {
        // A press while the piece slides back is ignored, so the place and depth saved before the
        // first drag stay the ones it returns to.
        if (_isReturning) return;
        // Must be set before SetInteractableState so that the drag material is applied and the
        // pulse is stopped.
        _isDragging = true;
        _dropTarget = null;
        SetInteractableState();

        _predragPosition = Position;
        _predragScale = Scale;
        _predragRotation = Rotation;
        _predragOrientation = Orientation;
        _dragOffset = globalMousePosition - GlobalPosition;
        _predragZIndex = ZIndex;
        // Raised to ZIndex 10 and shown upright at full scale while carried. The original values
        // are kept above for the return.
        ZIndex = 10;
        Rotation = 0;
        Scale = Vector2.One;
        
        var args = new MinionEventArgs { Minion = this };
        DragStarted?.Invoke(this, args);
        EventBus.BroadcastMinionDragStarted(args);
    }

    private async void StopDragging()
    {
        // Guards against a second release arriving after the drag has already ended.
        if (!_isDragging) return;

        _isDragging = false;
        _isReturning = true;
        _dropTarget = null;
        SetInteractableState();
        Orientation = _predragOrientation;
        
        // Scale, rotation and position animate together over 0.3s. Tween.SetTrans sets the
        // transition only for tweeners added after it, so only the position step eases cubically.
        var tween = CreateTween().SetParallel();
        tween.TweenProperty(this, PropertyNodePaths.Scale, _predragScale, 0.3f);
        tween.TweenProperty(this, PropertyNodePaths.Rotation, _predragRotation, 0.3f);
        tween.SetTrans(Tween.TransitionType.Cubic);
        tween.TweenProperty(this, PropertyNodePaths.Position, _predragPosition, 0.3f);
            
        await ToSignal(tween, Tween.SignalName.Finished);
        // ZIndex is restored only after the slide, so the piece stays drawn on top while it
        // travels back. DragEnded likewise waits for the return to finish.
        ZIndex = _predragZIndex;
        _isReturning = false;

        var args = new MinionEventArgs { Minion = this };
        DragEnded?.Invoke(this, args);
        EventBus.BroadcastMinionDragEnded(args);
    }

    private async void DropInto(IMinionDropTarget target)
    {
        // Cleared directly instead of through StopDragging, so there is no return slide.
        _isDragging = false;
        // Read before Reparent, because BoardSpace follows the current parent.
        var originBoardSpace = BoardSpace;
        // Setting None runs SetInteractableState with dragging already off, which removes the drag
        // material and the pulse.
        PermittedInteractions = InteractionFlags.None;
        Orientation = target.Orientation;
        ZIndex = _predragZIndex;

        var newParent = target.Node;
        var dropPosition = target.DropPosition;
        // A target inside a drop zone redirects the piece to the sibling board-space node named
        // from the zone's BoardSpace. The target's global position is converted into that node's
        // local space.
        if (target.Node.GetParent() is DropZoneScene dropZone)
        {
            newParent = dropZone.GetParent().GetNode<Node2D>(dropZone.BoardSpace.GetNodeName());
            dropPosition = newParent.ToLocal(target.Node.GlobalPosition);
        }
        
        Reparent(newParent);

        // Reparent keeps the global transform by default, so this tween slides the piece from
        // where it was released to the drop position over 0.2s.
        var tween = CreateTween().SetTrans(Tween.TransitionType.Cubic);
        tween.TweenProperty(this, PropertyNodePaths.Position, dropPosition, 0.2f);
        await ToSignal(tween, Tween.SignalName.Finished);

        PlayTableSfx();
        
        // Recalculate layout (has animations associated with it)
        switch (newParent)
        {
            case IBoardSpaceNode boardSpaceNode:
                // Dropped is raised only after the board space has finished its layout animation.
                await boardSpaceNode.UpdateMinionLayout();
                break;
        }

        var args = new MinionDroppedEventArgs
        {
            Minion = this,
            OriginOrientation = _predragOrientation,
            OriginBoardSpace = originBoardSpace,
            DropTarget = target,
        };
        Dropped?.Invoke(this, args);
        EventBus.BroadcastMinionDropped(args);
    }

    private void MinionClicked()
    {
        var args = new MinionEventArgs { Minion = this };
        // The Click flag is removed after one click, so further presses do nothing until it is
        // granted again. Going through the setter also refreshes the visuals.
        PermittedInteractions &= ~InteractionFlags.Click;
        Clicked?.Invoke(this, args);
        EventBus.BroadcastMinionClicked(args);
    }

    public override void _Process(double delta)
    {
        base._Process(delta);

        if (_isDragging)
        {
            // Follows the cursor each frame, keeping the grab offset, and re-chooses the nearest
            // drop target.
            GlobalPosition = GetGlobalMousePosition() - _dragOffset;
            
            SetDropTargetBasedOnShortestDistance();
        }
    }

    public override void _EnterTree()
    {
        // Subscribed on entering the tree and unsubscribed on exit, so a removed minion stops
        // reacting to other minions' hover changes.
        EventBus.MinionHoverStarted += OtherMinionHoverEvent;
        EventBus.MinionHoverEnded += OtherMinionHoverEvent;
    }

    public override void _ExitTree()
    {
        EventBus.MinionHoverStarted -= OtherMinionHoverEvent;
        EventBus.MinionHoverEnded -= OtherMinionHoverEvent;
    }

    private void OtherMinionHoverEvent(object sender, MinionEventArgs e)
    {
        // Ignore these events from ourselves.
        if (e.Minion.Equals(this))
            return;
        
        // If we're moused over, we need to check if we're still highest.
        if (_isMouseOver)
            CheckForHover();
    }
}
