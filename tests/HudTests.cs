/*
 * Builds each tabletop HUD node in a scene tree stepped by the test, feeds it model data such as
 * players, cards, minions and game states, and checks layout positions, visibility, label text and
 * raised events. Input goes through Push, which delivers an event to the root and steps one frame.
 * Animated changes are settled with Animate or StepUntil before the assertions. Many expectations
 * are exact coordinates or counts, so they pin the current layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gnostica.Client;
using Gnostica.Client.Components;
using Gnostica.Client.Screens.Tabletop;
using Gnostica.Client.ScreenSupport;
using Gnostica.Game;
using Godot;
using Xunit;
using Action = Gnostica.Game.Action;
using Card = Gnostica.Client.Components.Card.Card;
using Face = Gnostica.Client.Components.Card.Card.CardFacing;
using Id = Gnostica.Game.CardIdentifier;
using Lock = Gnostica.Client.Screens.Tabletop.CameraController.CameraLockState;

namespace Gnostica.Tests;

/// <summary>The tabletop's HUD pieces, driven through the stand-in engine as Tabletop would drive them.</summary>
[Collection("Engine")]
public class HudTests : IDisposable
{
    /// <summary>
    /// A new tree for each test; Dispose quits it.
    /// </summary>
    private readonly SceneTree _tree = new();

    public void Dispose() => _tree.Quit();

    /// <summary>
    /// Adds the node under the root unless a parent is given, and returns it for chaining.
    /// </summary>
    private T Add<T>(T node, Node? parent = null) where T : Node
    {
        (parent ?? _tree.Root).AddChild(node);
        return node;
    }

    /// <summary>
    /// Every scene-backed piece is instanced from this one packed scene path, typed as T.
    /// </summary>
    private static T Scene<T>() where T : Node, new() => ResourceLoader.Load<PackedScene>("res://x.tscn").Instantiate<T>();

    private void Push(InputEvent e)
    {
        _tree.Root.PushInput(e);
        _tree.Step();
    }

    /// <summary>
    /// Every mouse button event lands at (500, 500), where tests place the pieces they click.
    /// </summary>
    private static InputEventMouseButton Mouse(bool pressed, MouseButton button = MouseButton.Left)
        => new() { ButtonIndex = button, Pressed = pressed, Position = new Vector2(500, 500) };

    private static string Text(Node node, string name) => node.GetNode<Label>("%" + name).Text;

    /// <summary>
    /// The id is the lower-cased name, which is the owner id that Piece uses.
    /// </summary>
    private static Player NewPlayer(string name, uint points = 0)
        => new() { Id = name.ToLowerInvariant(), Name = name, Faction = PlayerFaction.Moons, Color = PlayerColor.Teal, PointTotal = points };

    private static Gnostica.Game.Minion Piece(uint ordinal, MinionSize size)
        => new() { Id = new MinionIdentifier { OwnerId = "bob", Ordinal = ordinal }, Size = size };

    private static List<Gnostica.Game.Card> Cards(params Id[] ids) => ids.Select(id => new Gnostica.Game.Card { Id = id }).ToList();

    [Fact]
    public void HandAndStashLayOutAndGrantInteractions()
    {
        // The three cards are 150 apart and centred in the 660 width, at x 180, 330 and 480. After
        // the call only the middle card has Drag.
        var hand = Add(new Hand { OwningPlayer = NewPlayer("Bob"), Size = new Vector2(660, 200) });
        foreach (var id in new[] { Id.C01, Id.C11, Id.M02 }) hand.AddCard(id);
        hand.SetPermittedInteractions(2, InteractionFlags.Drag);
        Assert.Equal("180 None, 330 Drag, 480 None", string.Join(", ", hand.GetChildren().Cast<Card>().Select(c => $"{c.Position.X} {c.PermittedInteractions}")));

        var stash = Add(new Stash { OwningPlayer = hand.OwningPlayer });
        // The stash lays minions out on a 90-unit grid: the two small ones share the first row and
        // the medium one starts the next. Only the medium one gets Click.
        foreach (var piece in new[] { Piece(1, MinionSize.Small), Piece(2, MinionSize.Small), Piece(6, MinionSize.Medium) }) stash.AddMinion(piece);
        stash.SetPermittedInteractions(MinionSize.Medium, InteractionFlags.Click);
        var minions = stash.GetChildren().Cast<Gnostica.Client.Components.Minion.Minion>();
        Assert.Equal("45,50 None, 135,50 None, 45,140 Click", string.Join(", ", minions.Select(m => $"{m.Position.X},{m.Position.Y} {m.PermittedInteractions}")));
    }

    [Fact]
    public void DeckStacksFaceDownAndShuffles()
    {
        var deck = Add(new Deck());
        // One card still shows a stack of 12 face-down cards; the top card carries the given id
        // and sits at (-11, -5.5).
        deck.Cards = Cards(Id.C05);
        _tree.Step();
        var cards = deck.GetNode<Node2D>("%CardAnchor").GetChildren().Cast<Card>().ToList();
        Assert.Equal((12, Id.C05, new Vector2(-11, -5.5f)), (cards.Count, deck.TopCard.CardId, deck.TopCard.Position));
        // Shuffle returns a task that completes when its animation ends. Afterwards every card is
        // expected face down and unrotated.
        var shuffle = deck.Shuffle();
        Assert.True(_tree.StepUntil(() => shuffle.IsCompleted));
        Assert.All(cards, c => Assert.Equal((Face.FaceDown, 0f), (c.Face, c.Rotation)));
    }

    [Fact]
    public void DiscardShowsTopCardAndOpensWhenNotEmpty()
    {
        var discard = Add(Scene<Discard>());
        discard.Position = new Vector2(500, 500);
        discard.Cards = Cards(Id.C03, Id.S12);
        // The discard's cards are children of its Node; the last child is the top card, shown face
        // up.
        var top = discard.Node.GetChildren().Cast<Card>().Last();
        Assert.Equal((Id.S12, Face.FaceUp), (top.CardId, top.Face));
        var clicks = 0;
        discard.Clicked += (_, _) => clicks++;
        // A click with one card in the pile raises Clicked; a click on the empty pile does not, so
        // the count ends at 1.
        foreach (var pile in new[] { Cards(Id.C03), Cards() })
        {
            discard.Cards = pile;
            Push(Mouse(true));
        }
        Assert.Equal(1, clicks);
    }

    [Fact]
    public void CardBrowserOpensCentredDragsInDiscardModeAndPicksInAuctionMode()
    {
        var playArea = Add(new Node2D());
        playArea.AddToGroup(NodeGroupNames.PlayArea);
        var browser = Scene<CardBrowser>();
        browser.Cards = Cards(Id.C01, Id.G12);
        // Each card in the browser's grid sits inside a wrapper control as its first child.
        var wrappers = Add(browser).GetNode<GridContainer>("%CardGrid").GetChildren().Cast<Control>().ToList();
        var cards = wrappers.Select(w => w.GetChild<Card>(0)).ToList();
        // Presses go straight to the wrapper's GuiInput signal rather than through the viewport.
        void Press(Control wrapper) => wrapper.EmitSignal(Control.SignalName.GuiInput, new Variant(Mouse(true)));

        browser.SetPermittedInteractions(1, InteractionFlags.Drag);
        // In drag mode a press moves the card into the play area and hides the panel, whose title
        // reads Discards.
        Press(wrappers[0]);
        Assert.Equal(("Discards", playArea, false), (Text(browser, "TitleText"), cards[0].GetParent(), browser.GetNode<PanelContainer>("%PanelContainer").Visible));
        Push(Mouse(false));
        // Releasing with no target returns the card to its wrapper once the slide finishes.
        Assert.True(_tree.StepUntil(() => cards[0].GetParent() == wrappers[0]));
        Assert.Equal(new Vector2(288, 162), browser.Position); // 70% of the 1920x1080 window, centred

        var picked = new List<object?>();
        browser.CardSelected += (_, e) => picked.Add(e.Card);
        browser.PanelClosed += (_, _) => picked.Add("closed");
        (browser.Mode, browser.CanClose) = (CardBrowserMode.Auction, false);
        browser.SetPermittedInteractions(InteractionFlags.Click);
        Press(wrappers[1]);
        browser.Call("OnPanelCloseButtonPressed");
        browser.CanClose = true;
        browser.Call("OnPanelCloseButtonPressed");
        Assert.Equal(new object?[] { "Auction", cards[1], "closed" }, picked.Prepend(Text(browser, "TitleText")));

        // The cards change while one is dragged out: the panel shows again, the stale card goes and the next drag starts.
        browser.SetPermittedInteractions(InteractionFlags.Drag);
        Press(wrappers[0]);
        browser.Cards = Cards(Id.G12);
        Push(Mouse(false));
        _tree.Animate();
        Assert.True(browser.GetNode<PanelContainer>("%PanelContainer").Visible);
        browser.SetPermittedInteractions(InteractionFlags.Drag);
        Press(browser.GetNode<GridContainer>("%CardGrid").GetChildren().Cast<Control>().Single());
        // Only G12 is in the play area, so the stale C01 card was removed rather than left behind.
        Assert.Equal([Id.G12], playArea.GetChildren().OfType<Card>().Select(c => c.CardId));
    }

    [Fact]
    public void OpponentPanelShowsStateAndGrowsOnHover()
    {
        var bob = NewPlayer("Bob", 4);
        bob.IsCurrentTurn = true;
        bob.Hand.Add(Cards(Id.C01, Id.C02, Id.C03));
        bob.Stash.Add([Piece(1, MinionSize.Small), Piece(2, MinionSize.Small), Piece(7, MinionSize.Medium)]);
        var strip = Add(new OtherPlayersPanel { Size = new Vector2(400, 100) });
        var other = Scene<OtherPlayer>();
        (other.TargetScore, other.Player) = (GameLength.Short, bob);
        Add(other, strip);
        var shown = new[] { "Name", "HandSize", "SmallMinionCount", "MediumMinionCount", "LargeMinionCount", "NumericScore", "State" };
        // The labels show the name, "x" counts of hand cards and of each minion size (two small,
        // one medium, none large), the numeric score and the turn state.
        Assert.Equal("Bob|x 3|x 2|x 1|x 0|4|Current turn", string.Join("|", shown.Select(name => Text(other, name))));
        // The large faction image uses the player's faction and the up-facing sprite.
        Assert.EndsWith("moons_large_up.png", other.GetNode<Sprite2D>("%FactionImageLarge").Texture!.ResourcePath);

        var scales = new List<float>();
        // The strip is at half scale with the mouse at x 900 and at full scale at x 10. It stays
        // at full scale at x 900 once hover sizing is turned off.
        foreach (var (x, hover) in new[] { (900, true), (10, true), (900, false) })
        {
            strip.EnableHoverGrowShrink = hover;
            Push(new InputEventMouseMotion { Position = new Vector2(x, 10) });
            _tree.Animate();
            scales.Add(strip.Scale.X);
        }
        Assert.Equal([0.5f, 1f, 1f], scales);
    }

    [Fact]
    public void TurnGuidanceMarksSlotsAndOffersSkip()
    {
        var played = new ActivateCardFromHandAction { Card = new() { Id = Id.A11Justice }, MinionActivations = { new MinionActivation { Type = MinionActionType.TradeHands } } };
        var justice = new PlayerAction { Action = new Action { CardFromHand = played } };
        // Justice with one TradeHands activation yields two slots: the first completed, the second
        // current and skippable.
        var slots = TurnGuidance.Compute(justice)!.Entries.ToList();
        Assert.Equal([(true, false, false), (false, true, true)], slots.Select(e => (e.IsCompleted, e.IsCurrent, e.IsSkippable)));

        var panel = Add(new TurnGuidancePanel());
        panel.SetPlayerAction(justice);
        var skips = 0;
        panel.SkipButtonClicked += (_, _) => skips++;
        var buttons = panel.GetNode<VBoxContainer>("%GuidanceTree").GetChildren().SelectMany(row => row.GetChildren()).OfType<Button>();
        // The only button in the tree is Skip. Pressing it raises SkipButtonClicked once, and the
        // panel is titled Justice and visible.
        buttons.Single().EmitSignal(BaseButton.SignalName.Pressed);
        Assert.Equal(("Justice", true, 1), (Text(panel, "Title"), panel.Visible, skips));
    }

    [Fact]
    public void ScoreIndicatorMeasuresAgainstGameLength()
    {
        // A Short game with a score of 9: squares 0 to 9 are visible and squares 10 and 11 are
        // hidden.
        var score = Add(new ScoreIndicator { TargetScore = GameLength.Short, CurrentScore = 9 });
        var squares = Enumerable.Range(0, 12).Select(i => score.GetNode<ColorRect>($"%{i}")).ToList();
        Assert.Equal(Enumerable.Range(0, 12).Select(i => i <= 9), squares.Select(s => s.Visible));
        // Squares 7 to 10 step through the colours: gray, two lime green, then web gray.
        Assert.Equal([Colors.Gray, Colors.LimeGreen, Colors.LimeGreen, Colors.WebGray], squares[7..11].Select(s => s.Color));
    }

    [Fact]
    public void GameOverShowsWinnerFirstAndOffersExit()
    {
        var overlay = Add(new GameOverOverlay());
        var exits = 0;
        overlay.ExitGameRequested += (_, _) => exits++;
        overlay.Hide();
        // Scores of 5, 7 and 9, with the player on 7 declared the winner.
        var state = new GameState { Players = { NewPlayer("Ann", 5), NewPlayer("Bob", 7), NewPlayer("Cat", 9) } };
        overlay.ShowVictory(new VictoryGameState { State = state, VictoriousPlayer = new Player { Id = "bob" } });
        var cells = overlay.GetNode<GridContainer>("%StandingsGrid").GetChildren();
        // The winner's row comes first even with a lower score; the other rows follow in
        // descending score.
        Assert.Equal("7 Bob 9 Cat 5 Ann", string.Join(" ", cells.OfType<Label>().Select(l => l.Text)));
        // The grid opens with an image cell before the labels.
        Assert.NotNull(((TextureRect)cells[0]).Texture);
        overlay.GetNode<Button>("%ExitGameButton").EmitSignal(BaseButton.SignalName.Pressed);
        // Exit raises ExitGameRequested once and leaves the overlay visible.
        Assert.Equal((true, 1), (overlay.Visible, exits));
    }

    [Fact]
    public void CameraPansZoomsAndStaysInBoundsHonouringTheLock()
    {
        var table = Add(new Node2D());
        // The controller starts unlocked, and a child at (1000, 1000) is added before
        // UpdateCameraBoundaries is called.
        var controller = Add(new CameraController { CameraLock = Lock.Unlocked }, table);
        Add(new Node2D { Position = new Vector2(1000, 1000) }, controller);
        controller.UpdateCameraBoundaries();
        // The camera is the Camera child of the table, panned here to (300, 800).
        controller.PanCameraToPosition(new Vector2(300, 800));
        var camera = table.GetNode<Camera2D>("Camera");
        var positions = new List<Vector2>();
        // Each step pushes one input and records the camera position. move_left stays at 300, in
        // line with the bounds; each other move shifts by 50; the zoom leaves the position alone;
        // a right-drag to x 470 shifts by 30; once locked, nothing moves.
        foreach (var step in new[] { "move_left", "move_right", "move_down", "zoom_in", "drag", "lock", "move_right", "drag" })
        {
            if (step == "lock") controller.CameraLock = Lock.Locked;
            else if (step == "zoom_in") Push(Mouse(true, MouseButton.WheelUp)); // the wheel, as project.godot maps it
            else if (step != "drag") Push(new InputEventAction { Action = step, Pressed = true });
            else foreach (var e in new InputEvent[] { Mouse(true, MouseButton.Right), new InputEventMouseMotion { Position = new Vector2(470, 500) } }) Push(e);
            positions.Add(camera.Position);
        }
        Assert.Equal([new(300, 800), new(350, 800), new(350, 850), new(350, 850), new(380, 850), new(380, 850), new(380, 850), new(380, 850)], positions);
        _tree.Animate();
        // After the animations run, the wheel-up step has zoomed the camera to 1.1.
        Assert.Equal(new Vector2(1.1f, 1.1f), camera.Zoom);
    }

    [Fact]
    public void AuctionShowsBidsAndSweepsTiesToPile()
    {
        var auction = Add(new Auction());
        // Two opponents fill the bid slots.
        auction.SetOtherPlayers([NewPlayer("Bob"), NewPlayer("Cat")]);
        var own = Scene<Card>();
        own.Face = Face.FaceUp;
        // The player's own bid is placed directly into the play zone, face up.
        Add(own, auction.GetNode<Area2D>("%AuctionCardPlayZone"));
        var bids = new List<Card> { Scene<Card>(), Scene<Card>(), own };
        auction.AddCardForPlayer("bob", bids[0]);
        auction.AddCardForPlayer("cat", bids[1]);
        // The opponents' bids lie face down at (440, 150) and (720, 150); the player's own card
        // stays face up at its zone's origin.
        Assert.Equal([(new(440, 150), Face.FaceDown), (new(720, 150), Face.FaceDown), (Vector2.Zero, Face.FaceUp)], bids.Select(c => (c.Position, c.Face)));

        var sweep = auction.SweepCardsToPile(Cards(Id.G05, Id.S07));
        // The sweep frees the bid cards, so the test waits until the task completes and none of
        // them is still a valid instance.
        Assert.True(_tree.StepUntil(() => sweep.IsCompleted && !bids.Any(GodotObject.IsInstanceValid)));
        Assert.True(auction.Pile.Visible);
        // The pile is visible afterwards, with S07 face up in it.
        Assert.Equal(Face.FaceUp, auction.Pile.FindCardById(Id.S07)!.Face);
    }
}
