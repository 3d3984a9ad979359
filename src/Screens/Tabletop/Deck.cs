/*
 * Shows a face-down stack of twelve cards and plays the shuffle and draw sounds. The card data
 * starts as twelve unspecified cards, and _Ready builds the stack from it the first time. After
 * that, assigning Cards rebuilds the stack once the node is ready. Shuffle tilts every stacked
 * card to a random angle and then turns it back upright. The top card is the anchor's last child,
 * and it is the one that receives interaction permissions.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Gnostica.Client.Components;
using Gnostica.Client.Components.Card;
using Godot;
using Gnostica.Game;
using Card = Gnostica.Client.Components.Card.Card;

namespace Gnostica.Client.Screens.Tabletop;

public partial class Deck : Node2D
{
	private AudioStreamPlayer2D _drawCardSfx;
	private AudioStreamPlayer2D _shuffleSfx;
	private Node2D _cardAnchor;

	private PackedScene _cardScene;

	private List<Game.Card> _cards; 
	
	public override void _Ready()
	{
		_drawCardSfx = GetNode<AudioStreamPlayer2D>("%DrawCardSfx");
		_shuffleSfx = GetNode<AudioStreamPlayer2D>("%ShuffleSfx");
		_cardAnchor = GetNode<Node2D>("%CardAnchor");
		
		SetCards();
	}
	
	public Deck() : base() {
		_cardScene = GD.Load<PackedScene>("res://scenes/components/card/card.tscn");
		_cards = [
			new() { Id = CardIdentifier.Unspecified },
			new() { Id = CardIdentifier.Unspecified },
			new() { Id = CardIdentifier.Unspecified },
			new() { Id = CardIdentifier.Unspecified },
			new() { Id = CardIdentifier.Unspecified },
			new() { Id = CardIdentifier.Unspecified },
			new() { Id = CardIdentifier.Unspecified },
			new() { Id = CardIdentifier.Unspecified },
			new() { Id = CardIdentifier.Unspecified },
			new() { Id = CardIdentifier.Unspecified },
			new() { Id = CardIdentifier.Unspecified },
			new() { Id = CardIdentifier.Unspecified },
		];
	}
	
	public List<Game.Card> Cards  {
		get => _cards;
		set
		{
			// An empty list keeps the current cards, but the stack is still rebuilt.
			if (value.Count > 0) {
				_cards = value;
			}
			
			if (IsNodeReady()) {
				SetCards();
			}
		}
	}
	
	public void SetCards() {
		foreach (var child in _cardAnchor.GetChildren()) {
			child.QueueFree();
		}

		var i = 0;
		
		for (var cardIndex = 11; cardIndex >= 0; cardIndex--)
		{
			var card = _cardScene.Instantiate<Card>();
			// A list shorter than twelve is padded with unspecified cards, and entries past index
			// 11 are not shown.
			card.CardId = cardIndex < _cards.Count ? _cards[cardIndex].Id : CardIdentifier.Unspecified;
			card.Face = Card.CardFacing.FaceDown;
			
			// Index 11 is added first, at offset (0, 0) with ZIndex 1. Index 0 is added last, at
			// (-11, -5.5) with ZIndex 12. So _cards[0] sits on top and becomes TopCard.
			card.Position = new Vector2(i * -1, i * -0.5f);
			card.ZIndex = 12 - cardIndex;
			
			_cardAnchor.AddChild(card);
			i++;
		}
	}

	public async Task Shuffle() {
		var tween = CreateTween().SetParallel();
		
		foreach (var card in _cardAnchor.GetChildren().Cast<Card>())
		{
			// Gives a tilt of 45 to 134 degrees, and the line below picks its sign at random.
			var angle = (int)(GD.Randi() % 90) + 45;
			
			if (GD.Randf() >= 0.5) {
				angle *= -1;
			}
			
			tween.TweenProperty(card, PropertyNodePaths.Rotation, Mathf.DegToRad(angle), 0.8f);
		}
		
		_shuffleSfx.Play();

		await ToSignal(tween, Tween.SignalName.Finished);

		var tween2 = CreateTween().SetParallel()
			.SetEase(Tween.EaseType.Out)
			.SetTrans(Tween.TransitionType.Cubic);

		foreach (var child in _cardAnchor.GetChildren().Cast<Card>())
		{
			tween2.TweenProperty(child, PropertyNodePaths.Rotation, 0f, 0.2f);
		}

		await ToSignal(tween2, Tween.SignalName.Finished);
	}

	public void DrawCard() {
		_drawCardSfx.Play();
	}

	public Card TopCard => _cardAnchor.GetChild<Card>(_cardAnchor.GetChildCount() - 1);

	public void SetPermittedInteractions(InteractionFlags flags) {
		TopCard.PermittedInteractions = flags;
	}
}
