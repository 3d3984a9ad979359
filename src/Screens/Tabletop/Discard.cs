/*
 * Shows a discard pile that other code drops cards onto, as the drop target, and clicks. Each card
 * in the list is drawn as a face-up card node, and all of them sit at the origin of one container.
 * A shader marks the pile while it is targeted. Setting Cards rebuilds every node, while AddCard
 * appends one. A left press on a pile that holds cards raises Clicked. _Ready must resolve the
 * child nodes before the targeting methods, SetCards or AddCard run.
 */
using Gnostica.Client.Components.Card;
using Gnostica.Game;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Gnostica.Client.Screens.Tabletop;

public partial class Discard : Area2D, ICardDropTarget
{
    private static readonly ShaderMaterial _targetedShader = ResourceLoader.Load<ShaderMaterial>(
        "res://scenes/components/drop_target_active_shader_material.tres");
    /// <summary>
    /// Tracks the current highlight so that the materials are swapped only when the state changes.
    /// </summary>
    private bool _isTargeted = false;
    private PackedScene _cardScene = ResourceLoader.Load<PackedScene>("res://scenes/components/card/card.tscn");

    private Sprite2D _image;
    private Sprite2D _discardIcon;
    private Node2D _cardsInDiscard;
    private List<Game.Card> _cards = [];

    public bool CanDrop { get; set; }

    public Node2D Node => _cardsInDiscard;

    /// <summary>
    /// Always null for this target.
    /// </summary>
    public BoardSpace BoardSpace => null;

    public override void _Ready()
    {
        _image = GetNode<Sprite2D>("%ShadedLines");
        _discardIcon = GetNode<Sprite2D>("%DiscardIcon");
        _cardsInDiscard = GetNode<Node2D>("%CardsInDiscard");
    }

    public void SetTargeted()
    {
        if (!_isTargeted)
        {
            _image.Material = _targetedShader;
            _discardIcon.Material = _targetedShader;
            _isTargeted = true;
        }
    }

    public void RemoveTargeted()
    {
        if (_isTargeted)
        {
            _image.Material = null;
            _discardIcon.Material = null;
            _isTargeted = false;
        }
    }

    public List<Game.Card> Cards
    {
        get => _cards;
        set
        {
            _cards = value;
            // Before _Ready the container is still unresolved, so the list is only stored here.
            if (IsNodeReady())
            {
                SetCards();
            }
        }
    }

    public void SetCards()
    {
        foreach (var child in _cardsInDiscard.GetChildren())
        {
            // QueueFree deletes at the end of the frame, so the old nodes stay children next to
            // the new ones until then.
            child.QueueFree();
        }

        foreach (var card in _cards)
        {
            var cardNode = _cardScene.Instantiate<Components.Card.Card>();
            cardNode.CardId = card.Id;
            cardNode.Face = Components.Card.Card.CardFacing.FaceUp;
            // Every card is stacked at the origin, so the card added last draws on top.
            cardNode.Position = Vector2.Zero;
            _cardsInDiscard.AddChild(cardNode);
        }
    }

    public event EventHandler Clicked;

    private void OnInputEvent(Node _, InputEvent @event, int __)
    {
        // An empty pile is not clickable and the input passes on.
        if (@event is InputEventMouseButton mouseButtonEvent &&
            mouseButtonEvent.ButtonIndex == MouseButton.Left &&
            mouseButtonEvent.Pressed && _cards.Count > 0)
        {
            // Marks the click as handled so that nodes behind the pile do not receive it.
            GetViewport().SetInputAsHandled();

            Clicked?.Invoke(this, EventArgs.Empty);
        }
    }

    public void AddCard(Game.Card card)
    {
        // Cards whose Id is already in the pile are ignored. A new card gets one node added
        // without rebuilding the rest.
        if (!_cards.Any(c => c.Id == card.Id))
        {
            _cards.Add(card);

            var cardNode = _cardScene.Instantiate<Components.Card.Card>();
            cardNode.CardId = card.Id;
            cardNode.Face = Components.Card.Card.CardFacing.FaceUp;
            cardNode.Position = Vector2.Zero;
            _cardsInDiscard.AddChild(cardNode);
        }
    }
}
