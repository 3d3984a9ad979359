using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Channels;
using Gnostica.Client;
using Gnostica.Client.Components;
using Gnostica.Client.Components.Minion;
using Gnostica.Client.Screens.Tabletop;
using Gnostica.Game;
using Godot;
using Google.Protobuf;
using Xunit;
using static Gnostica.Game.CardIdentifier;
using static Gnostica.Game.MinionOrientation;
using Card = Gnostica.Client.Components.Card.Card;
using CardDropZone = Gnostica.Client.Components.Card.DropZone;
using Minion = Gnostica.Game.Minion;
using MinionNode = Gnostica.Client.Components.Minion.Minion;
using Type = Gnostica.Game.MinionActionType;

namespace Gnostica.Tests;
using Game = Gnostica.Game.Game;

/// <summary>
/// The main-phase turn of "me" on a crafted table (no server): the player drags and clicks pieces
/// through the stand-in's input, the turn state offers the legal targets and proposes the action.
/// </summary>
[Collection("Engine")]
public sealed class TurnStateTests : CraftedTableTests
{
    private const string Me = "me", Op = "op";
    private const CardIdentifier Waste = CardIdentifier.Unspecified;

    // ---- the crafted table: ordinals 1-5 are small, 6-10 medium, 11-15 large; the rest is in the stash ----

    private static BoardSpace Space(int x, int y, CardIdentifier card, params Minion[] minions)
    {
        var space = new BoardSpace { X = x, Y = y, Minions = { minions } };
        if (card != Waste) space.Card = Of(card);
        return space;
    }

    private static Player Seat(string id, PlayerColor color, BoardSpace[] board, CardIdentifier[] hand) => new()
    {
        Id = id, Name = id, Color = color, Faction = PlayerFaction.Moons, IsConnected = true, IsCurrentTurn = id == Me,
        Hand = { hand.Select(Of) },
        Stash = { Enumerable.Range(1, 15).Select(o => Piece(id, (uint)o)).Where(p => !board.Any(s => s.Minions.Any(m => m.Id.Equals(p.Id)))) },
    };

    /// <summary>Feeds the full state of a main-phase game where it is my turn.</summary>
    private void Start(BoardSpace[] board, CardIdentifier[] hand, params CardIdentifier[] discard)
    {
        var state = new GameState
        {
            Phase = GamePhase.Main,
            Board = { board },
            Players = { Seat(Me, PlayerColor.Orange, board, hand), Seat(Op, PlayerColor.Blue, board, [C09]) },
            Deck = { Enumerable.Range(0, 10).Select(_ => Of(Waste)) },
            Discard = { discard.Select(Of) },
        };
        var update = new GameStateUpdate { FullState = new FullGameState { State = state }, GameLength = GameLength.Standard };
        _table.Call("HandleGameStateUpdate", update.ToByteArray());
        _tree.Animate();
        Assert.Equal(GamePhase.Main, _table.GameState.Phase);
    }

    // ---- the player's hand on the mouse ----

    private void Mouse(Vector2 at, bool? pressed = null)
    {
        _tree.Root.PushInput(pressed is { } down
            ? new InputEventMouseButton { Position = at, ButtonIndex = MouseButton.Left, Pressed = down }
            : new InputEventMouseMotion { Position = at });
        _tree.Step();
    }

    /// <summary>Points at the piece (a hand card rises under the pointer) and presses on it.</summary>
    private void Pick(Node2D piece)
    {
        Mouse(piece.GlobalPosition);
        Mouse(piece.GlobalPosition, true);
    }

    private void Drop(Vector2 at)
    {
        Mouse(at);
        Mouse(at, false);
        _tree.Animate();
    }

    private void Drag(Node2D piece, Vector2 to)
    {
        Pick(piece);
        Drop(to);
    }

    private void Click(Vector2 at)
    {
        Mouse(at);
        Mouse(at, true);
        Mouse(at, false);
        _tree.Animate();
    }

    /// <summary>Plays a hand card: drags it to the card play zone.</summary>
    private void Play(CardIdentifier card) => Drag(HandCard(card), _table.CardPlayZone.GlobalPosition);

