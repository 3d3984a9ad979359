/*
 * Drives real card and minion scenes through a scene tree that each test steps frame by frame.
 * Helpers push mouse events at the root and step once, and drag, drop, click and flip outcomes are
 * read back from node state and from EventBus events. Each test subscribes to the static EventBus
 * events it needs and unsubscribes in finally, since those events outlive the test instance. The
 * Engine collection keeps these tests from running in parallel with others in it, and Dispose
 * quits each test's tree.
 */
using System;
using Gnostica.Client;
using Gnostica.Client.Components;
using Gnostica.Client.Components.Minion;
using Gnostica.Game;
using Godot;
using Xunit;
using Card = Gnostica.Client.Components.Card.Card;
using CardDropZone = Gnostica.Client.Components.Card.DropZone;
using Minion = Gnostica.Client.Components.Minion.Minion;

namespace Gnostica.Tests;

/// <summary>Cards and minions on the table, driven through the stand-in engine's input and physics.</summary>
[Collection("Engine")]
public class ComponentsTests : IDisposable
{
    /// <summary>
    /// A new tree for each test, since xUnit constructs the class once per test.
    /// </summary>
    private readonly SceneTree _tree = new();

    public void Dispose() => _tree.Quit();

    /// <summary>
    /// Loads the packed scene by name under scenes/components, so the node arrives with its child
    /// nodes.
    /// </summary>
    private static T Instantiate<T>(string scene) where T : Node, new()
        => ResourceLoader.Load<PackedScene>($"res://scenes/components/{scene}.tscn").Instantiate<T>();

    /// <summary>
    /// Position is set before AddChild, so the node enters the tree already in place.
    /// </summary>
    private T Add<T>(Node parent, T node, Vector2 position) where T : Node2D
    {
        node.Position = position;
        parent.AddChild(node);
        return node;
    }

    /// <summary>
    /// A null pressed sends motion only; true or false sends a left-button press or release at the
    /// point. Either way one frame is stepped, so the event is processed before the next one.
    /// </summary>
    private void Mouse(Vector2 at, bool? pressed = null)
    {
        _tree.Root.PushInput(pressed is { } down
            ? new InputEventMouseButton { Position = at, ButtonIndex = MouseButton.Left, Pressed = down }
            : new InputEventMouseMotion { Position = at });
        _tree.Step();
    }

    /// <summary>
    /// Hovers, presses and moves without releasing, leaving the drag in progress so a test can
    /// check mid-drag state before releasing with Mouse(at, false).
    /// </summary>
    private void Drag(Vector2 from, Vector2 to)
    {
        Mouse(from);
        Mouse(from, true);
        Mouse(to);
    }

    /// <summary>
    /// Every card shows C01 and permits no interactions unless flags are given.
    /// </summary>
    private Card AddCard(Node parent, Vector2 position, InteractionFlags interactions = InteractionFlags.None)
    {
        var card = Instantiate<Card>("card/card");
        card.CardId = CardIdentifier.C01;
        card.PermittedInteractions = interactions;
        return Add(parent, card, position);
    }

    private static Minion NewMinion(MinionOrientation orientation, InteractionFlags interactions = InteractionFlags.None)
    {
        var minion = Instantiate<Minion>("minion/minion");
        minion.Size = MinionSize.Small;
        minion.Faction = PlayerFaction.Moons;
        minion.Orientation = orientation;
        minion.PermittedInteractions = interactions;
        return minion;
    }

    /// <summary>
    /// A zone counts as lit when its first sprite has a material; null means unlit.
    /// </summary>
    private static bool IsLit(CardDropZone zone) => zone.GetChild<Sprite2D>(0).Material != null;

