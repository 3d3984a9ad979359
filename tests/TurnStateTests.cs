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

    // ---- card activations, one for each kind ----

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

    // ---- the turn controls ----

}
