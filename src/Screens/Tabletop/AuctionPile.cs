/*
 * Shows the auction pile as a stack of face-up card nodes rebuilt from a list of game cards, and
 * raises Clicked when the player left-clicks a non-empty pile. The Cards setter and _Ready both
 * lead into SetCards, so the nodes follow the list whether it is set before or after the node is
 * ready.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gnostica.Client.Components.Card;
using Gnostica.Game;
using Godot;
using Card = Gnostica.Client.Components.Card.Card;

namespace Gnostica.Client.Screens.Tabletop;

public partial class AuctionPile : Area2D
{
    private static readonly PackedScene CardScene = GD.Load<PackedScene>("res://scenes/components/card/card.tscn");
    
    private List<Game.Card> _cards = [];
    public List<Game.Card> Cards
    {
        get => _cards;
        set
        {
            _cards = value;
            // Before the node is ready, _cardsInPile is unset, so _Ready builds the nodes from
            // whatever list is held at that point.
            if (IsNodeReady())
                SetCards();
        }
    }

    public event EventHandler? Clicked;

    private Node2D _cardsInPile = null!;
    
    public override void _Ready()
    {
        _cardsInPile = GetNode<Node2D>("%CardsInPile");
        SetCards();
    }

    private void SetCards()
    {
        foreach (var child in _cardsInPile.GetChildren())
            child.QueueFree();
        foreach (var card in _cards)
        {
            var cardNode = CardScene.Instantiate<Card>();
            cardNode.Name = card.Id.ToString();
            cardNode.CardId = card.Id;
            cardNode.Face = Card.CardFacing.FaceUp;
            // Every card sits at the origin, so the pile shows as a single stack.
            cardNode.Position = Vector2.Zero;
            _cardsInPile.AddChild(cardNode);
        }
        Visible = _cards.Count > 0;
    }

    public Card? FindCardById(CardIdentifier cardId)
    {
        // The cards of an earlier SetCards are freed only at the end of the frame; only the shown
        // ones count.
        return _cardsInPile.GetChildren().OfType<Card>().FirstOrDefault(card => card.CardId == cardId && !card.IsQueuedForDeletion());
    }
    
    public void RemoveCard(CardIdentifier cardId)
    {
        // Only the matching entry and its node are removed; the remaining nodes stay as they are
        // and are not rebuilt.
        var card = _cards.FirstOrDefault(card => card.Id == cardId);
        if (card != null)
            _cards.Remove(card);
        FindCardById(cardId)?.QueueFree();
        
        Visible = _cards.Count > 0;
    }

    private void OnInputEvent(Node _, InputEvent inputEvent, int __)
    {
        if (inputEvent is InputEventMouseButton eventMouseButton
            && eventMouseButton.ButtonIndex == MouseButton.Left
            && eventMouseButton.Pressed
            && _cards.Count > 0)
        {
            // Marking the input as handled keeps the same click from reaching other nodes.
            GetViewport().SetInputAsHandled();
            Clicked?.Invoke(this, EventArgs.Empty);
        }
    }
}