    [Fact]
    public void CardDroppedOnADropZoneLightsItWhileHoveringAndLandsInIt()
    {
        // The zone sits at (300, 0), exactly where the drag ends.
        var zone = Add(_tree.Root, Instantiate<CardDropZone>("card/drop_zone"), new Vector2(300, 0));
        var card = AddCard(_tree.Root, Vector2.Zero, InteractionFlags.Drag);
        CardDroppedEventArgs? dropped = null;
        EventHandler<CardDroppedEventArgs> onDropped = (_, e) => dropped = e;
        EventBus.CardDropped += onDropped;
        try
        {
            Drag(Vector2.Zero, new Vector2(300, 0));
            // While the card is held over the zone, the zone is lit.
            Assert.True(IsLit(zone));

            Mouse(new Vector2(300, 0), false);
            // The drop completes over later frames, so the test steps until the event arrives
            // rather than checking right after the release.
            Assert.True(_tree.StepUntil(() => dropped != null));
            Assert.Same(zone, dropped!.DropTarget);
            // Landing reparents the card into the zone at local position zero, and the highlight
            // goes out.
            Assert.Same(zone, card.GetParent());
            Assert.Equal(Vector2.Zero, card.Position);
            Assert.False(IsLit(zone));
        }
        finally
        {
            EventBus.CardDropped -= onDropped;
        }
    }

    [Fact]
    public void CardDroppedOnNoTargetSlidesBackAndEndsTheDrag()
    {
        var card = AddCard(_tree.Root, new Vector2(50, 50), InteractionFlags.Drag);
        var ended = false;
        EventHandler<CardEventArgs> onEnded = (_, _) => ended = true;
        EventBus.CardDragEnded += onEnded;
        try
        {
            Drag(new Vector2(50, 50), new Vector2(500, 500));
            // While dragged, the card follows the mouse exactly to (500, 500).
            Assert.Equal(new Vector2(500, 500), card.Position);

            Mouse(new Vector2(500, 500), false);
            Assert.True(_tree.StepUntil(() => ended));
            // With no target it returns to its start at (50, 50) and is no longer dragging once
            // CardDragEnded has fired.
            Assert.Equal(new Vector2(50, 50), card.Position);
            Assert.False(card.IsDragging);
        }
        finally
        {
            EventBus.CardDragEnded -= onEnded;
        }
    }

    [Fact]
    public void MinionDroppedOnABoardSpaceZoneTurnsToItAndLandsOnTheSpace()
    {
        // Two board spaces are set up as cards named by BoardSpace.GetNodeName and added to the
        // BoardSpaces group. The minion starts on (0, 0).
        var playArea = Add(_tree.Root, new Node2D(), Vector2.Zero);
        var origin = AddCard(playArea, Vector2.Zero);
        origin.Name = new BoardSpace { X = 0, Y = 0 }.GetNodeName();
        var destination = AddCard(playArea, new Vector2(300, 0));
        destination.Name = new BoardSpace { X = 1, Y = 0 }.GetNodeName();
        origin.AddToGroup(NodeGroupNames.BoardSpaces);
        destination.AddToGroup(NodeGroupNames.BoardSpaces);
        var minion = NewMinion(MinionOrientation.North, InteractionFlags.Drag);
        origin.AddMinion(minion);
        // The minion drop zones sit on the destination space, allow more than three minions, and
        // accept only East, so the drop has to turn the minion.
        var zones = Add(playArea, Instantiate<DropZoneScene>("minion/drop_zone"), new Vector2(300, 0));
        zones.BoardSpace = new BoardSpace { X = 1, Y = 0 };
        zones.AllowDrop(MinionLimit.MoreThanThree, [MinionOrientation.East]);
        MinionDroppedEventArgs? dropped = null;
        EventHandler<MinionDroppedEventArgs> onDropped = (_, e) => dropped = e;
        EventBus.MinionDropped += onDropped;
        try
        {
            // Dragging to (390, 0), to the right of the destination, turns the minion East while
            // it is still held.
            Drag(minion.GlobalPosition, new Vector2(390, 0));
            Assert.Equal(MinionOrientation.East, minion.Orientation);

            Mouse(new Vector2(390, 0), false);
            Assert.True(_tree.StepUntil(() => dropped != null));
            Assert.Same(destination, minion.GetParent());
            // The event reports where the minion came from, North at (0, 0), and the target's
            // space (1, 0).
            Assert.Equal(MinionOrientation.North, dropped!.OriginOrientation);
            Assert.Equal((0, 0), (dropped.OriginBoardSpace.X, dropped.OriginBoardSpace.Y));
            Assert.Equal((1, 0), (dropped.DropTarget!.BoardSpace!.X, dropped.DropTarget.BoardSpace.Y));
        }
        finally
        {
            EventBus.MinionDropped -= onDropped;
        }
    }

