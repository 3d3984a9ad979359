/*
 * Drives one card node on the table: it shows the card's front or back, animates flips, highlights
 * itself by interaction flags, tracks hover against overlapping cards, and handles clicks and
 * drag-and-drop onto drop targets. Pointer callbacks keep the hover state current. A left press
 * that is allowed starts a drag, _Process moves the card and picks the nearest target every frame,
 * and the left release in _Input either drops the card into that target or tweens it back. Each
 * result is raised both as a local event and through EventBus. Minion children are laid out inside
 * the card's collision rectangle.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Gnostica.Client.Components.Minion;
using Gnostica.Game;

namespace Gnostica.Client.Components.Card;

public partial class Card : Area2D, IBoardSpaceNode
{
  /// <summary>
  /// One player serves all four sounds, so starting a sound replaces the stream of any that is
  /// still playing.
  /// </summary>
  private AudioStreamPlayer2D _sfx;
  private ShaderMaterial _interactableShaderMaterial = ResourceLoader.Load<ShaderMaterial>("res://scenes/components/interactable_shader_material.tres");
  /// <summary>
  /// Duplicate gives each card its own copy, because ApplyActivatedColor writes per-player outline
  /// colours into it; the interactable material above is not duplicated and gets no per-card
  /// parameters.
  /// </summary>
  private ShaderMaterial _activatedShaderMaterial = ResourceLoader.Load<ShaderMaterial>("res://scenes/components/active_card_shader_material.tres").Duplicate() as ShaderMaterial;
  private ShaderMaterial _activatedAndInteractableShaderMaterial = ResourceLoader.Load<ShaderMaterial>("res://scenes/components/active_and_interactable_card_shader_material.tres").Duplicate() as ShaderMaterial;
  private Sprite2D _cardImage;
  private Node2D _interactionScaleAnchor;
  private GpuParticles2D _activeParticleEmitter;
  /// <summary>
  /// The collision rectangle's size, used as the area that minions are spread across.
  /// </summary>
  private Vector2 _spaceSize;
  private AudioStreamRandomizer _cardDiscardAudio = ResourceLoader.Load<AudioStreamRandomizer>("res://assets/sfx/card_discard_random_pitch.tres");
  private AudioStreamRandomizer _cardAddToHandAudio = ResourceLoader.Load<AudioStreamRandomizer>("res://assets/sfx/card_add_to_hand_random_pitch.tres");
  private AudioStreamRandomizer _cardPlayToTableAudio = ResourceLoader.Load<AudioStreamRandomizer>("res://assets/sfx/card_play_to_table_random_pitch.tres");
  private AudioStreamRandomizer _cardPickupOffTableAudio = ResourceLoader.Load<AudioStreamRandomizer>("res://assets/sfx/card_pickup_off_table_random_pitch.tres");
  private CardIdentifier _cardId;
  private CardFacing _face;
  private InteractionFlags _permittedInteractions;
  private PlayerColor _activatedByPlayerColor;
  private Tween _interactableTween;
  private bool _isDragging;
  private bool _isReturning;
  /// <summary>
  /// Grab point relative to the card's origin, kept so the card does not jump to centre on the
  /// cursor.
  /// </summary>
  private Vector2 _dragOffset;
  private bool _isMouseOver;
  /// <summary>
  /// Set only while the pointer is inside the card and this card also has the highest ZIndex among
  /// the areas on layer 1 under it.
  /// </summary>
  private bool _isTopmostMouseOver;
  /// <summary>
  /// Restored by StopDragging when a drag ends without a target.
  /// </summary>
  private Vector2 _predragPosition;
  private Vector2 _predragScale;
  private float _predragRotation;
  /// <summary>
  /// Target currently highlighted, recomputed every frame while dragging.
  /// </summary>
  private ICardDropTarget _dropTarget;
  /// <summary>
  /// One pulse goes 1 to 0.98 in 0.5 s, to 1.02 in 1 s, and back to 1 in 0.5 s.
  /// </summary>
  private static readonly Vector2 InteractionPulseScaleMin = new(0.98f, 0.98f);
  private static readonly Vector2 InteractionPulseScaleMax = new(1.02f, 1.02f);

  public override void _Ready()
  {
    _sfx = GetNode<AudioStreamPlayer2D>("%Sfx");
    _cardImage = GetNode<Sprite2D>("%CardImage");
    _interactionScaleAnchor = GetNode<Node2D>("%Anchor");
    _activeParticleEmitter = GetNode<GpuParticles2D>("%ActiveParticleEmitter");

    var collision = GetNode<CollisionShape2D>("CardCollision");
    // The cast assumes a RectangleShape2D; any other shape gives null and throws here.
    _spaceSize = (collision.Shape as RectangleShape2D).Size;

    // The setters skip these calls before the node is ready, because the child nodes are not
    // fetched until this point.
    UpdateCardImage();
    SetInteractableState();
  }

  private string GetCardResourcePath()
  {
    // An unset id and a face-down card both show the back.
    if (CardId == CardIdentifier.Unspecified || Face == CardFacing.FaceDown)
    {
      return "res://assets/cards/_back.png";
    }
    return CardId.GetCardImageResourcePath();
  }

  private void UpdateCardImage()
  {
    var path = GetCardResourcePath();
    // Reuse lets repeated flips use the already loaded texture. The sprite's texture must be a
    // CanvasTexture, or the cast below gives null.
    var tex = ResourceLoader.Load<Texture2D>(path, cacheMode: ResourceLoader.CacheMode.Reuse);
    (_cardImage.Texture as CanvasTexture).DiffuseTexture = tex;
  }

  [Export]
  public CardIdentifier CardId
  {
    get => _cardId;
    set
    {
      _cardId = value;
      // Before ready, _cardImage is still null; _Ready loads the image instead.
      if (IsNodeReady())
      {
        UpdateCardImage();
      }
    }
  }

  public void PlayHandSfx() => PlaySfx(_cardAddToHandAudio);
  public void PlayDiscardSfx() => PlaySfx(_cardDiscardAudio);
  public void PlayTableSfx() => PlaySfx(_cardPlayToTableAudio);
  public void PlayPickupSfx() => PlaySfx(_cardPickupOffTableAudio);

  private void PlaySfx(AudioStream audioStream)
  {
    _sfx.Stream = audioStream;
    _sfx.Play();
  }

  public enum CardFacing
  {
    FaceDown,
    FaceUp
  }

  [Export]
  public CardFacing Face
  {
    get => _face;
    set
    {
      // When ready, the animation flips _face and the texture at its midpoint; otherwise only the
      // field is set and _Ready loads the texture.
      if (value != _face && IsNodeReady())
      {
        // The animation toggles _face instead of assigning value; with only two facings, that
        // toggle lands on value.
        TriggerFaceChangeAnimation();
        return;
      }
      _face = value;
    }
  }

  public async Task AnimateFaceUp()
  {
    // A card that is already face up returns at once without waiting.
    if (Face == CardFacing.FaceDown)
    {
      TriggerFaceChangeAnimation();
      await ToSignal(this, SignalName.FaceChangeAnimationCompleted);
    }
  }

  [Signal]
  public delegate void FaceChangeAnimationCompletedEventHandler();

  [Export]
  public InteractionFlags PermittedInteractions
  {
    get => _permittedInteractions;
    set
    {
      _permittedInteractions = value;
      if (IsNodeReady())
      {
        SetInteractableState();
      }
    }
  }

  public void SetPermittedInteractions(InteractionFlags permittedInteractions, PlayerColor activatedByPlayerColor)
  {
    // Must be set before PermittedInteractions, whose setter runs SetInteractableState, which
    // reads this colour.
    _activatedByPlayerColor = activatedByPlayerColor;
    PermittedInteractions = permittedInteractions;
  }

  public bool IsInABoardSpace => IsInGroup(NodeGroupNames.BoardSpaces);

  public string OwningPlayerId { get; set; }

  /// <summary>
  /// Clears the material first, so no flags, or an active drag, leave no highlight. Example:
  /// Activated|Click turns the particles on, applies the colour, starts the pulse and picks the
  /// activated-and-interactable material.
  /// </summary>
  private void SetInteractableState()
  {
    _cardImage.Material = null;
    var activated = _permittedInteractions.HasFlag(InteractionFlags.Activated);
    _activeParticleEmitter.Emitting = activated;
    if (activated)
    {
      ApplyActivatedColor(_activatedByPlayerColor.GetGodotColor());
    }
    if (_permittedInteractions == InteractionFlags.None || _isDragging)
    {
      if (_interactableTween != null)
      {
        _interactableTween.Kill();
        _interactableTween = null;
        // Resetting the scale keeps the card from freezing part-way through a pulse.
        _interactionScaleAnchor.Scale = Vector2.One;
      }
    }
    else if (_permittedInteractions.HasFlag(InteractionFlags.Drag) || _permittedInteractions.HasFlag(InteractionFlags.Click))
    {
      if (_interactableTween == null)
      {
        // SetLoops with no count repeats forever; the tween is made once and kept across state
        // changes until killed.
        _interactableTween = CreateTween().SetLoops();
        _interactableTween.TweenProperty(_interactionScaleAnchor, PropertyNodePaths.Scale, InteractionPulseScaleMin, 0.5);
        _interactableTween.TweenProperty(_interactionScaleAnchor, PropertyNodePaths.Scale, InteractionPulseScaleMax, 1);
        _interactableTween.TweenProperty(_interactionScaleAnchor, PropertyNodePaths.Scale, Vector2.One, 0.5);
      }
      _cardImage.Material = _permittedInteractions.HasFlag(InteractionFlags.Activated) ?
        _activatedAndInteractableShaderMaterial :
        _interactableShaderMaterial;
    }
    else if (_permittedInteractions.HasFlag(InteractionFlags.Activated))
    {
      _cardImage.Material = _activatedShaderMaterial;
    }
  }

  /// <summary>
  /// Both activated materials get the outline colour, but only the activated-only one gets the
  /// darker and lighter pulse bounds, each 15% away from the colour.
  /// </summary>
  private void ApplyActivatedColor(Color color)
  {
    
    // PlayerColor.Unspecified means no owning player, so white is used instead of the
    // transparent colour Unspecified maps to.
    if (_activatedByPlayerColor == PlayerColor.Unspecified)
    {
      color = Colors.White;
    }

    _activeParticleEmitter.SelfModulate = color;
    _activatedShaderMaterial.SetShaderParameter("outline_color", color);
    _activatedShaderMaterial.SetShaderParameter("outline_color_pulse_min", color.Darkened(0.15F));
    _activatedShaderMaterial.SetShaderParameter("outline_color_pulse_max", color.Lightened(0.15F));
    _activatedAndInteractableShaderMaterial.SetShaderParameter ("outline_color", color);
  }


  /// <summary>
  /// The card hides at once and frees itself only when the sound finishes, because freeing it first
  /// would also remove its child audio player. The other two Was methods work the same way.
  /// </summary>
  public void WasAddedToHand()
  {
    _sfx.Finished += Vanish;
    Visible = false;
    PlayHandSfx();
  }

  public void WasPlayedToTable()
  {
    _sfx.Finished += Vanish;
    Visible = false;
    PlayTableSfx();
  }

  public void WasDiscarded()
  {
    _sfx.Finished += Vanish;
    Visible = false;
    PlayDiscardSfx();
  }

  private void Vanish()
  {
    // Unsubscribes before freeing so the handler does not stay attached to the player.
    _sfx.Finished -= Vanish;
    QueueFree();
  }

  /// <summary>
  /// In 0.1 s the card rotates to -45°, skews to 30° and squashes ScaleX to 0.01. At that edge-on
  /// point it swaps the face and texture, then runs the same tweens back to 0°, 0° and 1. The saved
  /// rotation and scale are then restored exactly, because the second tween always targets rotation
  /// 0 and ScaleX 1. Callers wait on the signal because the method is async void.
  /// </summary>
  private async void TriggerFaceChangeAnimation()
  {
    float originalRotation = Rotation;
    Vector2 originalScale = Scale;
    Tween tween1 = CreateTween().SetParallel();
    tween1.TweenProperty(this, PropertyNodePaths.Rotation, Mathf.DegToRad(-45), 0.1);
    tween1.TweenProperty(this, PropertyNodePaths.Skew, Mathf.DegToRad(30), 0.1);
    tween1.TweenProperty(this, PropertyNodePaths.ScaleX, 0.01f, 0.1);
    await ToSignal(tween1, Tween.SignalName.Finished);

    _face = _face == CardFacing.FaceDown ? CardFacing.FaceUp : CardFacing.FaceDown;
    UpdateCardImage();

    Tween tween2 = CreateTween().SetParallel();
    tween2.TweenProperty(this, PropertyNodePaths.Rotation, Mathf.DegToRad(0), 0.1);
    tween2.TweenProperty(this, PropertyNodePaths.Skew, Mathf.DegToRad(0), 0.1);
    tween2.TweenProperty(this, PropertyNodePaths.ScaleX, 1f, 0.1);
    await ToSignal(tween2, Tween.SignalName.Finished);
    Rotation = originalRotation;
    Scale = originalScale;

    EmitSignal(SignalName.FaceChangeAnimationCompleted);
  }

  public void AddMinion(Minion.Minion minion)
  {
    // Snaps without animation, so a minion that was just added appears in its slot at once.
    AddChild(minion);
    SnapMinionLayout();
  }

  private void OnChildExitingTree(Node node)
  {
    if (node is Minion.Minion minion)
    {
      // The leaving minion is still a child when this runs, so it is excluded by hand.
      UpdateMinionLayoutExcept(minion);
    }
  }

  private async void UpdateMinionLayoutExcept(Minion.Minion minion)
  {
    var minions = GetChildren()
      .OfType<Minion.Minion>()
      .Where(m => m != minion)
      .ToList();
    await UpdateMinionLayout(minions);
  }

  public void SnapMinionLayout()
  {
    var minions = GetChildren()
      .OfType<Minion.Minion>()
      .ToList();

    if (minions.Count == 0) return;

    // Takes the size from the first minion, so all minions are treated as the same size.
    var size = minions[0].GetSize();
    var positions = MinionLayout.GetMinionPositions(minions, _spaceSize, size.X, size.Y);
    foreach (var (minionNode, position) in positions)
    {
      minionNode.Position = position;
    }
  }

  private async Task UpdateMinionLayout(List<Minion.Minion> minions)
  {
    if (minions.Count == 0) return;

    var size = minions[0].GetSize();
    var positions = MinionLayout.GetMinionPositions(minions, _spaceSize, size.X, size.Y);
    // Back transition overshoots slightly before settling; all minions move together over 0.2 s.
    Tween tween = CreateTween().SetParallel().SetTrans(Tween.TransitionType.Back);
    foreach (var (minionNode, position) in positions)
    {
      tween.TweenProperty(minionNode, PropertyNodePaths.Position, position, 0.2);
    }
    await ToSignal(tween, Tween.SignalName.Finished);
  }

  /// <summary>
  /// Animated counterpart of SnapMinionLayout for callers that want to await the move.
  /// </summary>
  public Task UpdateMinionLayout()
  {
    var minions = GetChildren()
      .OfType<Minion.Minion>()
      .ToList();
    return UpdateMinionLayout(minions);
  }

  /// <summary>
  /// The range checks depend on CardIdentifier declaring each suit's 01–14 members, and A00Fool
  /// through A21World, contiguously. For example, G12 scores 2 and A00Fool scores 3; any id outside
  /// these ranges scores 0.
  /// </summary>
  public int GetPointValue()
  {
    //Town cards
    if (CardId >= CardIdentifier.C01 &&
    CardId <= CardIdentifier.C10 ||
    CardId >= CardIdentifier.G01 &&
    CardId <= CardIdentifier.G10 ||
    CardId >= CardIdentifier.M01 &&
    CardId <= CardIdentifier.M10 ||
    CardId >= CardIdentifier.S01 &&
    CardId <= CardIdentifier.S10)
    {
      return 1;
    }

    //Court cards
    if (CardId >= CardIdentifier.C11 &&
    CardId <= CardIdentifier.C14 ||
    CardId >= CardIdentifier.G11 &&
    CardId <= CardIdentifier.G14 ||
    CardId >= CardIdentifier.M11 &&
    CardId <= CardIdentifier.M14 ||
    CardId >= CardIdentifier.S11 &&
    CardId <= CardIdentifier.S14)
    {
      return 2;
    }

    //Arcana card
    if (CardId >= CardIdentifier.A00Fool &&
     CardId <= CardIdentifier.A21World)
    {
      return 3;
    }
    return 0;
  }

  public BoardSpace BoardSpace
  {
    get
    {
      // Parses a node name of the form bs_X_Y: "bs_3_7" gives X=3, Y=7, while "bs_3", "xx_1_2" and
      // "bs_a_2" all give null.
      var split = Name.ToString().Split('_');
      if (split.Length != 3 || split[0] != "bs") return null;
      if (int.TryParse(split[1], out var x) && int.TryParse(split[2], out var y))
      {
        return new BoardSpace
        {
          X = x,
          Y = y
        };
      }
      return null;
    }
  }

  public event EventHandler<CardEventArgs> DragStarted;
  public event EventHandler<CardEventArgs> DragEnded;
  public event EventHandler<CardEventArgs> Clicked;
  public event EventHandler<CardDroppedEventArgs> Dropped;
  public event EventHandler<CardEventArgs> HoverStarted;
  public event EventHandler<CardEventArgs> HoverEnded;
  public bool IsDragging => _isDragging;

  private void OnMouseEntered()
  {
    _isMouseOver = true;
    CheckForHover();
  }

  /// <summary>
  /// A point query at the mouse finds the areas on layer 1 and keeps those that are CanvasItems;
  /// this card counts as hovered only if it has the highest ZIndex. HoverStarted fires on every
  /// check that finds it topmost, even if it already was. HoverEnded fires only when it was topmost
  /// before.
  /// </summary>
  private void CheckForHover()
  {
    if (!_isMouseOver) return;

    var space = GetWorld2D().DirectSpaceState;
    var globalMousePos = GetGlobalMousePosition();
    var query = new PhysicsPointQueryParameters2D
    {
      Position = globalMousePos,
      CollideWithAreas = true,
      CollisionMask = 1
    };

    bool isTopmost = space.IntersectPoint(query)
      .Select(r => r["collider"].AsGodotObject())
      .Where(o => o is CanvasItem)
      .Cast<CanvasItem>()
      .MaxBy(ci => ci.ZIndex) == this;

    if (isTopmost)
    {
      _isTopmostMouseOver = true;
      var eventArgs = new CardEventArgs { Card = this };
      HoverStarted?.Invoke(this, eventArgs);
      EventBus.BroadcastCardHoverStarted(eventArgs);
    }
    else if (_isTopmostMouseOver)
    {
      _isTopmostMouseOver = false;
      var eventArgs = new CardEventArgs { Card = this };
      HoverEnded?.Invoke(this, eventArgs);
      EventBus.BroadcastCardHoverEnded(eventArgs);
    }
  }

  private void OnMouseExited()
  {
    // Hover end is raised only if hover start was raised, so listeners see matched pairs.
    _isMouseOver = false;
    if (_isTopmostMouseOver)
    {
      var eventArgs = new CardEventArgs { Card = this };
      HoverEnded?.Invoke(this, eventArgs);
      EventBus.BroadcastCardHoverEnded(eventArgs);
    }
    _isTopmostMouseOver = false;
  }

  private void SetDropTargetBasedOnShortestDistance()
  {
    // Only overlapping areas that are drop targets and report CanDrop count; the nearest one by
    // global distance wins.
    var dropTargets = GetOverlappingAreas()
      .Where(a => a is ICardDropTarget t && t.CanDrop);
    if (dropTargets.Any())
    {
      var dropTarget = dropTargets
        .MinBy(a => a.GlobalPosition.DistanceTo(GlobalPosition)) as ICardDropTarget;
      // The old target is cleared only when it changes; SetTargeted is called again every frame on
      // the current one.
      if (_dropTarget != null && !_dropTarget.Equals(dropTarget))
      {
        _dropTarget.RemoveTargeted();
      }
      _dropTarget = dropTarget;
      _dropTarget?.SetTargeted();
    }
    else
    {
      _dropTarget?.RemoveTargeted();
      _dropTarget = null;
    }
  }

  /// <summary>
  /// Listens in _Input rather than the area's own input, so a release anywhere ends the drag even
  /// if the cursor has left the card.
  /// </summary>
  public override void _Input(InputEvent @event)
  {
    base._Input(@event);
    if (!_isDragging) return;

    if (@event is InputEventMouseButton mouseEvent &&
    mouseEvent.ButtonIndex == MouseButton.Left &&
    !mouseEvent.Pressed)
    {
      if (_dropTarget != null)
      {
        _dropTarget.RemoveTargeted();
        DropInto(_dropTarget);
        _dropTarget = null;
      }
      else
      {
        StopDragging();
      }
    }
  }

  private void OnInputEvent(Node _, InputEvent @event, int __)
  {
    // Presses count only on the topmost card that allows some interaction, and not while anything
    // on collision layer 2 is under the cursor.
    if (!_isTopmostMouseOver || PermittedInteractions == InteractionFlags.None) return;
    var space = GetWorld2D().DirectSpaceState;
    var globalMousePos = GetGlobalMousePosition();
    var query = new PhysicsPointQueryParameters2D
    {
      Position = globalMousePos,
      CollideWithAreas = true,
      CollisionMask = 2
    };
    if (space.IntersectPoint(query).Count > 0) return;
    if (@event is InputEventMouseButton mouseEvent &&
    mouseEvent.ButtonIndex == MouseButton.Left &&
    mouseEvent.Pressed)
    {
      // Drag wins over Click when both are allowed; marking the input handled stops other nodes
      // from also taking the press.
      if (PermittedInteractions.HasFlag(InteractionFlags.Drag))
      {
        GetViewport().SetInputAsHandled();
        StartDragging(globalMousePos);
      }
      else if (PermittedInteractions.HasFlag(InteractionFlags.Click))
      {
        GetViewport().SetInputAsHandled();
        CardClicked();
      }
    }
  }

  /// <summary>
  /// Skips the hover, flag and layer 2 checks that OnInputEvent makes.
  /// </summary>
  public void ForceStartDrag()
  {
    StartDragging(GetGlobalMousePosition());
  }

  private void StartDragging(Vector2 globalMousePosition)
  {
    // A press while the card slides back is ignored, so the slide isn't fought and DragEnded fires
    // once.
    if (_isReturning) return;
    _dropTarget = null;
    _isDragging = true;
    SetInteractableState();
    _predragPosition = Position;
    _predragScale = Scale;
    _predragRotation = Rotation;
    // Example: a grab at (110,60) on a card at (100,50) gives an offset of (10,10), so that point
    // stays under the cursor.
    _dragOffset = globalMousePosition - GlobalPosition;
    // Rotation and scale are flattened while dragging and put back by StopDragging.
    Rotation = 0;
    Scale = Vector2.One;
    var eventArgs = new CardEventArgs { Card = this };
    DragStarted?.Invoke(this, eventArgs);
    EventBus.BroadcastCardDragStarted(eventArgs);
  }

  private async void StopDragging()
  {
    if (_isDragging)
    {
      _isDragging = false;
      _isReturning = true;
      _dropTarget = null;
      SetInteractableState();
      // Scale and rotation use the default linear transition; SetTrans applies only to tweeners
      // added after it, so only the position slide uses Back.
      Tween tween = CreateTween().SetParallel();
      tween.TweenProperty(this, PropertyNodePaths.Scale,
        _predragScale, 0.3);
      tween.TweenProperty(this, PropertyNodePaths.Rotation,
        _predragRotation, 0.3);
      tween.SetTrans(Tween.TransitionType.Back);
      tween.TweenProperty(this, PropertyNodePaths.Position,
        _predragPosition, 0.3);
      await ToSignal(tween, Tween.SignalName.Finished);
      _isReturning = false;
      var eventArgs = new CardEventArgs { Card = this };
      // DragEnded fires only after the slide-back finishes; a drop raises Dropped instead.
      DragEnded?.Invoke(this, eventArgs);
      EventBus.BroadcastCardDragEnded(eventArgs);
    }
  }

  private async void DropInto(ICardDropTarget target)
  {
    _isDragging = false;
    SetInteractableState();
    // Keeping the global transform starts the card where it was released, then it tweens to the
    // target's origin over 0.2 s.
    Reparent(target.Node, true);
    Scale = Vector2.One;
    Rotation = 0;
    ZIndex = 0;
    // The card can't be interacted with once dropped.
    PermittedInteractions = InteractionFlags.None;
    Tween tween = CreateTween().SetTrans(Tween.TransitionType.Back);
    tween.TweenProperty(this, PropertyNodePaths.Position,
      Vector2.Zero, 0.2);
    var eventArgs = new CardDroppedEventArgs { Card = this, DropTarget = target };
    await ToSignal(tween, Tween.SignalName.Finished);
    PlayTableSfx();
    // Dropped fires after the move finishes and as the table sound starts.
    Dropped?.Invoke(this, eventArgs);
    EventBus.BroadcastCardDropped(eventArgs);
  }

  private void CardClicked()
  {
    // Clearing Click means one click per grant; the setter also refreshes the highlight.
    PermittedInteractions &= ~InteractionFlags.Click;
    var eventArgs = new CardEventArgs { Card = this };
    Clicked?.Invoke(this, eventArgs);
    EventBus.BroadcastCardClicked(eventArgs);
  }

  public override void _Process(double delta)
  {
    base._Process(delta);
    if (_isDragging)
    {
      GlobalPosition = GetGlobalMousePosition() - _dragOffset;
      // The card follows the cursor, and the target is re-chosen every frame.
      SetDropTargetBasedOnShortestDistance();
    }
  }

  public override void _EnterTree()
  {
    // Subscribed on entering the tree and removed on exit, so a card outside the tree gets no
    // EventBus callbacks.
    EventBus.CardHoverStarted += OtherCardHoverEvent;
    EventBus.CardHoverEnded += OtherCardHoverEvent;
    GetTree().NodeRemoved += OnNodeRemoved;
  }

  public override void _ExitTree()
  {
    EventBus.CardHoverStarted -= OtherCardHoverEvent;
    EventBus.CardHoverEnded -= OtherCardHoverEvent;
    GetTree().NodeRemoved -= OnNodeRemoved;
  }

  /// <summary>
  /// Another card's hover change may change which card is on top, so a hovered card checks again.
  /// </summary>
  private void OtherCardHoverEvent(object sender, CardEventArgs e)
  {
    if (e.Card.Equals(this)) return;
    if (_isMouseOver)
    {
      CheckForHover();
    }
  }

  private void OnNodeRemoved(Node node)
  {
    // A removed card may have been the one on top, so a hovered card checks again.
    if (node is Card && _isMouseOver)
    {
      CheckForHover();
    }
  }
}
