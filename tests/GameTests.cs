using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Gnostica.Client;
using Gnostica.Client.Components;
using Gnostica.Client.Networking;
using Gnostica.Client.Screens.Tabletop;
using Gnostica.Game;
using Gnostica.Game.Hub;
using Gnostica.Server;
using Godot;
using Google.Protobuf;
using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Action = Gnostica.Game.Action;
using Card = Gnostica.Client.Components.Card.Card;
using Minion = Gnostica.Client.Components.Minion.Minion;
using MinionZone = Gnostica.Client.Components.Minion.DropZone;
using ActionOneof = Gnostica.Game.Action.ActionOneofCase;
using static Gnostica.Game.CardIdentifier;
using static Gnostica.Game.MinionOrientation;

namespace Gnostica.Tests;
using Game = Gnostica.Game.Game;

/// <summary>
/// Ann and Bob play through their own tabletops in one tree against the stand-in game server. Each
/// table's updates are delivered (as the network path does, as bytes) while its player is signed in,
/// the way each would run in its own process.
/// </summary>
[Collection("Engine")]
public sealed class GameTests : StandInServerTests
{
    private sealed record Seat(User User, Tabletop Table, ConcurrentQueue<byte[]> Inbox, List<string> Hints);

    private readonly User _ann;
    private readonly User _bob;
    private readonly GameReference _game;
    private readonly List<Seat> _seats = [];

    public GameTests()
    {
        _ann = SignIn("Ann");
        _game = CreateAtHub("Ann's game", "");
        _bob = SignIn("Bob");
        JoinAtHub(_game);
    }

    public override void Dispose()
    {
        foreach (var seat in _seats) seat.Table.Free(); // in the tree or not
        base.Dispose();
    }

    private GameSession Session => _server.Services.GetRequiredService<GameDirectory>().FindByGameId(_game.GameId)!;

    /// <summary>The stand-in server's own table, real card ids and all.</summary>
    private GameTable ServerTable => (GameTable)typeof(GameSession).GetField("_table", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Session)!;

    private GameState ServerState => ServerTable.State;

    /// <summary>
    /// Both players in the lobby, Ann starts (with the auction when asked), then each sits at a table.
    /// Given a hand, the deck is stacked instead of shuffled (see <see cref="Stack"/>).
    /// </summary>
    private (Seat Ann, Seat Bob) Start(bool auction = false, CardIdentifier[]? hand = null, CardIdentifier[]? square = null)
    {
        var client = new GameService.GameServiceClient(Game.Instance.GetGameGrpcChannel(_game.GameServer));
        AsyncDuplexStreamingCall<PlayerAction, GameStateUpdate> Lobby(User user)
        {
            var call = client.JoinLobby(new Metadata { { "authorization", $"Bearer {user.AccessToken}" }, { "x-game-id", _game.GameId } });
            Assert.True(call.ResponseStream.MoveNext().Wait(5000));
            return call;
        }
        using var ann = Lobby(_ann);
        using var bob = Lobby(_bob);
        if (auction)
            ann.RequestStream.WriteAsync(new PlayerAction { Action = new Action { ToggleAuctionPhase = new ToggleAuctionPhaseAction { EnableAuctionPhase = true } } }).Wait();
        ann.RequestStream.WriteAsync(new PlayerAction { Action = new Action { StartGame = new StartGameAction() } }).Wait();
        while (ann.ResponseStream.MoveNext().Wait(5000) && ann.ResponseStream.Current.Lifecycle != GameLifecycle.InProgress) { }
        if (hand != null)
            Stack(hand, square!);
        return (Sit(_ann), Sit(_bob));
    }

    /// <summary>
    /// Before the deal: the deck is not shuffled, Ann is dealt <paramref name="hand"/> (filled up from the
    /// rest), the 3x3 square gets <paramref name="square"/> row by row from (-1, -1) and its further cards
    /// lie on top of the deck, and the rest stays in order (Bob's hand is dealt from its top).
    /// </summary>
    private void Stack(CardIdentifier[] hand, CardIdentifier[] square)
    {
        var table = ServerTable;
        table.Random = new Unshuffled();
        var rest = new Queue<CardIdentifier>(table.State.Deck.Select(c => c.Id).Except(hand).Except(square));
        var dealt = Enumerable.Range(0, 6).SelectMany(i => new[] { i < hand.Length ? hand[i] : rest.Dequeue(), rest.Dequeue() });
        var order = dealt.Concat(square).Concat(rest).Select(id => new Gnostica.Game.Card { Id = id }).ToList();
        table.State.Deck.Clear();
        table.State.Deck.AddRange(order);
    }

    /// <summary>A shuffle that leaves every card where it is.</summary>
    private sealed class Unshuffled : Random
    {
        public override int Next(int minValue, int maxValue) => minValue;
    }