    [Fact]
    public void MinionPressedAgainWhileSlidingBackEndsWhereItWasAtItsDepth()
    {
        var minion = Add(_tree.Root, NewMinion(MinionOrientation.Up, InteractionFlags.Drag), new Vector2(100, 100));
        Drag(new Vector2(100, 100), new Vector2(400, 400));
        // Releasing away from any target starts the slide back; pressing and releasing at the
        // minion's midway position interrupts that slide.
        Mouse(new Vector2(400, 400), false);
        var midway = minion.GlobalPosition;
        Mouse(midway, true);
        Mouse(midway, false);
        // After the animations run, the minion is back at (100, 100) with ZIndex 0, so the
        // interrupting press left neither its position nor its depth changed.
        _tree.Animate();
        Assert.Equal((new Vector2(100, 100), 0), (minion.Position, minion.ZIndex));
    }

    [Fact]
    public void ClicksReachOnlyPiecesThatPermitThem()
    {
        // Three pieces 200 apart: a clickable card, a card with no permitted interactions, and a
        // clickable minion.
        var clickable = AddCard(_tree.Root, Vector2.Zero, InteractionFlags.Click);
        var forbidden = AddCard(_tree.Root, new Vector2(200, 0));
        var minion = Add(_tree.Root, NewMinion(MinionOrientation.Up, InteractionFlags.Click), new Vector2(400, 0));
        var clicked = new System.Collections.Generic.List<Node>();
        EventHandler<CardEventArgs> onCard = (_, e) => clicked.Add(e.Card!);
        EventHandler<MinionEventArgs> onMinion = (_, e) => clicked.Add(e.Minion!);
        EventBus.CardClicked += onCard;
        EventBus.MinionClicked += onMinion;
        try
        {
            // Each point gets a hover, a press and a release, which make a full click.
            foreach (var at in new[] { Vector2.Zero, new Vector2(200, 0), new Vector2(400, 0) })
            {
                Mouse(at);
                Mouse(at, true);
                Mouse(at, false);
            }
            // Only the pieces that permit clicks report one, in order.
            Assert.Equal(new Node[] { clickable, minion }, clicked);
            // After its click, the card no longer permits Click.
            Assert.False(clickable.PermittedInteractions.HasFlag(InteractionFlags.Click));
        }
        finally
        {
            EventBus.CardClicked -= onCard;
            EventBus.MinionClicked -= onMinion;
        }
    }

    [Fact]
    public void CardsFlipToTheRequestedFace()
    {
        var card = AddCard(_tree.Root, Vector2.Zero);
        // The sprite's texture is a CanvasTexture; the diffuse texture's resource path tells which
        // face is showing.
        var image = (CanvasTexture)card.GetNode<Sprite2D>("%CardImage").Texture!;
        // A new card starts face down, showing the back image.
        Assert.EndsWith("_back.png", image.DiffuseTexture!.ResourcePath);

        card.Face = Card.CardFacing.FaceUp;
        // Flipping is animated, so the face is checked only after the animations run.
        _tree.Animate();
        Assert.Equal(Card.CardFacing.FaceUp, card.Face);
        Assert.EndsWith("c01.png", image.DiffuseTexture!.ResourcePath);

        card.Face = Card.CardFacing.FaceDown;
        _tree.Animate();
        Assert.Equal(Card.CardFacing.FaceDown, card.Face);
        Assert.EndsWith("_back.png", image.DiffuseTexture!.ResourcePath);
    }

}
