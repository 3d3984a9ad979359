// Stands in for the client's scene files, which are not written: the nodes each scene holds where
// its script would not find them as it looks them up (a type of its own, a place of its own, or a
// node no script looks up), the settings and shapes it gives them, and the signal connections it
// makes to the scripts' methods. Sizes follow the code: a card and a board space are 270 square
// (CameraController.CARD_SIZE), a minion drop zone 90 from the space's centre, a stash row 90.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Gnostica.Client.Components.Minion;
using Gnostica.Client.Screens.Options;
using Gnostica.Client.Screens.Tabletop;
using Godot;

namespace Gnostica.Client;

internal static class Scenes
{
    private static readonly Vector2 CardSize = new(270, 270);

    /// <summary>The script methods a scene connects to its root's own signals, by script class name.</summary>
    private static readonly Dictionary<string, (StringName Signal, string Method)[]> Connections = new()
    {
        ["Card"] = [(Area2D.SignalName.MouseEntered, "OnMouseEntered"), (Area2D.SignalName.MouseExited, "OnMouseExited"),
            (Area2D.SignalName.InputEvent, "OnInputEvent"), (Node.SignalName.ChildExitingTree, "OnChildExitingTree")],
        ["Minion"] = [(Area2D.SignalName.MouseEntered, "OnMouseEntered"), (Area2D.SignalName.MouseExited, "OnMouseExited"),
            (Area2D.SignalName.InputEvent, "OnInputEvent")],
        ["Wasteland"] = [(Node.SignalName.ChildExitingTree, "OnChildExitingTree")],
        ["Stash"] = [(Node.SignalName.ChildExitingTree, "OnChildExitingTree")],
        ["CardPlayZone"] = [(Node.SignalName.ChildEnteredTree, "ChildChanged"), (Node.SignalName.ChildExitingTree, "ChildChanged")],
        ["Discard"] = [(Area2D.SignalName.InputEvent, "OnInputEvent")],
        ["AuctionPile"] = [(Area2D.SignalName.InputEvent, "OnInputEvent")],
        ["Tabletop"] = [(CanvasItem.SignalName.VisibilityChanged, "OnVisibilityChanged")],
        ["AboutText"] = [(RichTextLabel.SignalName.MetaClicked, "OnMetaClicked")],
    };

    /// <summary>The script methods a scene connects to the signals of its nodes, by script class name and node name.</summary>
    private static readonly Dictionary<string, (string Node, StringName Signal, string Method)[]> ChildConnections = new()
    {
        ["Welcome"] = [("Login", BaseButton.SignalName.Pressed, "OnLoginPressed"), ("NewGame", BaseButton.SignalName.Pressed, "OnNewGamePressed"),
            ("JoinGame", BaseButton.SignalName.Pressed, "OnJoinGamePressed"), ("RejoinGame", BaseButton.SignalName.Pressed, "OnRejoinGamePressed"),
            ("Options", BaseButton.SignalName.Pressed, "OnOptionsPressed")],
        ["CreateGame"] = [("Create", BaseButton.SignalName.Pressed, "OnCreateGameButtonPressed"), ("Close", BaseButton.SignalName.Pressed, "OnCloseClicked")],
        ["JoinGame"] = [("Join", BaseButton.SignalName.Pressed, "OnJoinClicked"), ("Refresh", BaseButton.SignalName.Pressed, "OnRefreshClicked"),
            ("Close", BaseButton.SignalName.Pressed, "OnCloseClicked")],
        ["Lobby"] = [("Auction", BaseButton.SignalName.Toggled, "OnAuctionChanged"), ("IsLobbyOpen", BaseButton.SignalName.Toggled, "OnLobbyStateChanged"),
            ("Color", OptionButton.SignalName.ItemSelected, "OnColorSelected"), ("Faction", OptionButton.SignalName.ItemSelected, "OnFactionSelected"),
            ("GameLength", OptionButton.SignalName.ItemSelected, "OnGameLengthSelected"), ("StartGame", BaseButton.SignalName.Pressed, "OnStartGamePressed"),
            ("Close", BaseButton.SignalName.Pressed, "OnClosePressed")],
        ["OptionsPanel"] = [("Close", BaseButton.SignalName.Pressed, "OnCloseClicked")],
        ["Audio"] = [("MasterVolume", Godot.Range.SignalName.ValueChanged, "OnMasterVolumeChanged"),
            ("MusicVolume", Godot.Range.SignalName.ValueChanged, "OnMusicVolumeChanged"), ("SfxVolume", Godot.Range.SignalName.ValueChanged, "OnSfxVolumeChanged")],
        ["Video"] = [("ScreenEffect", OptionButton.SignalName.ItemSelected, "OnScreenEffectSelected")],
        ["CardBrowser"] = [("CloseButton", BaseButton.SignalName.Pressed, "OnPanelCloseButtonPressed")],
        ["Tabletop"] = [("UndoButton", BaseButton.SignalName.Pressed, "OnUndoButtonPressed"), ("EndTurnButton", BaseButton.SignalName.Pressed, "OnEndTurnButtonPressed"),
            ("AnnounceVictoryButton", BaseButton.SignalName.Toggled, "OnAnnounceVictoryButtonToggled"), ("CloseGameButton", BaseButton.SignalName.Pressed, "OnCloseGamePressed"),
            ("TurnGuidancePanel", Control.SignalName.MinimumSizeChanged, "OnGuidancePanelMinimumSizeChanged")],
    };

