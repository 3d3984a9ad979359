using System;
using System.Linq;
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
/// The rules and branches of the main-phase turn of "me" on a crafted table (no server), where a
/// game against the server would rarely reach them: the player drags and clicks pieces through the
/// stand-in's input, the turn state offers the legal targets and proposes the action.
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
    private void Start(BoardSpace[] board, CardIdentifier[] hand, params CardIdentifier[] discard) => Resume(null, board, hand, discard);

    /// <summary>Feeds the full state of a main-phase game where it is my turn, with my card <paramref name="inProgress"/> to resume when given.</summary>
    private void Resume(Gnostica.Game.Action? inProgress, BoardSpace[] board, CardIdentifier[] hand, params CardIdentifier[] discard)
    {
        var state = new GameState
        {
            Phase = GamePhase.Main,
            InProgressAction = inProgress == null ? null : new PlayerAction { Player = new Player { Id = Me }, Action = inProgress },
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
    private void Pick(Node2D piece) => Pick(piece.GlobalPosition);

    private void Pick(Vector2 at)
    {
        Mouse(at);
        Mouse(at, true);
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

    private static readonly MinionActivation Skipped = new() { Type = Type.Skip };

    /// <summary>Presses the cards in the open discard browser one after another, each left to fly to the hand.</summary>
    private void PickFromDiscards(params CardIdentifier[] picks)
    {
        var browser = _table.HudLayer.GetChildren().OfType<CardBrowser>().Single();
        var offered = browser.GetNode<GridContainer>("%CardGrid").GetChildren().OfType<Control>().ToDictionary(w => w.GetChild<Card>(0).CardId);
        foreach (var pick in picks)
        {
            // A click on the card's wrapper, as the host's click delivers it.
            offered[pick].EmitSignal(Control.SignalName.GuiInput, new Variant(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true }));
            _tree.Animate();
        }
    }

    private void Skip() => _tree.Skip(_table);

    // ---- the card activations' rules ----

    [Fact]
    public void EmpressCreatesASmallMinionOnASpaceThatAlreadyHoldsThree()
    {
        var actor = Piece(Me, 1, East);
        Start([Space(0, 0, C02, actor), Space(1, 0, C03, Piece(Op, 1), Piece(Op, 2), Piece(Op, 3))], [A03Empress]);

        Play(A03Empress);
        Skip();
        DragToTheOnlyOffer(Node(Me, 2), 1, 0, South);

        Proposed(Skipped, Act(Type.Create, actor, Xy(1, 0), a => a.TargetMinion = Piece(Me, 2, South)));
    }

    [Fact]
    public void DeathDoublesTheShrinkOnlyOnItsFirstSlot()
    {
        var actor = Piece(Me, 1, East);
        Start([Space(0, 0, C02, actor), Space(1, 0, C12), Space(0, 1, C04, Piece(Me, 2, East)), Space(1, 1, A09Hermit)], [A13Death, C05]);

        Play(A13Death);
        Skip();
        // On the second slot a one-point card may replace the two-point C12 (a shrink of 1), not the Hermit (2).
        DragToTheOnlyOffer(HandCard(C05), 1, 0);

        Proposed(Skipped, Act(Type.Shrink, actor, Xy(1, 0), a => (a.TargetCard, a.ReplacementCard, a.CardSource) = (Of(C12), Of(C05), CardSourceType.Hand)));
    }

    [Fact]
    public void DeathsSecondShrinkDiscardsACardWhileAnotherMinionPointsAtTheWastelandTheFirstLeft()
    {
        var actor = Piece(Me, 1, East);
        var second = Piece(Me, 2, East);
        Start([Space(0, 0, C02, actor), Space(1, 0, S04), Space(0, 1, C04, second), Space(1, 1, S03)], [A13Death]);

        Play(A13Death);
        Pick(BoardCard(1, 0));
        Drop(_table.Discard.GlobalPosition);
        Pick(BoardCard(1, 1));
        Drop(_table.Discard.GlobalPosition);

        Proposed(Act(Type.Shrink, actor, Xy(1, 0), a => (a.TargetCard, a.ReplacementCard) = (Of(S04), Of(Waste))),
            Act(Type.Shrink, second, Xy(1, 1), a => (a.MinionBoardSpace, a.TargetCard, a.ReplacementCard) = (Xy(0, 1), Of(S03), Of(Waste))));
    }

    [Fact]
    public void DeathOnTheBoardShrinksMyOwnSmallMinionIntoTheStashAndGoesOnToItsSecondShrink()
    {
        var actor = Piece(Me, 1, East);
        Start([Space(0, 0, A13Death, actor), Space(1, 0, C03, Piece(Me, 2, East))], []);

        var besideTheActor = BoardCard(0, 0).GlobalPosition + new Vector2(8, 0);
        Pick(besideTheActor);
        Drop(besideTheActor); // a click on the card
        Pick(Node(Me, 2));
        var stash = _table.Stash.GetParent()!.GetChildren().OfType<StashDropZone>().Single();
        Drop(stash.GlobalPosition + stash.DropPosition);
        Pick(BoardCard(1, 0));
        Drop(_table.Discard.GlobalPosition);

        Proposed(Act(Type.Shrink, actor, Xy(1, 0), a => a.TargetMinion = Piece(Me, 2, Up)),
            Act(Type.Shrink, actor, Xy(1, 0), a => (a.TargetCard, a.ReplacementCard) = (Of(C03), Of(Waste))));
    }

    [Fact]
    public void MagicianAsksForItsActionAndPlaysTheOnePressed()
    {
        var actor = Piece(Me, 1, East);
        Start([Space(0, 1, C04, Piece(Me, 2, West)), Space(0, 0, C02, actor), Space(1, 0, C03)], [A01Magician]); // the second faces off the board

        Play(A01Magician);
        _table.CardPlayZone.GetNode<MagicianDisambiguationPanel>("MagicianDisambiguationPanel").GetNode<Button>("%Shrink").EmitSignal(BaseButton.SignalName.Pressed);
        Pick(BoardCard(1, 0));
        Drop(_table.Discard.GlobalPosition);

        Proposed(Act(Type.Shrink, actor, Xy(1, 0), a => (a.TargetCard, a.ReplacementCard) = (Of(C03), Of(Waste))));
    }

    /// <summary>The Devil turns, the Hermit teleports, a move card moves the opponent's minion pointed at, though another of my minions faces off the board.</summary>
    [Theory]
    [InlineData(A15Devil, 1, West, Type.Reorient)]
    [InlineData(A09Hermit, 2, North, Type.Teleport)]
    [InlineData(M01, 2, North, Type.Move)]
    public void AnOpponentsMinionIsTargetedWhileAnotherOfMyMinionsFacesOffTheBoard(CardIdentifier card, int x, MinionOrientation side, Type type)
    {
        var actor = Piece(Me, 1, East);
        Start([Space(0, 1, C04, Piece(Me, 2, West)), Space(0, 0, C02, actor), Space(1, 0, C03, Piece(Op, 1, North)), Space(2, 0, C05)], [card]);

        Play(card);
        DragToTheOnlyOffer(Node(Op, 1), x, 0, side);

        Proposed(Act(type, actor, Xy(x, 0), a => a.TargetMinion = Piece(Op, 1, side)));
    }

    [Fact]
    public void AGrowCardReplacesTheOpponentsMinionPointedAtWithALargerOneLiftedFromHisPanel()
    {
        var actor = Piece(Me, 1, East);
        Start([Space(0, 0, C02, actor), Space(1, 0, C03, Piece(Op, 1, North))], [G03]);

        Play(G03);
        var stack = _table.GetOtherPlayerPanel(Op).GetNode<OtherPlayerMinionRect>("%MediumMinionRect");
        Pick(stack.GetGlobalTransform() * (stack.Size / 2)); // pressed where the panel shows his medium pieces
        Drop(At(1, 0, North));

        Proposed(Act(Type.Grow, actor, Xy(1, 0), a => (a.TargetMinion, a.ReplacementMinion) = (Piece(Op, 1, North), Piece(Op, 6, North))));
    }

    [Fact]
    public void JudgementDrawsUntilTheHandBesideTheJudgementHoldsSix()
    {
        var actor = Piece(Me, 11, East);
        Start([Space(0, 0, C02, actor)], [A20Judgement, C05, C07, G12], C03, G04, M05);

        Play(A20Judgement);
        PickFromDiscards(C03, G04, M05); // each lands in the hand before the next is picked

        var draw = new MinionActivation { Type = Type.DrawFromDiscards, Minion = actor, MinionBoardSpace = Xy(0, 0), DrawFromDiscard = new() { Cards = { Of(C03), Of(G04), Of(M05) } } };
        Proposed(draw);
    }

    // ---- undo ----

    [Fact]
    public void UndoOnAResumedTurnShowsThePlayedCardOnlyInThePlayZoneUnderItsIdAndKeepsItProposed()
    {
        // My Justice has traded hands with the opponent and waits to be resumed (its card is still in my hand in the state).
        var actor = Piece(Me, 1, East);
        var traded = Act(Type.TradeHands, actor, Xy(1, 0), a => a.TargetMinion = Piece(Op, 1, North));
        var justice = new ActivateCardFromHandAction { Card = Of(A11Justice), MinionActivations = { traded, Pause } };
        Resume(new() { CardFromHand = justice }, [Space(0, 0, C02, actor), Space(1, 0, C03, Piece(Op, 1, North))], [A11Justice, C05]);
        Assert.Equal([Pause], Activations());

        _table.GetNode<Button>("%UndoButton").EmitSignal(BaseButton.SignalName.Pressed);
        _tree.Animate();

        Assert.Empty(_tree.Errors);
        Assert.Equal([A11Justice], _table.CardPlayZone.GetAllCards().Select(c => c.CardId));
        Assert.NotNull(_table.CardPlayZone.GetCardNode(A11Justice)); // by its id, as the discard finds it
        Assert.Equal([C05], _table.Hand.GetChildren().OfType<Card>().Select(c => c.CardId));
        Assert.Equal([Pause], Activations());
    }
}
