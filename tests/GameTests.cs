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
using CardDropZone = Gnostica.Client.Components.Card.DropZone;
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
    private GameTable ServerTable => Session.Table;

    private GameState ServerState => ServerTable.State;

    /// <summary>
    /// Both players in the lobby, Ann starts (with the auction when asked), then each sits at a table.
    /// Given a hand, the deck is stacked instead of shuffled (see <see cref="Stack"/>).
    /// </summary>
    private (Seat Ann, Seat Bob) Start(bool auction = false, CardIdentifier[]? hand = null, CardIdentifier[]? square = null, CardIdentifier[]? discard = null)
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
            Stack(hand, square!, discard ?? []);
        return (Sit(_ann), Sit(_bob));
    }

    /// <summary>
    /// Before the deal: the deck is not shuffled, Ann is dealt <paramref name="hand"/> (filled up from the
    /// rest), the 3x3 square gets <paramref name="square"/> row by row from (-1, -1) and its further cards
    /// lie on top of the deck, <paramref name="discard"/> lies on the discard pile, and the rest stays in
    /// order (Bob's hand is dealt from its top).
    /// </summary>
    private void Stack(CardIdentifier[] hand, CardIdentifier[] square, CardIdentifier[] discard)
    {
        var table = ServerTable;
        table.Random = new Unshuffled();
        table.State.Discard.AddRange(discard.Select(id => new Gnostica.Game.Card { Id = id }));
        var rest = new Queue<CardIdentifier>(table.State.Deck.Select(c => c.Id).Except(hand).Except(square).Except(discard));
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
        TwoPlayersInOneProcess.Intercept(table, update => seat.Inbox.Enqueue(update.ToByteArray()));
        table.Go();
        Until(() => !seat.Inbox.IsEmpty);
        Pump(seat);
        _tree.StepUntil(() => false, 20); // the cursor stream opens with this player's token too
        return seat;
    }

    /// <summary>
    /// The one detour from the program's own joins, since two players share this process and its
    /// Game.Instance.User: a table must handle an update only while its own player is signed in (see
    /// <see cref="Drive"/>). So a table's updates are taken off its network client, where the table's
    /// own handler would queue them on the main loop for whoever is signed in, and <see cref="Pump"/>
    /// delivers them as that handler does, each once the table's update gate is free of the one before.
    /// </summary>
    private static class TwoPlayersInOneProcess
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        public static void Intercept(Tabletop table, Action<GameStateUpdate> deliver)
        {
            var network = (GameClient)typeof(Tabletop).GetField("_network", Private)!.GetValue(table)!;
            network.GameStateUpdated -= (EventHandler<GameStateUpdate>)Delegate.CreateDelegate(typeof(EventHandler<GameStateUpdate>), table,
                typeof(Tabletop).GetMethod("OnGameStateUpdated", Private)!);
            network.GameStateUpdated += (_, update) => deliver(update);
        }

        public static bool IsDone(Tabletop table)
            => ((SemaphoreSlim)typeof(Tabletop).GetField("_gameStateUpdateSemaphore", Private)!.GetValue(table)!).CurrentCount == 1;
    }

    /// <summary>Delivers the seat's queued updates one at a time while it runs, each until the table is done with it.</summary>
    private bool Pump(Seat seat)
    {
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
                return TwoPlayersInOneProcess.IsDone(seat.Table);
            });
        }
        if (any) _tree.StepUntil(() => false, 3); // fire-and-forget hints
        return any;
    }

    /// <summary>Lets updates arrive and delivers them, <paramref name="first"/>'s before <paramref name="last"/>'s, until none comes for 30 frames and 150 ms; <paramref name="last"/> stays signed in.</summary>
    private void Settle(Seat first, Seat last)
    {
        // 30 quiet frames and 150 ms, so an update that a busy machine delays is still waited for.
        var since = System.Diagnostics.Stopwatch.StartNew();
        for (var quiet = 0; quiet < 30 || since.ElapsedMilliseconds < 150; quiet++)
        {
            if (Pump(first) | Pump(last)) { quiet = 0; since.Restart(); }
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

    /// <summary>Presses on the piece (where it stands once hovered, as a hand card rises).</summary>
    private void Pick(Node2D piece)
    {
        Mouse(piece.GlobalPosition);
        Mouse(piece.GlobalPosition, true);
    }

    /// <summary>Moves the piece held to <paramref name="to"/> and releases it there.</summary>
    private void Drop(Vector2 to)
    {
        Mouse(to);
        Mouse(to, false);
        _tree.Animate();
        Mouse(Away);
    }

    private void Drag(Node2D piece, Vector2 to)
    {
        Pick(piece);
        Drop(to);
    }

    /// <summary>Drags the piece to a side of the one space offered for it.</summary>
    private void DragToTheOnlyOffer(Seat seat, Node2D piece, int x, int y, MinionOrientation side = Up)
    {
        Pick(piece);
        Assert.Equal([(x, y)], Offered(seat));
        Drop(At(x, y, side));
    }

    /// <summary>The board spaces offered as drop targets: card drop zones, and minion drop zones with a side open.</summary>
    private static (int, int)[] Offered(Seat seat) => [.. seat.Table.PlayArea.GetChildren().Where(z => !z.IsQueuedForDeletion())
        .Select(z => z is CardDropZone card ? card.BoardSpace
            : z is Gnostica.Client.Components.Minion.DropZoneScene zones && zones.GetChildren().OfType<MinionZone>().Any(d => d.CanDrop) ? zones.BoardSpace : null)
        .OfType<BoardSpace>().Select(s => (s.X, s.Y)).Order()];

    /// <summary>The activations the seat proposes for the card it plays.</summary>
    private void Proposed(Seat seat, params MinionActivation[] expected)
    {
        Assert.Empty(_tree.Errors);
        var action = seat.Table.ProposedAction.Action;
        Assert.Equal(expected, action.CardFromHand?.MinionActivations ?? action.CardFromBoard.MinionActivations);
    }

    /// <summary>A minion of the model, of the size its ordinal gives.</summary>
    private static Gnostica.Game.Minion Model(User owner, uint ordinal, MinionOrientation facing)
    {
        var minion = new Gnostica.Game.Minion { Id = new MinionIdentifier { OwnerId = owner.Id, Ordinal = ordinal }, Orientation = facing };
        minion.SetToNaturalSize();
        return minion;
    }

    /// <summary>An activation by Ann's first minion, on <paramref name="from"/> (else (0, 0)) facing <paramref name="facing"/>, completed by the test.</summary>
    private MinionActivation Act(MinionActionType type, MinionOrientation facing, int x, int y, System.Action<MinionActivation> with, (int X, int Y) from = default)
    {
        var activation = new MinionActivation { Type = type, Minion = Model(_ann, 1, facing), MinionBoardSpace = new() { X = from.X, Y = from.Y }, DestinationBoardSpace = new() { X = x, Y = y } };
        with(activation);
        return activation;
    }

    private static readonly MinionActivation Pause = new() { Type = MinionActionType.Continuation };

    private static Card HandCard(Seat seat, CardIdentifier id) => seat.Table.Hand.GetNode<Card>(id.ToString());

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

    /// <summary>
    /// The first minions: Ann has placed hers on <paramref name="annAt"/> (else (0, 0)) facing <paramref name="facing"/>,
    /// then Bob his on (1, 0) facing south, each where there was none (only a small minion may be placed); Ann's turn again.
    /// </summary>
    private (Seat Ann, Seat Bob) Opening(CardIdentifier[]? hand = null, CardIdentifier[]? square = null, MinionOrientation facing = Up, (int X, int Y) annAt = default, CardIdentifier[]? discard = null)
    {
        var (ann, bob) = Start(hand: hand, square: square, discard: discard);
        Settle(bob, ann);
        PlaceMinion(ann, annAt.X, annAt.Y, facing);
        EndTurn(ann, bob);
        Assert.Equal(("x 4", 14), (bob.Table.GetAllOtherPlayerPanels().Single().GetNode<Label>("%SmallMinionCount").Text, Stash(ann.Table).Count));
        Drive(bob);
        Assert.Equal(InteractionFlags.None, FromStash(bob, MinionSize.Medium).PermittedInteractions);
        Pick(FromStash(bob, MinionSize.Small));
        Assert.Equal(bob.Table.GameState.Board.Where(s => s.Minions.Count == 0).Select(s => (s.X, s.Y)).Order(), Offered(bob));
        Drop(At(1, 0, South));
        var placed = bob.Table.ProposedAction.Action.PlaceInitialMinion;
        Assert.Equal((1, 0, Model(_bob, 1, South).Id, South), (placed.BoardSpace.X, placed.BoardSpace.Y, placed.Minion.Id, placed.Minion.Orientation));
        EndTurn(bob, ann);
        Assert.Equal(Board(ann.Table), Board(bob.Table));
        Assert.True(ann.Table.Self.IsCurrentTurn);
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
        DragToTheOnlyOffer(ann, Piece(ann, _ann.Id), 0, 0, East);
        Assert.Equal(new ReorientMinionAction { BoardSpace = new() { X = 0, Y = 0 }, Minion = Model(_ann, 1, East) }, ann.Table.ProposedAction.Action.ReorientMinion);
        EndTurn(ann, bob);
        Assert.EndsWith(",Ann1East", Entry(Board(bob.Table), 0, 0));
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
    private string PlayCard(CardIdentifier[] hand, MinionOrientation facing, System.Action<Seat> play, CardIdentifier[]? square = null, (int X, int Y) annAt = default, CardIdentifier[]? discard = null)
    {
        var (ann, bob) = Opening(hand, square ?? Square, facing, annAt, discard);
        Drive(ann);
        play(ann);
        EndTurn(ann, bob);
        var server = AsTheServer(ann, bob);
        Assert.True(bob.Table.Self.IsCurrentTurn);
        return server;
    }

    /// <summary>
    /// Once Bob's table has played out what came: both tables show the server's board and discard pile, and
    /// Ann's hand as the server holds it (its count on Bob's table); returns the server's board.
    /// </summary>
    private string AsTheServer(Seat ann, Seat bob)
    {
        Settle(bob, ann);
        var server = Board(ServerState);
        Assert.Equal(server, Board(ann.Table));
        Assert.Equal(server, Board(bob.Table)); // the card Ann played, shown on Bob's table as it plays out
        foreach (var seat in _seats) Assert.Equal(ServerState.Discard.Select(c => c.Id), seat.Table.Discard.Cards.Select(c => c.Id));
        Assert.Equal(ServerState.Players.Single(p => p.Id == _ann.Id).Hand.Select(c => c.Id).Order(), Hand(ann.Table).Order());
        Assert.Equal($"x {Hand(ann.Table).Count}", bob.Table.GetAllOtherPlayerPanels().Single().GetNode<Label>("%HandSize").Text);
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
    public void TemperanceCreatesAOnePointCardFromHandThenASmallMinionWhereTheMinionPoints()
    {
        // Ann's minion on the top edge faces north, at the wasteland (1, -2).
        var board = PlayCard([A14Temperance, C05, C12], North, ann =>
        {
            FromHand(ann, A14Temperance);
            Assert.Equal(InteractionFlags.None, HandCard(ann, C12).PermittedInteractions);
            DragToTheOnlyOffer(ann, HandCard(ann, C05), 1, -2);
            Assert.Equal(InteractionFlags.None, FromStash(ann, MinionSize.Medium).PermittedInteractions);
            DragToTheOnlyOffer(ann, FromStash(ann, MinionSize.Small), 1, -2, South);
            Proposed(ann, Act(MinionActionType.Create, North, 1, -2, a => (a.TargetCard, a.CardSource) = (new() { Id = C05 }, CardSourceType.Hand), (1, -1)),
                Act(MinionActionType.Create, North, 1, -2, a => a.TargetMinion = Model(_ann, 2, South), (1, -1)));
        }, annAt: (1, -1));
        Assert.Equal("bs_1_-2:C05,Ann2South", Entry(board, 1, -2));
    }

    [Fact]
    public void StrengthGrowsTheCardPointedAtFromHandThenTheMinionItselfFromTheStash()
    {
        var board = PlayCard([A08Strength, G12, G03], North, ann =>
        {
            FromHand(ann, A08Strength);
            Assert.Equal(InteractionFlags.None, HandCard(ann, G03).PermittedInteractions); // no bigger than C03
            DragToTheOnlyOffer(ann, HandCard(ann, G12), 0, -1);
            Assert.Equal(InteractionFlags.None, FromStash(ann, MinionSize.Small).PermittedInteractions);
            DragToTheOnlyOffer(ann, FromStash(ann, MinionSize.Medium), 0, 0, North);
            Proposed(ann, Act(MinionActionType.Grow, North, 0, -1, a => (a.TargetCard, a.ReplacementCard, a.CardSource) = (new() { Id = C03 }, new() { Id = G12 }, CardSourceType.Hand)),
                Act(MinionActionType.Grow, North, 0, 0, a => (a.TargetMinion, a.ReplacementMinion) = (Model(_ann, 1, North), Model(_ann, 6, North))));
            Assert.Equal(G12, BoardCard(ann, 0, -1).CardId);
        }, [C04, C03, C07, C08, C02, C11, C09, C10, A10WheelOfFortune]);
        Assert.Equal(("bs_0_0:C02,Ann6North", "bs_0_-1:G12"), (Entry(board, 0, 0), Entry(board, 0, -1)));
    }

    [Fact]
    public void AShrinkCardFromHandDiscardsTheCardPointedAt()
    {
        var board = PlayCard([S05], West, ann =>
        {
            FromHand(ann, S05);
            Pick(BoardCard(ann, -1, 0));
            Assert.True(ann.Table.Discard.CanDrop);
            Drop(ann.Table.Discard.GlobalPosition);
            Proposed(ann, Act(MinionActionType.Shrink, West, -1, 0, a => (a.TargetCard, a.ReplacementCard) = (new() { Id = C03 }, new() { Id = CardIdentifier.Unspecified })));
        });
        Assert.Equal("bs_-1_0:-", Entry(board, -1, 0));
    }

    [Fact]
    public void AMoveCardFromHandSlidesTheCardPointedAtOntoTheWasteland()
    {
        var board = PlayCard([M05], West, ann => { FromHand(ann, M05); Drag(BoardCard(ann, -1, 0), At(-2, 0)); });
        Assert.Equal(("bs_-2_0:C03", "bs_-1_0:-"), (Entry(board, -2, 0), Entry(board, -1, 0)));
    }

    [Fact]
    public void TheDevilFromHandTurnsTheOpponentsMinionPointedAt()
    {
        var board = PlayCard([A15Devil], East, ann =>
        {
            FromHand(ann, A15Devil);
            DragToTheOnlyOffer(ann, Piece(ann, _bob.Id), 1, 0, West);
            Proposed(ann, Act(MinionActionType.Reorient, East, 1, 0, a => a.TargetMinion = Model(_bob, 1, West)));
        });
        Assert.EndsWith(",Bob1West", Entry(board, 1, 0));
    }

    [Fact]
    public void TheHierophantFromHandConvertsTheOpponentsMinionPointedAt()
    {
        var board = PlayCard([A05Hierophant], East, ann =>
        {
            FromHand(ann, A05Hierophant);
            Assert.Equal(InteractionFlags.None, FromStash(ann, MinionSize.Medium).PermittedInteractions); // of the same size as his
            DragToTheOnlyOffer(ann, FromStash(ann, MinionSize.Small), 1, 0, South);
            Proposed(ann, Act(MinionActionType.Convert, East, 1, 0, a => (a.TargetMinion, a.ReplacementMinion) = (Model(_bob, 1, South), Model(_ann, 2, South))));
        });
        Assert.Equal("bs_1_0:C11,Ann2South", Entry(board, 1, 0));
    }

    [Fact]
    public void TheHermitFromHandTeleportsTheMinionToASpaceWithoutMinions()
    {
        var board = PlayCard([A09Hermit], East, ann =>
        {
            FromHand(ann, A09Hermit);
            Pick(Piece(ann, _ann.Id));
            Assert.Equal(ann.Table.GameState.Board.Where(s => s.Minions.Count == 0).Select(s => (s.X, s.Y)).Order(), Offered(ann));
            Drop(At(-1, -1, North));
            Proposed(ann, Act(MinionActionType.Teleport, East, -1, -1, a => a.TargetMinion = Model(_ann, 1, North)));
        });
        Assert.Equal(("bs_-1_-1:C04,Ann1North", "bs_0_0:C02"), (Entry(board, -1, -1), Entry(board, 0, 0)));
    }

    [Fact]
    public void JudgementFromHandDrawsItselfFromTheDiscards()
    {
        PlayCard([A20Judgement], East, ann =>
        {
            FromHand(ann, A20Judgement);
            var offered = All(ann.Table.HudLayer).OfType<CardBrowser>().Single().GetNode<GridContainer>("%CardGrid").GetChildren().OfType<Control>().Single();
            Assert.Equal(A20Judgement, offered.GetChild<Card>(0).CardId); // the discard pile is empty but for the card played
            offered.EmitSignal(Control.SignalName.GuiInput, new Variant(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true }));
            _tree.Animate();
            Proposed(ann, new MinionActivation { Type = MinionActionType.DrawFromDiscards, Minion = Model(_ann, 1, East), MinionBoardSpace = new(), DrawFromDiscard = new() { Cards = { new Gnostica.Game.Card { Id = A20Judgement } } } });
        });
        Assert.Contains(A20Judgement, ServerState.Players.Single(p => p.Id == _ann.Id).Hand.Select(c => c.Id));
    }

    [Fact]
    public void TheTowerFromHandShrinksTheCardPointedAtIntoACardPressedInTheDiscardBrowser()
    {
        var board = PlayCard([A16Tower], East, ann =>
        {
            FromHand(ann, A16Tower);
            DragToTheOnlyOffer(ann, Piece(ann, _ann.Id), 0, 0, North); // her minion turns to C12
            Click(ann.Table.Discard);
            var browser = All(ann.Table.HudLayer).OfType<CardBrowser>().Single();
            var cards = browser.GetNode<GridContainer>("%CardGrid").GetChildren().Select(w => w.GetChild<Card>(0)).ToList();
            Assert.Equal([M05, G07], cards.Select(c => c.CardId));
            Pick(cards[0]); // at its own place in the grid, not under G07
            Assert.False(browser.GetNode<PanelContainer>("%PanelContainer").Visible); // the browser makes way for the drop
            Drop(BoardCard(ann, 0, -1).GlobalPosition);
            Proposed(ann, Act(MinionActionType.Reorient, East, 0, 0, a => a.TargetMinion = Model(_ann, 1, North)),
                Act(MinionActionType.Shrink, North, 0, -1, a => (a.TargetCard, a.ReplacementCard, a.CardSource) = (new() { Id = C12 }, new() { Id = M05 }, CardSourceType.Discard)));
            Assert.Equal([G07, C12], ann.Table.Discard.Cards.Select(c => c.Id));
        }, [C04, C12, C07, C03, C02, C11, C08, C09, A10WheelOfFortune], discard: [M05, G07]);
        Assert.Equal("bs_0_-1:M05", Entry(board, 0, -1));
    }

    [Fact]
    public void TheWorldFromHandUsesTheWheelOfFortuneOnTheBoard()
    {
        var board = PlayCard([A21World], East, ann =>
        {
            FromHand(ann, A21World);
            Assert.Equal(InteractionFlags.None, BoardCard(ann, 0, 0).PermittedInteractions); // no arcana
            Click(BoardCard(ann, 1, 1));
            Drag(FromStash(ann, MinionSize.Small), At(1, 0));
            var create = Act(MinionActionType.Create, East, 1, 0, a => a.TargetMinion = Model(_ann, 2, Up));
            Proposed(ann, new MinionActivation { Type = MinionActionType.UseBoardArcanaCard, InnerAction = new() { InnerCard = new() { Card = new() { Id = A10WheelOfFortune }, MinionActivations = { create } } } });
        });
        Assert.Contains(",Ann2Up", Entry(board, 1, 0));
    }

    [Fact]
    public void AMoveCardOnTheBoardUnderTheMinionSlidesTheCardPointedAt()
    {
        var board = PlayCard([C05], West, ann =>
        {
            Click(BoardCard(ann, 0, 0), new Vector2(8, 0)); // beside her own minion
            DragToTheOnlyOffer(ann, BoardCard(ann, -1, 0), -2, 0);
            var played = ann.Table.ProposedAction.Action.CardFromBoard;
            Assert.Equal((M03, 0, 0), (played.Card.Id, played.BoardSpace.X, played.BoardSpace.Y));
            Proposed(ann, Act(MinionActionType.Move, West, -2, 0, a => a.TargetCard = new() { Id = C03 }));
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
        var board = PlayCard([A00Fool], East, ann =>
        {
            FromHand(ann, A00Fool);
            foreach (var drawn in new[] { C05, C12 })
            {
                Click(ann.Table.Deck.TopCard);
                if (drawn == C05) Proposed(ann, new MinionActivation { Type = MinionActionType.UseDrawnCard, InnerAction = new() { InnerCard = new() { Card = new() { Id = CardIdentifier.Unspecified } } } }, Pause);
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
        PlayCard([A02HighPriestess], East, ann =>
        {
            FromHand(ann, A02HighPriestess);
            foreach (var round in new[] { 1, 2 })
            {
                discarded.Add(Hand(ann.Table)[0]);
                Drag(ann.Table.Hand.GetChildren().OfType<Card>().First(), ann.Table.Discard.GlobalPosition);
                Click(ann.Table.Deck.TopCard);
                if (round == 1) Proposed(ann, new MinionActivation { Type = MinionActionType.DiscardAndDraw, Minion = Model(_ann, 1, East), MinionBoardSpace = new() { X = 0, Y = 0 },
                    DiscardAndDraw = new() { Discards = { new Gnostica.Game.Card { Id = discarded[0] } }, DrawCount = 1 } });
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
        var board = PlayCard([A11Justice], East, ann =>
        {
            FromHand(ann, A11Justice);
            bobsHand.AddRange(ServerState.Players.Single(p => p.Id == _bob.Id).Hand.Select(c => c.Id));
            Assert.Equal(InteractionFlags.None, Piece(ann, _ann.Id).PermittedInteractions); // only his minion, which hers points at
            Click(Piece(ann, _bob.Id));
            Until(() => Activations(ann).Any()); // once the hands have flown
            Proposed(ann, Act(MinionActionType.TradeHands, East, 1, 0, a => a.TargetMinion = Model(_bob, 1, South)), Pause);
            Resume(ann);
            Assert.Equal(bobsHand.Order(), Hand(ann.Table).Order()); // shown to her as the server sends them
            ShrinkHisMinionAway(ann);
        });
        Assert.Equal(bobsHand.Order(), Hand(_seats[0].Table).Order());
        Assert.Equal("bs_1_0:C11", Entry(board, 1, 0));
    }

    /// <summary>Justice's second step: his minion shrinks away to his panel (a card shrinks only under her own minions).</summary>
    private void ShrinkHisMinionAway(Seat ann)
    {
        var shrunk = Piece(ann, _bob.Id);
        Mouse(shrunk.GlobalPosition);
        Mouse(shrunk.GlobalPosition, true);
        var panel = ann.Table.PlayArea.GetChildren().OfType<Gnostica.Client.Components.Minion.OtherPlayerDropZone>().Single();
        Mouse(panel.GlobalPosition);
        Mouse(panel.GlobalPosition, false);
        _tree.Animate();
    }

    [Fact]
    public void TheWorldFromHandUsesJusticeOnTheBoardToTradeHandsThenResumesToShrink()
    {
        var bobsHand = new List<CardIdentifier>();
        var board = PlayCard([A21World], East, ann =>
        {
            TheWorldTradesHands(ann, bobsHand); // then Justice's pause
            Resume(ann);
            AsTheServer(ann, _seats[1]);
            Assert.Equal([A21World], ann.Table.CardPlayZone.GetAllCards().Select(c => c.CardId)); // the World waits on Justice
            ShrinkHisMinionAway(ann);
        }, [.. Square[..^1], A11Justice]);
        TradedHands(bobsHand);
        Assert.Equal("bs_1_0:C11", Entry(board, 1, 0));
        Assert.Contains(A21World, ServerState.Discard.Select(c => c.Id));
    }

    [Fact]
    public void TheWorldFromHandUsesJusticeOnTheBoardToTradeHandsThenResumesToSkipTheShrink()
    {
        var bobsHand = new List<CardIdentifier>();
        PlayCard([A21World], East, ann =>
        {
            TheWorldTradesHands(ann, bobsHand);
            Resume(ann);
            _tree.Skip(ann.Table); // the shrink, offered as the step waiting
            Assert.False(ann.Table.GetNode<Button>("%EndTurnButton").Disabled);
        }, [.. Square[..^1], A11Justice]);
        TradedHands(bobsHand);
        Assert.Contains(A21World, ServerState.Discard.Select(c => c.Id));
    }

    [Fact]
    public void TheWorldFromHandUsesTheHangedManOnTheBoardToMoveThenTradeHands()
    {
        var bobsHand = new List<CardIdentifier>();
        PlayCard([A21World], East, ann => TheWorldTradesHands(ann, bobsHand,
            () => Drag(Piece(ann, _ann.Id), At(0, 0, East))), // her move step, to point at his minion
            [.. Square[..^1], A12HangedMan], annAt: (-1, 0));
        TradedHands(bobsHand);
    }

    /// <summary>
    /// Ann plays the World from the hand on the arcana on (1, 1), takes its first step (if given), then clicks Bob's
    /// minion to trade hands, noting his hand before it; returns once the hands have flown.
    /// </summary>
    private void TheWorldTradesHands(Seat ann, List<CardIdentifier> bobsHand, System.Action? firstStep = null)
    {
        FromHand(ann, A21World);
        bobsHand.AddRange(ServerState.Players.Single(p => p.Id == _bob.Id).Hand.Select(c => c.Id));
        Click(BoardCard(ann, 1, 1));
        firstStep?.Invoke();
        Click(Piece(ann, _bob.Id));
        Until(() => Activations(ann).Single().InnerAction.InnerCard.MinionActivations.Count == 2);
    }

    /// <summary>Ann holds Bob's hand, and Bob the hand the server gives him, counted on her table.</summary>
    private void TradedHands(List<CardIdentifier> bobsHand)
    {
        var (ann, bob) = (_seats[0], _seats[1]);
        Assert.Equal(bobsHand.Order(), Hand(ann.Table).Order());
        Assert.Equal(ServerState.Players.Single(p => p.Id == _bob.Id).Hand.Select(c => c.Id).Order(), Hand(bob.Table).Order());
        Assert.Equal($"x {Hand(bob.Table).Count}", ann.Table.GetAllOtherPlayerPanels().Single().GetNode<Label>("%HandSize").Text);
    }

    [Fact]
    public void TheWorldFromHandSkipsTheMoveOfTheHangedManOnTheBoardThenTradesHands()
    {
        var bobsHand = new List<CardIdentifier>();
        PlayCard([A21World], East, ann =>
        {
            TheWorldTradesHands(ann, bobsHand, () => _tree.Skip(ann.Table)); // her move step alone
            Assert.Equal(MinionActionType.Skip, Activations(ann).Single().InnerAction.InnerCard.MinionActivations[0].Type);
        }, [.. Square[..^1], A12HangedMan]);
        TradedHands(bobsHand);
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
            Move(loser, winner, () => Click(All(winner.Table.AuctionPanel).OfType<Card>().First(c => c.PermittedInteractions.HasFlag(InteractionFlags.Click))));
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
    public void UndoPutsTheCardPlayedTheBoardAndTheStashBackAndTheTurnCanBeTakenAgain()
    {
        var (ann, bob) = Opening([C05], Square, East);
        Drive(ann);
        var (board, hand) = (Board(ann.Table), Hand(ann.Table));
        void Play()
        {
            FromHand(ann, C05);
            Drag(FromStash(ann, MinionSize.Small), At(1, 0));
        }
        Play();
        Assert.NotEqual(board, Board(ann.Table));
        ann.Table.GetNode<Button>("%UndoButton").EmitSignal(BaseButton.SignalName.Pressed);
        _tree.Animate();
        Assert.Empty(_tree.Errors);
        Assert.Null(ann.Table.ProposedAction.Action);
        Assert.Equal(board, Board(ann.Table));
        Assert.Equal(hand, Hand(ann.Table));
        Assert.Equal(14, Stash(ann.Table).Count);
        Assert.Empty(ann.Table.CardPlayZone.GetAllCards());
        Assert.Equal(InteractionFlags.Drag, HandCard(ann, C05).PermittedInteractions);
        Play();
        EndTurn(ann, bob);
        Assert.Equal(Board(ann.Table), Board(bob.Table));
        Assert.Contains(",Ann2Up", Board(bob.Table));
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
        Assert.Contains("It is not your turn.\nIt is Ann's turn.", bob.Hints);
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
        HistoryKey();
        Assert.False(ann.Table.GetNode<ActionHistoryPanel>("%ActionHistoryPanel").Visible);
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
