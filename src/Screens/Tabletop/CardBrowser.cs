/*
 * Shows a list of game cards face up in a centered, scrolling grid panel whose title follows the
 * mode. The player can drag a card out onto the play area or click it to select it, and the panel
 * reports when it is closed. Cards and Mode may be set before the node is ready; _Ready then
 * builds everything, and setting either later updates the panel at once. Each grid cell is a
 * Control wrapper holding one Card at child index 0, and the wrapper catches the mouse press. The
 * static IsOpen is set in _Ready and cleared in _ExitTree.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Gnostica.Game;
using Gnostica.Client.Components;
using Gnostica.Client.Components.Card;
using Card = Gnostica.Client.Components.Card.Card;


namespace Gnostica.Client.Screens.Tabletop;

public partial class CardBrowser : Node2D
{
	/// <summary>
	/// Size of every grid cell; each card is placed at half this size, the middle of its cell.
	/// </summary>
	private static readonly Vector2 CardSize = new(270, 270);
	private const int CardHSeparation = 20;
	private const int MinColumns = 4;

	private PackedScene _cardScene = ResourceLoader.Load<PackedScene>("res://scenes/components/card/card.tscn");

	private CardBrowserMode _mode;

	[Export]
	public CardBrowserMode Mode
	{
		get => _mode;
		set
		{
			_mode = value;
			if (IsNodeReady())
			{
				UpdateTitle();
			}
		}
	}

	private List<Gnostica.Game.Card> _cards = [];

	public List<Gnostica.Game.Card> Cards
	{
		get => _cards;
		set
		{
			_cards = value;
			if (IsNodeReady())
			{
				PopulateGrid();
			}
		}
	}

	private Label _title;
	private TextureRect _titleIcon;
	private Button _closeButton;
	private GridContainer _cardGrid;
	private ScrollContainer _scrollContainer;
	private PanelContainer _panel;
	private Vector2 _minimumPanelSize;
	private Card _draggedCard;
	private readonly Dictionary<Card, Control> _cardWrappers = new();

	private void CenterPanel()
	{
		var rootSize = GetTree().Root.Size;
		// Moves this Node2D so the panel sits centered in the root window; it runs whenever the
		// panel's minimum size changes.
		Position = (rootSize - _panel.Size) / 2;
	}

	private void UpdatePanelSize()
	{
		var viewportSize = GetTree().Root.Size;
		// Uses 70% of the window, but never less than the minimum size the scene declared, which
		// _Ready captures. For example, a 1920x1080 window gives 1344x756.
		var visibleSize = viewportSize * new Vector2(0.7f, 0.7f);
		_panel.CustomMinimumSize = new Vector2(Math.Max(visibleSize.X, _minimumPanelSize.X), Math.Max(visibleSize.Y, _minimumPanelSize.Y));

	}
	public static bool IsOpen { get; private set; }
	private bool _canClose = true;

	public bool CanClose
	{
		get => _canClose;
		set
		{
			_canClose = value;
			if (IsNodeReady())
			{
				_closeButton.Visible = value;
			}
		}
	}

	public override void _ExitTree()
	{
		IsOpen = false;
		// The root window outlives this browser, so its handler must be removed here or it would
		// call into a freed node.
		GetTree().Root.SizeChanged -= UpdatePanelSize;
		foreach (var card in _cardWrappers.Keys)
		{
			card.DragEnded -= OnCardDragEnded;
			card.Dropped -= OnCardDropped;
		}
		_cardWrappers.Clear();
	}

	public override void _Ready()
	{
		_titleIcon = GetNode<TextureRect>("%TitleIcon");
		_title = GetNode<Label>("%TitleText");
		_closeButton = GetNode<Button>("%CloseButton");
		_cardGrid = GetNode<GridContainer>("%CardGrid");
		_scrollContainer = GetNode<ScrollContainer>("%ScrollContainer");
		_panel = GetNode<PanelContainer>("%PanelContainer");
		_minimumPanelSize = _panel.CustomMinimumSize;
		_panel.MinimumSizeChanged += CenterPanel;
		GetTree().Root.SizeChanged += UpdatePanelSize;
		_scrollContainer.Resized += RecalculateColumns;
		IsOpen = true;
		UpdateTitle();
		_closeButton.Visible = _canClose;
		PopulateGrid();
		UpdatePanelSize();
	}

	private void RecalculateColumns()
	{
		var visibleWidth = _scrollContainer.Size.X;
		// Fits as many 270-wide cards with 20 gaps as the width allows, but at least 4. A width of
		// 1500 gives (1500+20)/290 = 5.24, so 5 columns and a minimum width of 5*270+4*20 = 1430.
		// A width of 800 gives 2, which is raised to 4.
		var columns = Math.Max(MinColumns, (int)((visibleWidth + CardHSeparation) / (CardSize.X + CardHSeparation)));
		if (columns == _cardGrid.Columns)
		{
			return;
		}
		_cardGrid.Columns = columns;
		_cardGrid.CustomMinimumSize = new Vector2(columns * CardSize.X + (columns - 1) * CardHSeparation, 0);
	}

	private void PopulateGrid()
	{
		// Only cards still inside wrappers are unsubscribed. A card dragged out keeps its
		// handlers, and those handlers find no slot once the dictionary is cleared.
		foreach (var card in CardInstances())
		{
			card.DragEnded -= OnCardDragEnded;
			card.Dropped -= OnCardDropped;
		}
		_cardWrappers.Clear();

		foreach (var child in _cardGrid.GetChildren())
		{
			child.QueueFree();
		}
		foreach (var card in _cards)
		{
			var wrapper = new Control
			{
				CustomMinimumSize = CardSize,
				MouseFilter = Control.MouseFilterEnum.Stop
			};
			var cardInstance = _cardScene.Instantiate<Card>();
			cardInstance.CardId = card.Id;
			cardInstance.Face = Card.CardFacing.FaceUp;
			cardInstance.Position = CardSize / 2;
			cardInstance.DragEnded += OnCardDragEnded;
			cardInstance.Dropped += OnCardDropped;
			_cardWrappers[cardInstance] = wrapper;
			wrapper.GuiInput += inputEvent =>
			{
				// Only left-button presses act. When both Drag and Click are permitted, Drag wins.
				if (inputEvent is not InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true } )
				{
					return;
				}
				if (cardInstance.PermittedInteractions.HasFlag(InteractionFlags.Drag))
				{
					wrapper.AcceptEvent();
					StartCardDrag(cardInstance);
				}
				else if (cardInstance.PermittedInteractions.HasFlag(InteractionFlags.Click))
				{
					wrapper.AcceptEvent();
					CardSelected?.Invoke(this, new CardEventArgs { Card = cardInstance });
				}
			};

			wrapper.AddChild(cardInstance);
			_cardGrid.AddChild(wrapper);
		}
	}

	public event EventHandler<CardEventArgs> CardSelected;

	public event EventHandler PanelClosed;

	private void StartCardDrag(Card card)
	{
		// Only one card can be dragged at a time.
		if (_draggedCard != null)
		{
			return;
		}

		var globalPosition = card.GetGlobalTransformWithCanvas().Origin;
		// Uses the first node in the play-area group, or this node's parent if there is none. The
		// card's canvas position is mapped into the target's local space so it doesn't jump on
		// screen.
		var dropTarget = GetTree().GetFirstNodeInGroup(NodeGroupNames.PlayArea) ?? GetParent();
		card.Reparent(dropTarget);
		card.Position = dropTarget is CanvasItem dropContainer
			? dropContainer.GetGlobalTransformWithCanvas().AffineInverse() * globalPosition
			: globalPosition;
		card.ZIndex = 10;
		_draggedCard = card;
		// The panel is hidden so the play area can be reached during the drag. Both drag handlers
		// clear _draggedCard, and OnCardDragEnded shows the panel again.
		_panel.Hide();
		card.ForceStartDrag();
	}

	private void OnCardDragEnded(object sender, CardEventArgs e)
	{
		// A drag can end after the grid was rebuilt or the wrapper freed; returning here avoids
		// reparenting into a dead node. The card has no slot left, so it goes, and the browser
		// shows again for the next drag.
		if (!_cardWrappers.TryGetValue(e.Card, out var wrapper) || !GodotObject.IsInstanceValid(wrapper) 
			|| wrapper.IsQueuedForDeletion())
		{
			e.Card.QueueFree();
			_draggedCard = null;
			_panel.Show();
			return;
		}
		// The card goes back into its own cell at the center with normal drawing order.
		e.Card.Reparent(wrapper);
		e.Card.Position = CardSize / 2;
		e.Card.ZIndex = 0;
		_draggedCard = null;
		_panel.Show();
	}

	private void OnCardDropped(object sender, CardDroppedEventArgs e)
	{
		// A successful drop gives up the card's cell. The card stays where the drag left it and is
		// no longer tracked or listened to.
		if (!_cardWrappers.Remove(e.Card, out var wrapper))
		{
			// A card of a grid rebuilt during its drag still ends that drag.
			_draggedCard = null;
			return;
		}
		e.Card.DragEnded -= OnCardDragEnded;
		e.Card.Dropped -= OnCardDropped;
		wrapper.QueueFree();
		_draggedCard = null;
	}

	public void SetPermittedInteractions(InteractionFlags permittedInteractions)
	{
		// Affects only cards still sitting in grid cells, not one currently dragged out.
		foreach (var card in CardInstances())
		{
			card.PermittedInteractions = permittedInteractions;
		}
	}

	public void SetPermittedInteractions(int cardPointValue, InteractionFlags permittedInteractions)
	{
		foreach (var card in CardInstances())
		{
			// Only cards whose GetPointValue equals cardPointValue change; the rest keep their
			// flags.
			if (card.GetPointValue() == cardPointValue)
			{
				card.PermittedInteractions = permittedInteractions;
			}
		}
	}

	public Card ExtractCard(CardIdentifier cardId)
	{
		// Takes the first cell whose card has the given id, moves the card to this node's parent
		// and frees the cell. It returns null if no cell matches.
		foreach (var wrapper in _cardGrid.GetChildren())
		{
			var card = wrapper.GetChildOrNull<Card>(0);
			if (card?.CardId != cardId)
			{
				continue;
			}
			var globalPosition = card.GetGlobalTransformWithCanvas().Origin;
			card.Reparent(GetParent());
			card.Position = globalPosition;
			wrapper.QueueFree();
			return card;
		}
		return null;
	}

	private IEnumerable<Card> CardInstances()
	{
		return _cardGrid.GetChildren().Select(w => w.GetChildOrNull<Card>(0))
			.Where(c => c != null);
	}

	private void UpdateTitle()
	{
		// Modes other than Discard and Auction leave the title and icon unchanged.
		switch (_mode)
		{
			case CardBrowserMode.Discard:
				_title.Text = "Discards";
				_titleIcon.Texture = GD.Load<Texture2D>("res://assets/ui_icons/discard_icon.svg");
				break;
			case CardBrowserMode.Auction:
				_title.Text = "Auction";
				_titleIcon.Texture = GD.Load<Texture2D>("res://assets/ui_icons/auction_card_icon.svg");
				break;
		}
	}

	private void OnPanelCloseButtonPressed()
	{
		// The check holds even if the hidden button is somehow pressed. The browser doesn't free
		// itself here; closing is left to PanelClosed handlers.
		if (!_canClose)
		{
			return;
		}
		PanelClosed?.Invoke(this, EventArgs.Empty);
	}
}