    /// <summary>A board space's centre, or where a minion dropped there faces the side.</summary>
    private static Vector2 At(int x, int y, MinionOrientation side = Up)
        => Tabletop.ComputeBoardSpacePosition(x, y) + Gnostica.Client.Components.Minion.DropZone.PositionForOrientation[side];

    private Card HandCard(CardIdentifier id) => _table.Hand.GetNode<Card>(id.ToString());

    private Card BoardCard(int x, int y) => _table.PlayArea.GetNode<Card>(Xy(x, y).GetNodeName());

    private MinionNode Node(string owner, uint ordinal)
        => _tree.GetNodesInGroup(NodeGroupNames.Minions).OfType<MinionNode>().Single(m => m.OwnerId == owner && m.Ordinal == ordinal);

    /// <summary>The board spaces offered as drop targets: card drop zones, and minion drop zones with a side open.</summary>
    private (int, int)[] Offered() => [.. _table.PlayArea.GetChildren().Where(z => !z.IsQueuedForDeletion())
        .Select(z => z is CardDropZone card ? card.BoardSpace
            : z is DropZoneScene zones && zones.GetChildren().OfType<Gnostica.Client.Components.Minion.DropZone>().Any(d => d.CanDrop) ? zones.BoardSpace : null)
        .OfType<BoardSpace>().Select(s => (s.X, s.Y)).Order()];

    private MinionActivation[] Activations()
    {
        var action = _table.ProposedAction.Action;
        return [.. action.CardFromHand?.MinionActivations ?? action.CardFromBoard.MinionActivations];
    }

    private static BoardSpace Xy(int x, int y) => new() { X = x, Y = y };

    private static Gnostica.Game.Card Of(CardIdentifier id) => new() { Id = id };

    /// <summary>An activation by the actor standing on (0, 0), completed by the test.</summary>
    private static MinionActivation Act(Type type, Minion actor, BoardSpace to, Action<MinionActivation> with)
    {
        var activation = new MinionActivation { Type = type, Minion = actor, MinionBoardSpace = Xy(0, 0), DestinationBoardSpace = to };
        with(activation);
        return activation;
    }

    /// <summary>Drags the piece to a side of the one space offered for it.</summary>
    private void DragToTheOnlyOffer(Node2D piece, int x, int y, MinionOrientation side = Up)
    {
        Pick(piece);
        Assert.Equal([(x, y)], Offered());
        Drop(At(x, y, side));
    }

    private void Proposed(params MinionActivation[] expected)
    {
        Assert.Empty(_tree.Errors);
        Assert.Equal(expected, Activations());
    }

    private static readonly MinionActivation Pause = new() { Type = Type.Continuation };

    // ---- whole-turn actions ----

    [Fact]
    public void FirstTurnPlacesASmallMinionFromTheStashOntoASpaceWithoutMinions()
    {
        Start([Space(0, 0, C02, Piece(Op, 1)), Space(1, 0, C03)], [C05]);
        Assert.Equal(InteractionFlags.None, Node(Me, 6).PermittedInteractions);

        DragToTheOnlyOffer(Node(Me, 1), 1, 0, South);

        Assert.Empty(_tree.Errors);
        var placed = _table.ProposedAction.Action.PlaceInitialMinion;
        Assert.Equal((1, 0), (placed.BoardSpace.X, placed.BoardSpace.Y));
        Assert.Equal((Me, 1u, South), (placed.Minion.Id.OwnerId, placed.Minion.Id.Ordinal, placed.Minion.Orientation));
    }

    [Fact]
    public void DraggingAnOwnMinionRoundOnItsSpaceProposesAWholeTurnReorient()
    {
        Start([Space(0, 0, C02, Piece(Me, 6, North)), Space(1, 0, Waste)], [C05]);

        DragToTheOnlyOffer(Node(Me, 6), 0, 0, East);

        Assert.Empty(_tree.Errors);
        var reorient = _table.ProposedAction.Action.ReorientMinion;
        Assert.Equal((0, 0), (reorient.BoardSpace.X, reorient.BoardSpace.Y));
        Assert.Equal(Piece(Me, 6, East), reorient.Minion);
    }