    [ModuleInitializer]
    internal static void Register() => PackedScene.Instantiated += Load;

    /// <summary>Gives a node what its scene would: its own nodes and settings, and its connections (to its owner's script too).</summary>
    private static void Load(Node node, Node? owner)
    {
        switch (node)
        {
            case Components.Card.Card card:
                card.AddChild(Shape("CardCollision", CardSize));
                // A card's image is a canvas texture whose diffuse image the card sets.
                card.AddChild(new Sprite2D { Name = "CardImage", Texture = new CanvasTexture() });
                break;
            case Components.Wasteland.Wasteland wasteland:
                wasteland.AddChild(Shape("WastelandCollision", CardSize));
                break;
            case Components.Card.DropZone or CardPlayZone or Discard or AuctionPile:
                // A drop zone's and a play zone's first child is its image.
                if (node is not (Discard or AuctionPile)) node.AddChild(new Sprite2D { Name = "Image" });
                node.AddChild(Shape("Collision", CardSize));
                break;
            case Components.Minion.Minion minion:
                // Minions sit on physics layer 2, apart from the cards on layer 1; a small one fits a third of a space.
                minion.CollisionLayer = 2;
                foreach (var (name, size) in new[] { ("SmallCollision", new Vector2(60, 60)), ("MediumCollisionNS", new Vector2(60, 90)),
                    ("MediumCollisionEW", new Vector2(90, 60)), ("LargeCollision", new Vector2(90, 90)) })
                    minion.AddChild(Shape(name, size));
                break;
            case DropZone zone:
                zone.AddChild(new Sprite2D { Name = "Image" });
                zone.AddChild(Shape("Collision", new Vector2(90, 90)));
                break;
            // The stash's three rows of five, and the strip of an opponent's panel, around their drop positions.
            case StashDropZone stash:
                stash.AddChild(Shape("Collision", new Vector2(450, 276), stash.DropPosition));
                break;
            case OtherPlayerDropZone other:
                other.AddChild(Shape("Collision", new Vector2(356, 134), other.DropPosition));
                break;
            case Screens.Tabletop.OtherPlayer opponent:
                // An opponent's panel on the table is as wide as the strip its drop zone covers. Its top
                // row holds the hand's icon and then the stash stacks, 90 apart (GetMinionIconGlobalPosition).
                opponent.Size = new Vector2(356, 134);
                // The panel lays its children out in a column, so the row is a control of its own; nothing
                // looks it up. Each stash stack (%SmallMinionRect, ...) covers its 86 square icon.
                var icons = Add(opponent, opponent, new Control { Name = "Icons", Size = new Vector2(356, 86) });
                foreach (var size in new[] { Game.MinionSize.Small, Game.MinionSize.Medium, Game.MinionSize.Large })
                    Add(opponent, icons, new OtherPlayerMinionRect { Name = $"{size}MinionRect", MinionSize = size,
                        Position = new Vector2((int)size * 90, 0), Size = new Vector2(86, 86) });
                break;
            case Tabletop table:
                BuildTabletop(table);
                break;
            case Auction auction:
                // Its own bid sits in the first seat, left of the opponents' (AddCardForPlayer); the pile after the fourth.
                Add(auction, auction, new CardPlayZone { Name = "AuctionCardPlayZone", Mode = CardPlayZone.PlayMode.Auction, Position = new Vector2(160, 150) });
                Add(auction, auction, new AuctionPile { Name = "AuctionPile", Position = new Vector2(1560, 150) });
                break;
            case CardBrowser browser:
                // The panel holds the title, the close button and the cards' scroll container, the cards four to a row
                // until the browser fits the row to its width.
                var browserPanel = Add(browser, browser, new PanelContainer { Name = "PanelContainer" });
                foreach (var part in new Node[] { new TextureRect { Name = "TitleIcon" }, new Label { Name = "TitleText" }, new Button { Name = "CloseButton" } })
                    Add(browser, browserPanel, part);
                Add(browser, Add(browser, browserPanel, new ScrollContainer { Name = "ScrollContainer" }), new GridContainer { Name = "CardGrid", Columns = 4 });
                break;
            case ActionHistoryPanel or GameOverOverlay:
                // The history panel starts hidden, as its toggle button starts up; the game-over overlay until the game ends.
                ((CanvasItem)node).Visible = false;
                break;
            case OptionsPanel panel:
                var tabs = Add(panel, panel, new OptionsTabs { Name = "OptionsTabs" });
                Add(panel, tabs, new Audio { Name = "Audio" });
                Add(panel, tabs, new Video { Name = "Video" });
                Add(panel, tabs, new Controls { Name = "Controls" });
                Add(panel, Add(panel, tabs, new MarginContainer { Name = "About" }), new AboutText { Name = "AboutText" });
                panel.GetNode<Button>("%Close");
                break;
            case Screens.CreateGame.CreateGame create:
                // The seat choices, none selected: each item's id is its seat count, two to six.
                var seats = create.GetNode<OptionButton>("%Seats");
                for (var count = 2; count <= 6; count++) seats.AddItem($"{count} players", count);
                create.GetNode<Button>("%Create");
                create.GetNode<AcceptDialog>("%CreationFailedDialog").DialogText = "The game could not be created.";
                break;
            case Screens.JoinGame.JoinGame join:
                join.GetNode<Button>("%Close");
                break;
            case Screens.Welcome.Welcome welcome:
                // No game is offered until the hub knows the player, nor a rejoin until it confirms the game.
                welcome.GetNode<Label>("%ServerVersion").Visible = false;
                foreach (var button in new[] { "%NewGame", "%JoinGame", "%RejoinGame" }) welcome.GetNode<Button>(button).Visible = false;
                break;
            case Screens.Lobby.Lobby lobby:
                // The game lengths: each item's id is its GameLength.
                var lengths = lobby.GetNode<OptionButton>("%GameLength");
                foreach (var length in new[] { Game.GameLength.Short, Game.GameLength.Standard, Game.GameLength.Long }) lengths.AddItem(length.ToString(), (int)length);
                lobby.GetNode<Button>("%Close");
                break;
        }
        foreach (var (signal, method) in Connections.GetValueOrDefault(node.GetType().Name, []))
        {
            node.Connect(signal, new Callable(node, method));
        }
        if (owner == null) return;
        foreach (var (name, signal, method) in ChildConnections.GetValueOrDefault(owner.GetType().Name, []))
        {
            if (node.Name == name) node.Connect(signal, new Callable(owner, method));
        }
        if (owner is not Tabletop) return;
        // The tabletop's announce and history buttons are toggles; its other controls are its HUD's.
        if (node is BaseButton toggle && (toggle.Name == "AnnounceVictoryButton" || toggle.Name == "ActionHistoryButton")) toggle.ToggleMode = true;
        if (node is Control && node.GetParent() == null) owner.GetNode<CanvasLayer>("%HUDLayer").AddChild(node);
    }

