/*
 * Lays out the auction table: the local player's faction sprite, up to four opponent seats, the
 * cards each player has put up, and a shared pile. SetOtherPlayers must run before any card is
 * placed by player id, because it fills the id-to-position map that placement and
 * GetGlobalPositionForPlayerZone read. Cards may sit directly under the panel or under the play
 * zone, so every query and bulk action walks both child lists.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Gnostica.Client.Components;
using Gnostica.Client.Components.Card;
using Gnostica.Game;
using Godot;
using Card = Gnostica.Client.Components.Card.Card;

namespace Gnostica.Client.Screens.Tabletop;

public partial class Auction : Panel
{
    private Area2D _auctionCardPlayZone = null!;
    
    public AuctionPile Pile { get; private set; } = null!;

    /// <summary>
    /// Each opponent's card spot, keyed by player id, in this panel's local space.
    /// </summary>
    private readonly Dictionary<string, Vector2> _playerPositions = [];
    
    private Sprite2D _playerFaction = null!;
    private Sprite2D[] _otherPlayerFactions = new Sprite2D[4];

    public void SetOtherPlayers(IList<Player> otherPlayers)
    {
        _playerPositions.Clear();

        // Update faction sprites for opponent showcases
        for (var i = 0; i < otherPlayers.Count; i++)
        {
            // Seats run left to right 280 apart at a fixed height, so opponents 0 to 3 land at x
            // 440, 720, 1000 and 1280, all at y 150.
            var pos = new Vector2(440 + (i * 280), 150);
            // Add throws if a player id appears twice, and the four-entry sprite array caps the
            // list at four opponents.
            _playerPositions.Add(otherPlayers[i].Id, pos);
            var factionTexture = otherPlayers[i].Faction.GetMinionUpTexture( MinionSize.Large);
            _otherPlayerFactions[i].Texture = factionTexture;
            _otherPlayerFactions[i].SelfModulate = otherPlayers[i].Color.GetGodotColor();
            _otherPlayerFactions[i].Visible = true;
        }
        // Seats beyond the opponents given, left from an earlier call, are hidden.
        for (var i = otherPlayers.Count; i < _otherPlayerFactions.Length; i++)
        {
            _otherPlayerFactions[i].Visible = false;
        }
    }

    public void SetSelf(Player self)
    {
        var selfFactionTexture = self.Faction.GetMinionUpTexture(MinionSize.Large);
        _playerFaction.Texture = selfFactionTexture;
        _playerFaction.SelfModulate = self.Color.GetGodotColor();
    }

    public void AddCardForPlayer(string playerId, Card card)
    {
        // Throws KeyNotFoundException for an id that SetOtherPlayers did not seat.
        card.Position = _playerPositions[playerId];
        AddChild(card);
    }
    
    public void MarkExistingChildCardAsForPlayer(string playerId, Card card)
    {
        card.Position = _playerPositions[playerId];
    }

    public void SetPermittedInteractions(InteractionFlags flags)
    {
        foreach (var card in GetChildren().Concat(_auctionCardPlayZone.GetChildren()).OfType<Card>())
            card.PermittedInteractions = flags;
    }
    
    public async Task SetCardsFaceUp()
    {
        // Flips cards one at a time, each animation finishing before the next starts.
        foreach (var card in GetChildren().Concat(_auctionCardPlayZone.GetChildren()).OfType<Card>())
            await card.AnimateFaceUp();
    }
    
    public override void _Ready()
    {
        _auctionCardPlayZone = GetNode<Area2D>("%AuctionCardPlayZone");
        Pile = GetNode<AuctionPile>("%AuctionPile");
        _playerFaction = GetNode<Sprite2D>("%PlayerFaction");
        _otherPlayerFactions[0] = GetNode<Sprite2D>("%OtherPlayerFaction_1");
        _otherPlayerFactions[1] = GetNode<Sprite2D>("%OtherPlayerFaction_2");
        _otherPlayerFactions[2] = GetNode<Sprite2D>("%OtherPlayerFaction_3");
        _otherPlayerFactions[3] = GetNode<Sprite2D>("%OtherPlayerFaction_4");
    }
    
    public Vector2 GetGlobalPositionForPlayerZone(string playerId)
    {
        // Maps the seat from panel space through the canvas transform.
        return GetGlobalTransformWithCanvas() * _playerPositions[playerId];
    }

    public Card? FindCardById(CardIdentifier id)
    {
        foreach (var child in GetChildren().Concat(_auctionCardPlayZone.GetChildren()))
        {
            if (child is Card card && card.CardId == id)
                return card;
        }
        // Table cards are checked first, and the pile's own lookup runs only when none matches.
        return Pile.FindCardById(id);
    }

    public void ClearCards()
    {
        foreach (var card in GetChildren().Concat(_auctionCardPlayZone.GetChildren()).OfType<Card>())
            card.QueueFree();
        // Assigning an empty list makes the pile drop its card nodes and hide itself.
        Pile.Cards = [];
    }

    public void SetPileCards(IEnumerable<Game.Card> cards)
    {
        Pile.Cards = cards.ToList();
    }

    public async Task SweepCardsToPile(IEnumerable<Game.Card> pileCards)
    {
        var cardsToSweep = GetChildren()
            .Concat(_auctionCardPlayZone.GetChildren())
            .OfType<Card>()
            .ToList();

        // Unlike SetCardsFaceUp, all cards flip at the same time here.
        await Task.WhenAll(cardsToSweep.Select(card => card.AnimateFaceUp()));

        if (cardsToSweep.Count > 0)
        {
            var tween = CreateTween().SetParallel().SetTrans(Tween.TransitionType.Cubic);
            foreach (var card in cardsToSweep)
            {
                // Reparenting keeps local coordinates, so the on-canvas position is saved first
                // and mapped back through the panel's inverse transform, which leaves the card
                // where it was on screen.
                var globalPosition = card.GetGlobalTransformWithCanvas().Origin;
                card.Reparent(this);
                card.Position = GetGlobalTransformWithCanvas().AffineInverse() * globalPosition;
                // All cards slide toward Pile.Position in parallel over 0.4 seconds.
                tween.TweenProperty(card, PropertyNodePaths.Position, Pile.Position, 0.4f);
            }

            await ToSignal(tween, Tween.SignalName.Finished);

            foreach (var card in cardsToSweep)
            {
                // The cards are freed only after the tween finishes, so they stay visible until
                // they reach the pile.
                card.QueueFree();
            }
        }

        // This also runs when nothing was swept, so the pile always ends up showing pileCards.
        SetPileCards(pileCards);
    }
}