    // ---- card activations, one for each kind ----

    [Fact]
    public void TemperanceCreatesAOnePointCardThenASmallMinionWhereTheMinionPoints()
    {
        var actor = Piece(Me, 1, East);
        Start([Space(0, 0, C02, actor), Space(1, 0, Waste), Space(0, 1, Waste)], [A14Temperance, C05, C12]);

        Play(A14Temperance);
        Assert.Equal(InteractionFlags.None, HandCard(C12).PermittedInteractions);
        DragToTheOnlyOffer(HandCard(C05), 1, 0);
        Assert.Equal(InteractionFlags.None, Node(Me, 6).PermittedInteractions);
        DragToTheOnlyOffer(Node(Me, 2), 1, 0, South);

        var card = Act(Type.Create, actor, Xy(1, 0), a => (a.TargetCard, a.CardSource) = (Of(C05), CardSourceType.Hand));
        var minion = Act(Type.Create, actor, Xy(1, 0), a => a.TargetMinion = Piece(Me, 2, South));
        Proposed(card, minion);
    }

    [Fact]
    public void StrengthGrowsTheCardPointedAtFromHandThenTheMinionItselfFromTheStash()
    {
        var actor = Piece(Me, 6, East);
        Start([Space(0, 0, C02, actor), Space(1, 0, C03)], [A08Strength, G12, G03]);

        Play(A08Strength);
        Assert.Equal(InteractionFlags.None, HandCard(G03).PermittedInteractions);
        DragToTheOnlyOffer(HandCard(G12), 1, 0);
        Assert.Equal(InteractionFlags.None, Node(Me, 2).PermittedInteractions);
        DragToTheOnlyOffer(Node(Me, 11), 0, 0, East);

        var card = Act(Type.Grow, actor, Xy(1, 0), a => (a.TargetCard, a.ReplacementCard, a.CardSource) = (Of(C03), Of(G12), CardSourceType.Hand));
        var minion = Act(Type.Grow, actor, Xy(0, 0), a => (a.TargetMinion, a.ReplacementMinion) = (actor, Piece(Me, 11, East)));
        Proposed(card, minion);
        Assert.Equal(G12, BoardCard(1, 0).CardId);
    }

    [Fact]
    public void AMoveCardClickedOnTheBoardSlidesTheCardPointedAtWithinTheMinionsReach()
    {
        var actor = Piece(Me, 6, East);
        Start([Space(0, 0, M03, actor), Space(1, 0, C03), Space(2, 0, Waste), Space(4, 0, Waste)], [C05]);

        Click(BoardCard(0, 0).GlobalPosition + new Vector2(-8, 0));
        DragToTheOnlyOffer(BoardCard(1, 0), 2, 0);

        var played = _table.ProposedAction.Action.CardFromBoard;
        Assert.Equal((M03, 0, 0), (played.Card.Id, played.BoardSpace.X, played.BoardSpace.Y));
        Proposed(Act(Type.Move, actor, Xy(2, 0), a => a.TargetCard = Of(C03)));
    }

    [Fact]
    public void ShrinkDiscardsACardNoBiggerThanTheMinion()
    {
        var actor = Piece(Me, 1, East);
        Start([Space(0, 0, C02, actor), Space(1, 0, C03)], [S05]);

        Play(S05);
        Pick(BoardCard(1, 0));
        Assert.True(_table.Discard.CanDrop);
        Drop(_table.Discard.GlobalPosition);

        Proposed(Act(Type.Shrink, actor, Xy(1, 0), a => (a.TargetCard, a.ReplacementCard) = (Of(C03), Of(Waste))));
    }

