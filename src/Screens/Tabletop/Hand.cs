using Godot;
using Gnostica.Game;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Gnostica.Client.Screens.Tabletop;
public partial class Hand : MarginContainer
{
    public static readonly Vector2 CardScale = new Vector2(0.75f, 0.75f);

    // DEFAULT CARD SCALE: 0.75

    /// <summary>
    /// Curve used to define the vertical positions of the cards in the hand. Cards are positioned
    /// using the time-parameter; 0.5 is in the middle of the hand area. A vertical position of 0 will be the
    /// baseline position and positive values are above it.
    /// </summary>
    private static readonly Curve HandPositionCurve = ResourceLoader.Load<Curve>("res://scenes/screens/tabletop/hand_position_curve.tres", null, ResourceLoader.CacheMode.Reuse);

    private PackedScene _cardScene = ResourceLoader.Load<PackedScene>("res://scenes/components/card/card.tscn", null, ResourceLoader.CacheMode.Reuse);
    private List<CardIdentifier> _cards { get; } = new List<CardIdentifier>();
    private Tween _cardHoverTween;

    /// <summary>
    /// The player who owns this hand.
    /// </summary>
    public Player OwningPlayer { get; set; }

    /// <summary>
    /// Clears the hand of all cards.
    /// </summary>
    public void Clear()
    {
        foreach (var c in GetChildren())
        {
            // Taken out at once, so new cards can take the same names, then freed.
            RemoveChild(c);
            c.QueueFree();
        }
        _cards.Clear();
    }

    /// <summary>
    /// Called when a card is removed from the hand.
    /// </summary>
    public Client.Components.Card.Card RemoveCardFromHand(CardIdentifier cardId)
    {
        // Every child is assumed to be a card; any other child type makes the cast throw.
        var child = GetChildren().Cast<Client.Components.Card.Card>().FirstOrDefault(c => c.CardId.Equals(cardId));
        if (child != null)
        {
            RemoveCardChild(child);
        }

        return child;
    }

    /// <summary>
    /// Adds a card to the hand.
    /// </summary>
    public void AddCard(CardIdentifier cardId, Client.Components.Card.Card.CardFacing facing = Client.Components.Card.Card.CardFacing.FaceUp)
    {
        // A face-down card is added even when its ID is already in the hand, so several face-down
        // cards can share one ID until they are flipped.
        if (!_cards.Contains(cardId) || facing == Client.Components.Card.Card.CardFacing.FaceDown)
        {
            var cardNode = _cardScene.Instantiate<Client.Components.Card.Card>();
            cardNode.Scale = CardScale;
            cardNode.CardId = cardId;
            cardNode.OwningPlayerId = OwningPlayer.Id;
            cardNode.Name = cardId.ToString();
            cardNode.Face = facing;
            cardNode.Dropped += OnCardDropped;
            cardNode.DragEnded += OnCardDragEnded;
            cardNode.HoverStarted += OnCardHoverStarted;
            cardNode.HoverEnded += OnCardHoverEnded;
            _cards.Add(cardId);
            AddChild(cardNode);
            SetCardPositions();
        }
    }

    /// <summary>
    /// Flips over any cards that are currently face-down to face-up. This can happen when cards are drawn.
    /// </summary>
    public async Task FlipCardsOverIfNecessary(IList<Card> cards)
    {
        var children = GetChildren();
        foreach (var card in children.Cast<Client.Components.Card.Card>())
        {
            if (card.Face == Client.Components.Card.Card.CardFacing.FaceDown)
            {
                // First see if the existing card ID matches what is in the hand
                if (!cards.Any(c => c.Id.Equals(card.CardId)))
                {
                    // The card takes the first drawn card whose ID is not yet in the hand, so each
                    // flipped card gets its own ID; if none is left, it stays face down.
                    var newId = cards.FirstOrDefault(c => !_cards.Contains(c.Id))?.Id;
                    if (newId.HasValue)
                    {
                        // The ID list is updated before the next card is checked so that the same
                        // new ID is not handed out twice.
                        _cards.Remove(card.CardId);
                        card.CardId = newId.Value;
                        card.Name = card.CardId.ToString();
                        _cards.Add(card.CardId);
                        await card.AnimateFaceUp();
                    }
                } else
                {
                    await card.AnimateFaceUp();
                }
            }
        }
    }