    /// <summary>
    /// The tabletop's layers and the panels on the table, apart from each other as the code moves
    /// them (AdjustPanelPositionsAndPanCamera): the card play panel, the deck and discard panel 670
    /// above it, and the hand and minions panel 340 to its right.
    /// </summary>
    private static void BuildTabletop(Tabletop table)
    {
        var surface = Add(table, table, new CanvasLayer { Name = "TableSurface", Layer = -1 });
        Add(table, surface, new TextureRect { Name = "Surface" });
        Add(table, surface, new ColorRect { Name = "Fog" });
        var play = Add(table, table, new CameraController { Name = "PlayArea" });
        var cardPlay = Add(table, play, new Panel { Name = "CardPlayPanel", Size = new Vector2(320, 300) });
        Add(table, cardPlay, new CardPlayZone { Name = "CardPlayZone", Position = new Vector2(160, 150) });
        var deckAndDiscard = Add(table, play, new Panel { Name = "DeckAndDiscard", Size = new Vector2(320, 650) });
        Add(table, deckAndDiscard, new Deck { Name = "Deck", Position = new Vector2(160, 165) });
        Add(table, deckAndDiscard, new Discard { Name = "Discard", Position = new Vector2(160, 485) });
        var handAndMinions = Add(table, play, new Panel { Name = "PlayerHandAndMinions", Size = new Vector2(1490, 320) });
        Add(table, handAndMinions, new Hand { Name = "Hand", Size = new Vector2(1000, 300) });
        Add(table, handAndMinions, new Stash { Name = "Stash", Position = new Vector2(1020, 20) });
        var hud = Add(table, table, new CanvasLayer { Name = "HUDLayer" });
        Add(table, Add(table, hud, new OtherPlayersPanel { Name = "OtherPlayersPanel" }), new HBoxContainer { Name = "OtherPlayers" });
        Add(table, hud, new Auction { Name = "Auction", Visible = false, Position = new Vector2(0, 300), Size = new Vector2(1920, 300) });
        // The end turn panel shows once a move is proposed (ProposePlayerAction).
        var endTurn = Add(table, hud, new PanelContainer { Name = "EndTurnPanel", Visible = false });
        Add(table, endTurn, new Button { Name = "UndoButton" });
        Add(table, endTurn, new Button { Name = "EndTurnButton" });
        // The loading overlay covers the table with a shadow and a spinner until the first state.
        var loading = Add(table, table, new CanvasLayer { Name = "GameLoadingOverlay", Layer = 10 });
        Add(table, loading, new ColorRect { Name = "ShadowPanel" });
        Add(table, loading, new LoadingSpinner { Name = "LoadingSpinner" });
    }

    /// <summary>Adds a node of the owner's scene (not yet in the tree) under the parent, loaded as that scene would.</summary>
    private static T Add<T>(Node owner, Node parent, T node) where T : Node
    {
        parent.AddChild(node);
        Load(node, owner);
        return node;
    }

    private static CollisionShape2D Shape(string name, Vector2 size, Vector2 position = default)
        => new() { Name = name, Shape = new RectangleShape2D { Size = size }, Position = position };
}