    [Fact]
    public void MagicianAsksForItsActionAndPlaysTheOnePressed()
    {
        var actor = Piece(Me, 1, East);
        Start([Space(0, 0, C02, actor), Space(1, 0, C03)], [A01Magician]);

        Play(A01Magician);
        _table.CardPlayZone.GetNode<MagicianDisambiguationPanel>("MagicianDisambiguationPanel").GetNode<Button>("%Shrink").EmitSignal(BaseButton.SignalName.Pressed);
        Pick(BoardCard(1, 0));
        Drop(_table.Discard.GlobalPosition);

        Proposed(Act(Type.Shrink, actor, Xy(1, 0), a => (a.TargetCard, a.ReplacementCard) = (Of(C03), Of(Waste))));
    }

    [Fact]
    public void DevilTurnsAnOpponentsMinionOnTheSpacePointedAt()
    {
        var actor = Piece(Me, 1, East);
        Start([Space(0, 0, C02, actor), Space(1, 0, C03, Piece(Op, 1, North))], [A15Devil]);

        Play(A15Devil);
        DragToTheOnlyOffer(Node(Op, 1), 1, 0, West);

        Proposed(Act(Type.Reorient, actor, Xy(1, 0), a => a.TargetMinion = Piece(Op, 1, West)));
    }

    [Fact]
    public void HierophantConvertsAnOpponentsMinionOfTheSameSizeWithOneFromTheStash()
    {
        var actor = Piece(Me, 6, East);
        Start([Space(0, 0, C02, actor), Space(1, 0, C03, Piece(Op, 7, North))], [A05Hierophant]);

        Play(A05Hierophant);
        Assert.Equal(InteractionFlags.None, Node(Me, 2).PermittedInteractions);
        DragToTheOnlyOffer(Node(Me, 7), 1, 0, South);

        Proposed(Act(Type.Convert, actor, Xy(1, 0), a => (a.TargetMinion, a.ReplacementMinion) = (Piece(Op, 7, North), Piece(Me, 7, South))));
    }

    [Fact]
    public void HermitTeleportsTheMinionItselfToASpaceWithoutMinions()
    {
        var actor = Piece(Me, 1, East);
        Start([Space(0, 0, C02, actor), Space(1, 0, C03, Piece(Op, 1)), Space(3, 0, C04)], [A09Hermit]);

        Play(A09Hermit);
        DragToTheOnlyOffer(Node(Me, 1), 3, 0, North);

        Proposed(Act(Type.Teleport, actor, Xy(3, 0), a => a.TargetMinion = Piece(Me, 1, North)));
    }

    [Fact]
    public void JusticeTradesHandsWithTheOwnerOfTheMinionClickedAndPauses()
    {
        var actor = Piece(Me, 1, East);
        Start([Space(0, 0, C02, actor), Space(1, 0, C03, Piece(Op, 1, North))], [A11Justice, C05]);

        Play(A11Justice);
        Assert.Equal(InteractionFlags.None, Node(Me, 1).PermittedInteractions);
        Click(Node(Op, 1).GlobalPosition);

        Proposed(Act(Type.TradeHands, actor, Xy(1, 0), a => a.TargetMinion = Piece(Op, 1, North)), Pause);
    }

    [Fact]
    public void JudgementDrawsFromTheDiscardPileAsManyCardsAsTheMinionIsLarge()
    {
        var actor = Piece(Me, 6, East);
        Start([Space(0, 0, C02, actor)], [A20Judgement], C03, G04, M05);

        Play(A20Judgement);
        var browser = _table.HudLayer.GetChildren().OfType<CardBrowser>().Single();
        var offered = browser.GetNode<GridContainer>("%CardGrid").GetChildren().OfType<Control>().ToDictionary(w => w.GetChild<Card>(0).CardId);
        Assert.Equal([C03, G04, M05, A20Judgement], offered.Keys);
        foreach (var pick in new[] { G04, C03 })
        {
            // The stand-in hands no press to a control's gui_input, so the press is emitted there.
            offered[pick].EmitSignal(Control.SignalName.GuiInput, new Variant(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true }));
            _tree.Animate();
        }