    /// <summary>The table as Main builds it, connected while its player is signed in, once it shows its first state.</summary>
    private Seat Sit(User user)
    {
        var table = ResourceLoader.Load<PackedScene>("res://scenes/screens/tabletop/tabletop.tscn").Instantiate<Tabletop>();
        table.GameReference = _game;
        var seat = new Seat(user, table, new ConcurrentQueue<byte[]>(), []);
        _seats.Add(seat);
        Drive(seat);
        // The update takes its own player's queue instead of the shared main loop, see Pump.
        var network = (GameClient)typeof(Tabletop).GetField("_network", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(table)!;
        network.GameStateUpdated -= (EventHandler<GameStateUpdate>)Delegate.CreateDelegate(typeof(EventHandler<GameStateUpdate>), table,
            typeof(Tabletop).GetMethod("OnGameStateUpdated", BindingFlags.NonPublic | BindingFlags.Instance)!);
        network.GameStateUpdated += (_, update) => seat.Inbox.Enqueue(update.ToByteArray());
        table.Go();
        Until(() => !seat.Inbox.IsEmpty);
        Pump(seat);
        _tree.StepUntil(() => false, 20); // the cursor stream opens with this player's token too
        return seat;
    }

    /// <summary>Delivers the seat's queued updates one at a time while it runs, each until the table is done with it.</summary>
    private bool Pump(Seat seat)
    {
        var gate = (SemaphoreSlim)typeof(Tabletop).GetField("gameStateUpdateSerializationSemapore", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(seat.Table)!;
        var any = false;
        while (seat.Inbox.TryDequeue(out var bytes))
        {
            if (!any) Drive(seat);
            any = true;
            seat.Table.Call("HandleGameStateUpdate", bytes);
            Until(() =>
            {
                var hint = seat.Table.HintPanel.GetNode<Label>("%HintText").Text;
                if (seat.Table.HintPanel.Visible && !seat.Hints.Contains(hint)) seat.Hints.Add(hint);
                return gate.CurrentCount == 1;
            });
        }
        if (any) _tree.StepUntil(() => false, 3); // fire-and-forget hints
        return any;
    }

    /// <summary>Lets updates arrive and delivers them, <paramref name="first"/>'s before <paramref name="last"/>'s, until none comes for 30 frames; <paramref name="last"/> stays signed in.</summary>
    private void Settle(Seat first, Seat last)
    {
        for (var quiet = 0; quiet < 30; quiet++)
        {
            if (Pump(first) | Pump(last)) quiet = 0;
            _tree.Step();
            Thread.Sleep(1);
        }
        Drive(last);
    }

    /// <summary>
    /// Runs this seat as its own process would: its player signed in and only its table in the tree
    /// (a table looks its pieces up in the whole tree, and the tables overlap under the pointer).
    /// </summary>
    private void Drive(Seat seat)
    {
        foreach (var other in _seats.Where(s => s != seat && s.Table.IsInsideTree())) _tree.Root.RemoveChild(other.Table);
        if (!seat.Table.IsInsideTree()) _tree.Root.AddChild(seat.Table);
        Game.Instance.LoginUser(seat.User);
    }

    private void Mouse(Vector2 at, bool? pressed = null)
    {
        _tree.Root.PushInput(pressed is { } down
            ? new InputEventMouseButton { Position = at, ButtonIndex = MouseButton.Left, Pressed = down }
            : new InputEventMouseMotion { Position = at });
        _tree.Step();
    }

    /// <summary>Presses on the piece (where it stands once hovered, as a hand card rises) and releases at <paramref name="to"/>.</summary>
    private void Drag(Node2D piece, Vector2 to)
    {
        Mouse(piece.GlobalPosition);
        Mouse(piece.GlobalPosition, true);
        Mouse(to);
        Mouse(to, false);
        _tree.Animate();
        Mouse(Away);
    }

    /// <summary>Where the pointer rests between moves: over nothing, so pieces flying in are not hovered.</summary>
    private static readonly Vector2 Away = new(-5000, -5000);

    /// <summary>Each board node by name: its card (or "-") and its minions as owner ordinal orientation.</summary>
    private string Board(Tabletop table) => string.Join(" ", table.PlayArea.GetChildren()
        .Where(n => n.Name.ToString().StartsWith("bs_") && !n.IsQueuedForDeletion()).OrderBy(n => n.Name.ToString())
        .Select(n => $"{n.Name}:{(n as Card)?.CardId.ToString() ?? "-"}"
            + string.Concat(n.GetChildren().OfType<Minion>().OrderBy(m => m.OwnerId + m.Ordinal).Select(m => $",{(m.OwnerId == _ann.Id ? "Ann" : "Bob")}{m.Ordinal}{m.Orientation}"))));

    private static List<CardIdentifier> Hand(Tabletop table) => [.. table.Hand.GetChildren().OfType<Card>().Select(c => c.CardId)];

    private static List<Minion> Stash(Tabletop table) => [.. table.Stash.GetChildren().OfType<Minion>()];

    /// <summary>Drags the first small minion of the seat's stash onto the space, facing <paramref name="facing"/>.</summary>
    private void PlaceMinion(Seat seat, int x, int y, MinionOrientation facing = MinionOrientation.Up)
    {
        Drive(seat);
        Drag(FromStash(seat, MinionSize.Small), At(x, y, facing));
    }

    /// <summary>A board space's centre, or where a minion dropped there faces the side.</summary>
    private static Vector2 At(int x, int y, MinionOrientation side = MinionOrientation.Up)
        => Tabletop.ComputeBoardSpacePosition(x, y) + MinionZone.PositionForOrientation[side];

    /// <summary>A space without minions, for a first minion.</summary>
    private static BoardSpace Empty(Seat seat) => seat.Table.GameState.Board.First(s => s.Minions.Count == 0 && s.Card != null);

    /// <summary>How many actions the server has applied.</summary>
    private int Applied => Session.GetActionHistory(new GetActionHistoryRequest(), _ann.Id).Entries.Count;

    /// <summary>Makes the move, waits until the server has applied it (or a rejection has come), then settles as <see cref="Settle"/>.</summary>
    private void Move(Seat first, Seat last, System.Action move)
    {
        var applied = Applied;
        move();
        Until(() => Applied > applied || !first.Inbox.IsEmpty);
        Settle(first, last);
    }

    private void EndTurn(Seat seat, Seat next)
    {
        Assert.NotNull(seat.Table.ProposedAction.Action);
        Move(seat, next, () => seat.Table.Call("OnEndTurnButtonPressed"));
    }

    [Fact]
    public void BothTablesShowTheDealtBoardTheirOwnHandAndTheOthersHiddenHandCount()
    {
        var (ann, bob) = Start();
        Settle(bob, ann);
        var board = Board(ann.Table);
        Assert.Equal(board, Board(bob.Table));
        Assert.Equal(9, ann.Table.PlayArea.GetChildren().OfType<Card>().Count(c => c.Name.ToString().StartsWith("bs_") && c.CardId != CardIdentifier.Unspecified));
        Assert.Equal(21, board.Split(' ').Length); // the 3x3 square and a wasteland beside each edge card
        foreach (var seat in new[] { ann, bob })
        {
            var dealt = Session.GetActionHistory(new GetActionHistoryRequest(), seat.User.Id).Entries.Select(e => e.Action.Action?.DealCard).Where(d => d != null);
            Assert.Equal(dealt.Where(d => d!.Player.Id == seat.User.Id).Select(d => d!.Card.Id).Order(), Hand(seat.Table).Order());
            Assert.DoesNotContain(CardIdentifier.Unspecified, Hand(seat.Table));
            var other = seat.Table.GetAllOtherPlayerPanels().Single();
            Assert.Equal("x 6", other.GetNode<Label>("%HandSize").Text);
            Assert.Equal(78 - 12 - 9, seat.Table.Deck.Cards.Count);
            Assert.Empty(_tree.Errors);
        }
    }

    [Fact]
    public void TheFirstPlayerPlacesAMinionAndBothTablesShowIt()
    {
        var (ann, bob) = Start();
        Settle(bob, ann);
        var at = Empty(ann);
        PlaceMinion(ann, at.X, at.Y);
        EndTurn(ann, bob);
        Assert.Contains($"{at.GetNodeName()}:{at.Card.Id},Ann1Up", Board(bob.Table));
        Assert.Equal(Board(ann.Table), Board(bob.Table));
        Assert.Equal(14, Stash(ann.Table).Count);
        Assert.Equal("x 4", bob.Table.GetAllOtherPlayerPanels().Single().GetNode<Label>("%SmallMinionCount").Text);
        Assert.True(bob.Table.Self.IsCurrentTurn);
        Assert.Empty(_tree.Errors);
    }

    /// <summary>Ann has placed a first minion on (0, 0) facing <paramref name="facing"/> and Bob his on (1, 0) facing south; Ann's turn again.</summary>
    private (Seat Ann, Seat Bob) Opening(CardIdentifier[]? hand = null, CardIdentifier[]? square = null, MinionOrientation facing = MinionOrientation.Up)
    {
        var (ann, bob) = Start(hand: hand, square: square);
        Settle(bob, ann);
        PlaceMinion(ann, 0, 0, facing);
        EndTurn(ann, bob);
        PlaceMinion(bob, 1, 0, South);
        EndTurn(bob, ann);
        return (ann, bob);
    }

    private void Click(Node2D node, Vector2 offset = default)
    {
        var at = node.GlobalPosition + offset;
        Mouse(at);
        Mouse(at, true);
        Mouse(at, false);
        Mouse(Away);
        _tree.Animate();
    }

    [Fact]
    public void ReorientingAMinionIsAWholeTurnThatBothTablesShow()
    {
        var (ann, bob) = Opening();
        Drive(ann);
        var minion = Piece(ann, _ann.Id);
        var space = (Node2D)minion.GetParent();
        Drag(minion, space.GlobalPosition + MinionZone.PositionForOrientation[MinionOrientation.East]);
        Assert.Equal(ActionOneof.ReorientMinion, ann.Table.ProposedAction.Action?.ActionCase);
        EndTurn(ann, bob);
        Assert.Contains($"{space.Name}:{((Card)space).CardId},Ann1East", Board(bob.Table));
        Assert.Equal(Board(ann.Table), Board(bob.Table));
        Assert.True(bob.Table.Self.IsCurrentTurn);
        Assert.Empty(_tree.Errors);
    }

    /// <summary>The server's board in the format of <see cref="Board(Tabletop)"/>.</summary>
    private string Board(GameState state) => string.Join(" ", state.Board.OrderBy(s => s.GetNodeName())
        .Select(s => $"{s.GetNodeName()}:{s.Card?.Id.ToString() ?? "-"}"
            + string.Concat(s.Minions.OrderBy(m => m.Id.OwnerId + m.Id.Ordinal).Select(m => $",{(m.Id.OwnerId == _ann.Id ? "Ann" : "Bob")}{m.Id.Ordinal}{m.Orientation}"))));

    /// <summary>The square dealt for the card plays: one-point cards, C11 on (1, 0) and the Wheel of Fortune on (1, 1).</summary>
    private static readonly CardIdentifier[] Square = [C04, C06, C07, C03, C02, C11, C08, C09, A10WheelOfFortune];

    /// <summary>
    /// Ann (her small minion on (0, 0) facing <paramref name="facing"/>, Bob's on (1, 0) facing south) plays the card:
    /// <paramref name="play"/> brings it into play and picks its targets; she ends her turn and Bob's
    /// table plays it out. Both tables end as the server, which has the board of the result.
    /// </summary>
    private string PlayCard(CardIdentifier card, MinionOrientation facing, System.Action<Seat> play, CardIdentifier[]? square = null)
    {
        var (ann, bob) = Opening([card], square ?? Square, facing);
        Drive(ann);
        play(ann);
        EndTurn(ann, bob);
        Settle(bob, ann);
        var server = Board(ServerState);
        Assert.Equal(server, Board(ann.Table));
        Assert.Equal(server, Board(bob.Table)); // the card Ann played, shown on Bob's table as it plays out
        Assert.Equal(ServerState.Players.Single(p => p.Id == _ann.Id).Hand.Select(c => c.Id).Order(), Hand(ann.Table).Order());
        Assert.Equal($"x {Hand(ann.Table).Count}", bob.Table.GetAllOtherPlayerPanels().Single().GetNode<Label>("%HandSize").Text);
        Assert.True(bob.Table.Self.IsCurrentTurn);
        Assert.Empty(_tree.Errors);
        return server;
    }

    /// <summary>Drags the hand card to the card play zone.</summary>
    private void FromHand(Seat seat, CardIdentifier card) => Drag(seat.Table.Hand.GetNode<Card>(card.ToString()), seat.Table.CardPlayZone.GlobalPosition);

    private static Card BoardCard(Seat seat, int x, int y) => seat.Table.PlayArea.GetNode<Card>(new BoardSpace { X = x, Y = y }.GetNodeName());

    private static Minion Piece(Seat seat, string ownerId) => seat.Table.PlayArea.GetChildren().OfType<Card>().SelectMany(c => c.GetChildren().OfType<Minion>()).Single(m => m.OwnerId == ownerId);

    private static Minion FromStash(Seat seat, MinionSize size) => Stash(seat.Table).First(m => m.Size == size);

    /// <summary>The entry of <see cref="Board(GameState)"/> for one space.</summary>
    private static string Entry(string board, int x, int y) => board.Split(' ').Single(e => e.StartsWith(new BoardSpace { X = x, Y = y }.GetNodeName() + ":"));

    [Fact]
    public void ACreateCardFromHandPutsASmallMinionOnTheSpacePointedAt()
    {
        var board = PlayCard(C05, East, ann => { FromHand(ann, C05); Drag(FromStash(ann, MinionSize.Small), At(1, 0)); });
        Assert.Contains(",Ann2Up", Entry(board, 1, 0));
    }

    [Fact]
    public void AGrowCardFromHandGrowsTheMinionOnItsOwnSpace()
    {
        var board = PlayCard(G05, Up, ann => { FromHand(ann, G05); Drag(FromStash(ann, MinionSize.Medium), At(0, 0)); });
        Assert.Equal("bs_0_0:C02,Ann6Up", Entry(board, 0, 0));
    }

    [Fact]
    public void AShrinkCardFromHandDiscardsTheCardPointedAt()
    {
        var board = PlayCard(S05, West, ann => { FromHand(ann, S05); Drag(BoardCard(ann, -1, 0), ann.Table.Discard.GlobalPosition); });
        Assert.Equal("bs_-1_0:-", Entry(board, -1, 0));
    }

    [Fact]
    public void AMoveCardFromHandSlidesTheCardPointedAtOntoTheWasteland()
    {
        var board = PlayCard(M05, West, ann => { FromHand(ann, M05); Drag(BoardCard(ann, -1, 0), At(-2, 0)); });
        Assert.Equal(("bs_-2_0:C03", "bs_-1_0:-"), (Entry(board, -2, 0), Entry(board, -1, 0)));
    }

    [Fact]
    public void TheDevilFromHandTurnsTheOpponentsMinionPointedAt()
    {
        var board = PlayCard(A15Devil, East, ann => { FromHand(ann, A15Devil); Drag(Piece(ann, _bob.Id), At(1, 0, West)); });
        Assert.EndsWith(",Bob1West", Entry(board, 1, 0));
    }

    [Fact]
    public void TheHierophantFromHandConvertsTheOpponentsMinionPointedAt()
    {
        var board = PlayCard(A05Hierophant, East, ann => { FromHand(ann, A05Hierophant); Drag(FromStash(ann, MinionSize.Small), At(1, 0, South)); });
        Assert.Equal("bs_1_0:C11,Ann2South", Entry(board, 1, 0));
    }

    [Fact]
    public void TheHermitFromHandTeleportsTheMinionToASpaceWithoutMinions()
    {
        var board = PlayCard(A09Hermit, East, ann => { FromHand(ann, A09Hermit); Drag(Piece(ann, _ann.Id), At(-1, -1, North)); });
        Assert.Equal(("bs_-1_-1:C04,Ann1North", "bs_0_0:C02"), (Entry(board, -1, -1), Entry(board, 0, 0)));
    }

    [Fact]
    public void JudgementFromHandDrawsItselfFromTheDiscards()
    {
        PlayCard(A20Judgement, East, ann =>
        {
            FromHand(ann, A20Judgement);
            var offered = All(ann.Table.HudLayer).OfType<CardBrowser>().Single().GetNode<GridContainer>("%CardGrid").GetChildren().OfType<Control>().Single();
            offered.EmitSignal(Control.SignalName.GuiInput, new Variant(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true }));
            _tree.Animate();
        });
        Assert.Contains(A20Judgement, ServerState.Players.Single(p => p.Id == _ann.Id).Hand.Select(c => c.Id));
    }

    [Fact]
    public void TheWorldFromHandUsesTheWheelOfFortuneOnTheBoard()
    {
        var board = PlayCard(A21World, East, ann =>
        {
            FromHand(ann, A21World);
            Click(BoardCard(ann, 1, 1));
            Drag(FromStash(ann, MinionSize.Small), At(1, 0));
        });
        Assert.Contains(",Ann2Up", Entry(board, 1, 0));
    }

    [Fact]
    public void AMoveCardOnTheBoardUnderTheMinionSlidesTheCardPointedAt()
    {
        var board = PlayCard(C05, West, ann =>
        {
            Click(BoardCard(ann, 0, 0), new Vector2(8, 0)); // beside her own minion
            Drag(BoardCard(ann, -1, 0), At(-2, 0));
        }, [C04, C06, C07, C03, M03, C11, C08, C09, A10WheelOfFortune]);
        Assert.Equal(("bs_-2_0:C03", "bs_0_0:M03,Ann1West"), (Entry(board, -2, 0), Entry(board, 0, 0)));
    }

    /// <summary>Ends a turn that a card's Continuation keeps with Ann: the server applies the first part and she resumes the card.</summary>
    private void Resume(Seat ann)
    {
        EndTurn(ann, ann);
        Assert.NotNull(ann.Table.GameState.InProgressAction);
        Assert.True(ann.Table.Self.IsCurrentTurn);
    }

    private static MinionActivation[] Activations(Seat seat) => [.. seat.Table.ProposedAction.Action?.CardFromHand?.MinionActivations ?? []];

    [Fact]
    public void TheFoolDrawsTheTopCardAndResumesToPlayItThenDrawsAndPlaysASecond()
    {
        var board = PlayCard(A00Fool, East, ann =>
        {
            FromHand(ann, A00Fool);
            foreach (var drawn in new[] { C05, C12 })
            {
                Click(ann.Table.Deck.TopCard);
                Resume(ann); // the server draws it for all to see
                Assert.Equal([A00Fool, drawn], ann.Table.CardPlayZone.GetAllCards().Select(c => c.CardId));
                Drag(FromStash(ann, MinionSize.Small), At(1, 0));
                if (drawn == C05) Resume(ann);
            }
        }, [.. Square, C05, C12]);
        Assert.Contains(",Ann2Up,Ann3Up", Entry(board, 1, 0));
        Assert.Equal([A00Fool, C05, C12], ServerState.Discard.Select(c => c.Id).Order());
    }

    [Fact]
    public void TheHighPriestessDiscardsAndDrawsThenResumesForASecondDiscardAndDraw()
    {
        var discarded = new List<CardIdentifier>();
        PlayCard(A02HighPriestess, East, ann =>
        {
            FromHand(ann, A02HighPriestess);
            foreach (var round in new[] { 1, 2 })
            {
                discarded.Add(Hand(ann.Table)[0]);
                Drag(ann.Table.Hand.GetChildren().OfType<Card>().First(), ann.Table.Discard.GlobalPosition);
                Click(ann.Table.Deck.TopCard);
                if (round == 1) Resume(ann);
            }
        }, [.. Square, G01, G02]);
        Assert.Equal([.. discarded, A02HighPriestess], ServerState.Discard.Select(c => c.Id));
        Assert.Contains(G02, Hand(_seats[0].Table));
    }

    [Fact]
    public void JusticeTradesHandsThenResumesToShrinkTheMinionPointedAt()
    {
        var bobsHand = new List<CardIdentifier>();
        var board = PlayCard(A11Justice, East, ann =>
        {
            FromHand(ann, A11Justice);
            bobsHand.AddRange(ServerState.Players.Single(p => p.Id == _bob.Id).Hand.Select(c => c.Id));
            Click(Piece(ann, _bob.Id));
            Until(() => Activations(ann).Any()); // once the hands have flown
            Resume(ann);
            Assert.Equal(bobsHand.Order(), Hand(ann.Table).Order()); // shown to her as the server sends them
            var shrunk = Piece(ann, _bob.Id); // his minion shrinks away to his panel (a card shrinks only under her own minions)
            Mouse(shrunk.GlobalPosition);
            Mouse(shrunk.GlobalPosition, true);
            var panel = ann.Table.PlayArea.GetChildren().OfType<Gnostica.Client.Components.Minion.OtherPlayerDropZone>().Single();
            Mouse(panel.GlobalPosition);
            Mouse(panel.GlobalPosition, false);
            _tree.Animate();
        });
        Assert.Equal(bobsHand.Order(), Hand(_seats[0].Table).Order());
        Assert.Equal("bs_1_0:C11", Entry(board, 1, 0));
    }

    [Fact]
    public void DiscardingAndDrawingReplacesTheCardOnBothTables()
    {
        var (ann, bob) = Opening();
        Drive(ann);
        var card = ann.Table.Hand.GetChildren().OfType<Card>().First();
        var discarded = card.CardId;
        Drag(card, ann.Table.Discard.GlobalPosition);
        Click(ann.Table.Deck.TopCard);
        Assert.Equal("1 1", $"{ann.Table.ProposedAction.Action?.DiscardAndDraw?.Discards.Count} {ann.Table.ProposedAction.Action?.DiscardAndDraw?.DrawCount}");
        EndTurn(ann, bob);
        Assert.DoesNotContain(discarded, Hand(ann.Table));
        Assert.Equal(6, Hand(ann.Table).Count);
        Assert.DoesNotContain(CardIdentifier.Unspecified, Hand(ann.Table));
        Assert.Equal("x 6", bob.Table.GetAllOtherPlayerPanels().Single().GetNode<Label>("%HandSize").Text);
        foreach (var seat in new[] { ann, bob })
            Assert.Equal((discarded, 56), (seat.Table.Discard.Node.GetChildren().OfType<Card>().Last().CardId, seat.Table.Deck.Cards.Count));
        Assert.Empty(_tree.Errors);
    }

    [Fact]
    public void TheAuctionIsBidAndWonAndTheWinnerDrawsTheBidsAndPlaysFirst()
    {
        var (ann, bob) = Start(auction: true);
        Settle(bob, ann);
        Assert.All(_seats, seat => Assert.Equal(GamePhase.Auction, seat.Table.GameState.Phase));
        // One round decides it: Ann bids her best card and Bob his worst, or the other way round.
        var annWins = Hand(ann.Table).Max(GameTable.PointValue) > Hand(bob.Table).Min(GameTable.PointValue);
        var (winner, loser) = annWins ? (ann, bob) : (bob, ann);
        var bids = new List<CardIdentifier>();
        foreach (var (seat, next, best) in new[] { (ann, bob, annWins), (bob, winner, !annWins) })
        {
            var hand = Hand(seat.Table);
            bids.Add(best ? hand.MaxBy(GameTable.PointValue) : hand.MinBy(GameTable.PointValue));
            Drive(seat);
            Move(seat == next ? loser : seat, next, () => Drag(seat.Table.Hand.GetChildren().OfType<Card>().First(c => c.CardId == bids[^1]), seat.Table.AuctionCardPlayZone.GlobalPosition));
        }
        Assert.True(winner.Table.Self.IsFirstPlayer, string.Join("\n", Session.GetActionHistory(new GetActionHistoryRequest(), _ann.Id).Entries.TakeLast(3).Select(e => e.Action.ToString())) + annWins + string.Join(",", bids) + string.Join("\n", _tree.Errors));
        while (winner.Table.GameState.Phase == GamePhase.Auction)
        {
            Move(loser, winner, () => Click(All(winner.Table._auctionPanel).OfType<Card>().First(c => c.PermittedInteractions.HasFlag(InteractionFlags.Click))));
        }
        Assert.All(_seats, seat => Assert.Equal(GamePhase.Main, seat.Table.GameState.Phase));
        Assert.Subset(Hand(winner.Table).ToHashSet(), bids.ToHashSet());
        Assert.Equal((7, "x 7", "x 5"), (Hand(winner.Table).Count, loser.Table.GetAllOtherPlayerPanels().Single().GetNode<Label>("%HandSize").Text,
            winner.Table.GetAllOtherPlayerPanels().Single().GetNode<Label>("%HandSize").Text));
        Assert.True(winner.Table.Self.IsCurrentTurn);
        Assert.All(Stash(winner.Table).Where(m => m.Size == MinionSize.Small), m => Assert.Equal(InteractionFlags.Drag, m.PermittedInteractions));
        Assert.Empty(_tree.Errors);
    }

    private static IEnumerable<Node> All(Node node) => node.GetChildren().SelectMany(child => All(child).Prepend(child));

    [Fact]
    public void UndoBeforeEndTurnPutsTheMinionBackAndTheTurnCanBeTakenAgain()
    {
        var (ann, bob) = Start();
        Settle(bob, ann);
        var before = Board(ann.Table);
        var at = Empty(ann);
        PlaceMinion(ann, at.X, at.Y);
        Assert.NotEqual(before, Board(ann.Table));
        ann.Table.Call("OnUndoButtonPressed");
        _tree.Animate();
        Assert.Equal(before, Board(ann.Table));
        Assert.Equal(15, Stash(ann.Table).Count);
        Assert.Null(ann.Table.ProposedAction.Action);
        Assert.All(Stash(ann.Table).Where(m => m.Size == MinionSize.Small), m => Assert.Equal(InteractionFlags.Drag, m.PermittedInteractions));
        PlaceMinion(ann, at.X, at.Y);
        EndTurn(ann, bob);
        Assert.Equal(Board(ann.Table), Board(bob.Table));
        Assert.Contains(",Ann1Up", Board(bob.Table));
    }

    [Fact]
    public void AMoveOutOfTurnIsRejectedRolledBackAndHinted()
    {
        var (ann, bob) = Start();
        Settle(ann, bob);
        var before = Board(bob.Table);
        var at = Empty(bob);
        bob.Table.ProposedAction = new PlayerAction { Action = new Action { PlaceInitialMinion = new PlaceInitialMinionAction { BoardSpace = new BoardSpace { X = at.X, Y = at.Y },
            Minion = new Gnostica.Game.Minion { Id = new MinionIdentifier { OwnerId = _bob.Id, Ordinal = 1 }, Orientation = MinionOrientation.Up } } } };
        Stash(bob.Table).First().Reparent(bob.Table.GetBoardSpaceNode(at)!); // as the drag left it
        EndTurn(bob, bob);
        Assert.Contains("It is not your turn.\nIt is not your turn.", bob.Hints);
        Assert.Equal(before, Board(bob.Table));
        Assert.Equal(15, Stash(bob.Table).Count);
        Assert.False(bob.Table.Self.IsCurrentTurn);
        Settle(bob, ann);
        Assert.True(ann.Table.Self.IsCurrentTurn);
        Assert.Equal(before, Board(ann.Table));
    }

    [Fact]
    public void AnotherPlayersCursorShowsAndFollows()
    {
        var (ann, bob) = Start();
        Settle(bob, ann);
        Mouse(new Vector2(200, 150)); // Ann's pointer, sent every 8th physics frame
        Sprite2D? Cursor(Tabletop table) => table.GetChildren().OfType<Sprite2D>().FirstOrDefault(s => s.Texture?.ResourcePath.Contains("cursors/player_") == true);
        Until(() => Cursor(bob.Table) is { } s && s.GlobalPosition == new Vector2(200, 150));
        Mouse(new Vector2(700, 500));
        _tree.StepUntil(() => false, 20);
        Drive(bob);
        Assert.Equal(new Vector2(200, 150), Cursor(bob.Table)!.GlobalPosition);
        Until(() => Cursor(bob.Table)!.GlobalPosition.DistanceTo(new Vector2(700, 500)) < 1);
        Assert.EndsWith($"player_{bob.Table.GameState.Players.First(p => p.Id == _ann.Id).Color.ToString().ToLowerInvariant()}.png", Cursor(bob.Table)!.Texture!.ResourcePath);
    }

    [Fact]
    public void TheHistoryKeyShowsTheGamesActionsAndHidesThemAgain()
    {
        var (ann, bob) = Start();
        Settle(bob, ann);
        var at = Empty(ann);
        PlaceMinion(ann, at.X, at.Y);
        EndTurn(ann, bob);
        Drive(ann);
        void HistoryKey() => _tree.Root.PushInput(new InputEventAction { Action = "toggle_action_history", Pressed = true });
        HistoryKey();
        Assert.True(ann.Table.GetNode<Button>("%ActionHistoryButton").ButtonPressed);
        var rows = ann.Table.GetNode<VBoxContainer>("%GridContainer");
        var expected = Session.GetActionHistory(new GetActionHistoryRequest(), _ann.Id).Entries.Count;
        Until(() => rows.GetChildren().OfType<HBoxContainer>().Count() == expected);
        var summaries = rows.GetChildren().OfType<HBoxContainer>().Select(row => row.GetChild<Label>(2).Text).ToList();
        Assert.All(summaries, s => Assert.False(string.IsNullOrEmpty(s) || s == "(action unavailable)"));
        HistoryKey();
        Assert.False(ann.Table.GetNode<ActionHistoryPanel>("%ActionHistoryPanel").Visible);
    }

    [Fact]
    public void ReachingTheGameLengthEndsTheGameWithTheStandingsOnBothTables()
    {
        // Arcana (3 points each) on (0, 0), (1, 0) and (1, 1): Ann holds all three after three turns, 9 points.
        var (ann, bob) = Start(hand: [C05, C06], square: [C01, C02, C03, C04, A03Empress, A04Emperor, C07, C08, A06Lovers]);
        Settle(bob, ann);
        PlaceMinion(ann, 0, 0, East);
        EndTurn(ann, bob);
        PlaceMinion(bob, -1, -1);
        EndTurn(bob, ann);
        FromHand(ann, C05);
        Drag(FromStash(ann, MinionSize.Small), At(1, 0, South));
        EndTurn(ann, bob);
        Drag(Piece(bob, _bob.Id), At(-1, -1, East)); // Bob reorients, a whole turn
        EndTurn(bob, ann);
        FromHand(ann, C06);
        Drag(FromStash(ann, MinionSize.Small), At(1, 1));
        EndTurn(ann, bob);
        Settle(ann, bob);
        foreach (var seat in new[] { ann, bob })
        {
            Drive(seat);
            var overlay = seat.Table.GetNode<GameOverOverlay>("%GameOverOverlay");
            Assert.True(overlay.Visible);
            Assert.Equal("9 Ann 1 Bob", string.Join(" ", overlay.GetNode<GridContainer>("%StandingsGrid").GetChildren().OfType<Label>().Where(l => !l.IsQueuedForDeletion()).Select(l => l.Text)));
        }
        Assert.Empty(_tree.Errors);
    }

    [Fact]
    public void AnnouncingTheFinalTurnEndsTheGameWhenTheTurnComesBackAndCloseLeaves()
    {
        var (ann, bob) = Start();
        Settle(bob, ann);
        CurrentGame.Save(_game);
        var at = Empty(ann);
        Assert.False(ann.Table.GetNode<GameOverOverlay>("%GameOverOverlay").Visible);
        ann.Table.GetNode<Button>("%AnnounceVictoryButton").ButtonPressed = true; // before the move
        PlaceMinion(ann, at.X, at.Y);
        EndTurn(ann, bob);
        Assert.Contains("Ann announced their final turn!", bob.Hints);
        at = Empty(bob);
        PlaceMinion(bob, at.X, at.Y);
        EndTurn(bob, ann);
        Settle(bob, ann);
        foreach (var seat in new[] { ann, bob })
            Assert.True(seat.Table.GetNode<GameOverOverlay>("%GameOverOverlay").Visible);
        Assert.Null(CurrentGame.Load());
        var closed = false;
        ann.Table.ScreenClosed += (_, _) => closed = true;
        ann.Table.GetNode<Button>("%CloseGameButton").EmitSignal(BaseButton.SignalName.Pressed);
        Assert.True(closed);
        Assert.Empty(_tree.Errors);
    }
}