    /// <summary>
    /// Removes a card from the hand.
    /// </summary>
    private void RemoveCardChild(Client.Components.Card.Card cardNode)
    {
        cardNode.Dropped -= OnCardDropped;
        cardNode.DragEnded -= OnCardDragEnded;
        cardNode.HoverStarted -= OnCardHoverStarted;
        cardNode.HoverEnded -= OnCardHoverEnded;
        _cards.Remove(cardNode.CardId);
        // A dropped card may already have been moved to another parent, and RemoveChild is only
        // valid for its own children.
        if (this.Equals(cardNode.GetParent()))
        {
            RemoveChild(cardNode);
        }
        SetCardPositions();
    }

    /// <summary>
    /// Sets positions for all child nodes in the hand.
    /// </summary>
    private void SetCardPositions()
    {
        int index = 1;
        var children = GetChildren();
        // One is added so the last index stays below 1; with N children the t values are 1/(N+1)
        // through N/(N+1).
        var childCount = children.Count + 1f;

        Vector2 size = Size;
        float width = size.X - 60.0f;
        float baseline = size.Y / 2.0f;
        foreach (var c in children.Cast<Node2D>())
        {
            // t runs over index/(count+1), so with 3 cards t is 0.25, 0.5 and 0.75, which keeps
            // the first and last cards off the edges of the hand.
            float t = index / childCount;
            float curveValue = HandPositionCurve.Sample(t);
            // The 30-pixel inset on each side matches the 60 taken off the width, and a positive
            // curve value moves the card up because Y grows downward.
            c.Position = new Vector2(30 + width * t, baseline + -20 * curveValue);
            // Cards left of the middle tilt one way and cards right of it the other; a card at t =
            // 0.25 is rotated -7.5 degrees and one at t = 0.5 is not rotated.
            c.RotationDegrees = -30 * (0.5f - t);
            // Later cards draw above earlier ones, so the rightmost card is on top.
            c.ZIndex = index++;
        }
    }

    /// <summary>
    /// Set the permitted interaction masks for all cards in the hand.
    /// </summary>
    public void SetPermittedInteractions(Client.Components.InteractionFlags permittedInteractions)
    {
        var children = GetChildren();
        foreach (var c in children.Cast<Client.Components.Card.Card>())
        {
            c.PermittedInteractions = permittedInteractions;
        }
    }

    /// <summary>
    /// Set the permitted interaction masks for cards with the specific cardPointValue.
    /// </summary>
    public void SetPermittedInteractions(int cardPointValue, Client.Components.InteractionFlags permittedInteractions)
    {
        var children = GetChildren();
        foreach (var c in children.Cast<Client.Components.Card.Card>())
        {
            if (c.GetPointValue() == cardPointValue)
            {
                c.PermittedInteractions = permittedInteractions;
            }
        }
    }

    /// <summary>
    /// Called when a card is dropped on the game board.
    /// </summary>
    private void OnCardDropped(object sender, CardDroppedEventArgs e)
    {
        RemoveCardChild(e.Card);
    }

    /// <summary>
    /// Called when the drag action for the card is ended and the card is back in the hand.
    /// </summary>
    private void OnCardDragEnded(object sender, CardEventArgs e)
    {
        // put the card back in place
        e.Card.Scale = CardScale;
        SetCardPositions();
    }

    /// <summary>
    /// Called when the mouse starts hovering over a card.
    /// </summary>
    private void OnCardHoverStarted(object sender, CardEventArgs e)
    {
        // The hovered card is shown at full size, upright, and raised by 30 pixels;
        // SetCardPositions later puts back its fan position.
        e.Card.Scale = Vector2.One;
        e.Card.Rotation = 0f;
        var pos = e.Card.Position;
        e.Card.Position = new Vector2(pos.X, pos.Y - 30);
    }

    /// <summary>
    /// Called when the mouse stops hovering over a card.
    /// </summary>
    private void OnCardHoverEnded(object sender, CardEventArgs e)
    {
        // Only need to do anything here if the card has not started moving
        if (!e.Card.IsDragging)
        {
            e.Card.Scale = CardScale;
            SetCardPositions();
        }
    }
}
