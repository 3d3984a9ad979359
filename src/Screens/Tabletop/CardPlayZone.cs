/*
 * Acts as a drop target for cards on the tabletop. While targeted, it gives its first child sprite
 * a highlight shader. It also arranges the Card nodes parented directly under it. In auction mode
 * it shows the auction icon and leaves card positions alone; otherwise it centres a single card or
 * places two side by side.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Gnostica.Client.Components.Card;
using Gnostica.Game;
using Card = Gnostica.Client.Components.Card.Card;

namespace Gnostica.Client.Screens.Tabletop;

public partial class CardPlayZone : Area2D, ICardDropTarget
{
	public bool CanDrop { get; set; }
	public Node2D Node => this;
	/// <summary>
	/// Returns null, so this target is never tied to a board space.
	/// </summary>
	public BoardSpace BoardSpace => null;

	private bool _isTargeted;

	public enum PlayMode { Normal, Auction }

	private Texture2D _auctionIcon = GD.Load<Texture2D>("res://assets/ui_icons/auction_card_icon.svg");

	private Sprite2D _image;
	private Sprite2D _playIcon;

	private static readonly ShaderMaterial _targetedShader =
		GD.Load<ShaderMaterial>("res://scenes/components/drop_target_active_shader_material.tres");
	
	public override void _Ready()
	{
		_image = GetChild<Sprite2D>(0);
		_playIcon = GetNode<Sprite2D>("%PlayIcon");

		if (Mode == PlayMode.Auction)
		{
			_playIcon.Texture = _auctionIcon;
		}

		LayoutCards();
	}

	public void SetTargeted()
	{
		// The flag stops repeated calls from reassigning the same material.
		if (!_isTargeted)
		{
			_image.Material = _targetedShader;
			_isTargeted = true;
		}
	}

	public void RemoveTargeted()
	{
		if (_isTargeted)
		{
			_image.Material = null;
			_isTargeted = false;
		}
	}

	[Export]
	public PlayMode Mode { get; set; }

	public Card Card => GetChildren(false).OfType<Card>().FirstOrDefault();

	/// <summary>
	/// Looks the card up by node name, so it only finds cards whose node is named after the
	/// identifier's string form.
	/// </summary>
	public Card GetCardNode(CardIdentifier cardId) => GetNodeOrNull<Card>(cardId.ToString());
	public IEnumerable<Card> GetAllCards() => GetChildren(false).OfType<Card>();

	public void LayoutCards()
	{
		if (Mode == PlayMode.Auction)
		{
			return;
		}
		
		var cards = GetAllCards().ToList();

		// Any count other than one or two leaves card positions unchanged.
		if (cards.Count == 1)
		{
			cards[0].Position = Vector2.Zero;
		}
		else if (cards.Count == 2)
		{
			cards[0].Position = new Vector2(-60, 0);
			cards[1].Position = new Vector2(60, 0);
		}
	}

	private void ChildChanged(Node _) => LayoutCards();
}