        var draw = new MinionActivation { Type = Type.DrawFromDiscards, Minion = actor, MinionBoardSpace = Xy(0, 0), DrawFromDiscard = new() { Cards = { Of(G04), Of(C03) } } };
        Proposed(draw);
    }

    [Fact]
    public void FoolDrawsTheTopCardOfTheDeckWhenItIsClickedAndPauses()
    {
        Start([Space(0, 0, C02, Piece(Me, 1, East))], [A00Fool]);

        Play(A00Fool);
        Click(_table.Deck.TopCard.GlobalPosition);

        var draw = new MinionActivation { Type = Type.UseDrawnCard, InnerAction = new() { InnerCard = new() { Card = Of(Waste) } } };
        Proposed(draw, Pause);
    }

    [Fact]
    public void WorldUsesAnArcanaOnTheBoardAndRecordsItsActivationsInside()
    {
        var actor = Piece(Me, 1, East);
        Start([Space(0, 0, C02, actor), Space(1, 0, A09Hermit), Space(2, 0, Waste)], [A21World]);

        Play(A21World);
        Assert.Equal(InteractionFlags.None, BoardCard(0, 0).PermittedInteractions);
        Click(BoardCard(1, 0).GlobalPosition);
        Drag(Node(Me, 1), At(2, 0, West));

        var teleport = Act(Type.Teleport, actor, Xy(2, 0), a => a.TargetMinion = Piece(Me, 1, West));
        var world = new MinionActivation { Type = Type.UseBoardArcanaCard, InnerAction = new() { InnerCard = new() { Card = Of(A09Hermit), MinionActivations = { teleport } } } };
        Proposed(world);
    }

    // ---- the turn controls ----

    [Fact]
    public void HighPriestessDiscardsAndDrawsAndEndTurnHandsTheActionToTheNetwork()
    {
        var actor = Piece(Me, 1, East);
        Start([Space(0, 0, C02, actor)], [A02HighPriestess, C05, C07]);

        Play(A02HighPriestess);
        Drag(HandCard(C05), _table.Discard.GlobalPosition);
        Click(_table.Deck.TopCard.GlobalPosition);
        _table.Call("OnEndTurnButtonPressed");
        _tree.Animate();

        Assert.Empty(_tree.Errors);
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        var network = typeof(Tabletop).GetField("_network", Private)!.GetValue(_table)!;
        var sending = (Channel<PlayerAction>)network.GetType().GetField("_sendChannel", Private)!.GetValue(network)!;
        Assert.True(sending.Reader.TryRead(out var sent));
        var discardAndDraw = new MinionActivation { Type = Type.DiscardAndDraw, Minion = actor, MinionBoardSpace = Xy(0, 0), DiscardAndDraw = new() { Discards = { Of(C05) }, DrawCount = 1 } };
        var played = new ActivateCardFromHandAction { Card = Of(A02HighPriestess), MinionActivations = { discardAndDraw, Pause } };
        Assert.Equal(new PlayerAction { Player = new Player { Id = Me }, Action = new Gnostica.Game.Action { CardFromHand = played } }, sent);
        Assert.False(_table.Self.IsCurrentTurn);
    }

    [Fact]
    public void UndoPutsTheBoardHandAndStashBackAsTheServerLastSentThem()
    {
        Start([Space(0, 0, C02, Piece(Me, 1, East)), Space(1, 0, C03)], [C05, C07]);
        Play(C05);
        Drag(Node(Me, 2), At(1, 0, South));
        Assert.Single(Activations());

        _table.Call("OnUndoButtonPressed");
        _tree.Animate();

        Assert.Empty(_tree.Errors);
        Assert.Null(_table.ProposedAction.Action);
        Assert.Equal([C05, C07], _table.Hand.GetChildren().OfType<Card>().Select(c => c.CardId));
        Assert.Empty(_table.CardPlayZone.GetAllCards());
        Assert.Empty(BoardCard(1, 0).GetChildren().OfType<MinionNode>());
        Assert.Same(_table.Stash, Node(Me, 2).GetParent());
        Assert.Equal(InteractionFlags.Drag, HandCard(C05).PermittedInteractions);
    }
}
