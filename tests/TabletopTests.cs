/*
 * Tests for the tabletop screen that feed it protobuf game state updates and check what it shows.
 * Each test builds a GameState with NewPlayer, Space and MainState. It hands the state to Full or
 * Partial, which serialise it through Deliver into the table's HandleGameStateUpdate. Deliver then
 * runs the animations, recording which cards flew over the HUD and where minions passed or landed.
 * The tests compare the board nodes, the hand, the stash, the other players' panels and those
 * recordings with the state sent. BobActs is the shared check after each of Bob's moves: the table
 * must match the new state and log no errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Gnostica.Client;
using Gnostica.Client.Components;
using Gnostica.Client.Screens.Tabletop;
using Gnostica.Game;
using Gnostica.Game.Hub;
using Godot;
using Google.Protobuf;
using Xunit;
using Action = Gnostica.Game.Action;
using Card = Gnostica.Client.Components.Card.Card;
using Id = Gnostica.Game.CardIdentifier;
using DropZone = Gnostica.Client.Components.Minion.DropZone;
using Minion = Gnostica.Client.Components.Minion.Minion;
using Facing = Gnostica.Game.MinionOrientation;

namespace Gnostica.Tests;
using Game = Gnostica.Game.Game;

/// <summary>The tabletop fed crafted game state updates the way the network path delivers them (deferred, as bytes).</summary>
[Collection("Engine")]
public sealed class TabletopTests : CraftedTableTests
{
    /// <summary>
    /// Builds a card message that carries only its identifier; Id.Unspecified stands for a card
    /// hidden from this client.
    /// </summary>
    private static Gnostica.Game.Card C(Id id) => new() { Id = id };

    /// <summary>
    /// Builds a connected player whose stash holds every piece from ordinals 1 to 15 except those
    /// listed in onBoard. Those ordinals are expected to be on board spaces given separately.
    /// </summary>
    private static Player NewPlayer(string id, PlayerColor color, PlayerFaction faction, bool turn, Id[] hand, params uint[] onBoard)
    {
        // The display name is the id in upper case, which is why Bob's panel is expected to read
        // "BOB".
        var player = new Player { Id = id, Name = id.ToUpperInvariant(), Color = color, Faction = faction, IsCurrentTurn = turn, IsConnected = true };
        player.Hand.Add(hand.Select(C));
        // Example: onBoard = [1] leaves ordinals 2 to 15 in the stash, so 14 pieces.
        player.Stash.Add(Enumerable.Range(1, 15).Where(o => !onBoard.Contains((uint)o)).Select(o => Piece(id, (uint)o)));
        return player;
    }

    /// <summary>
    /// A null card makes the space a wasteland, which Board() renders as "-".
    /// </summary>
    private static BoardSpace Space(int x, int y, Id? card, params Gnostica.Game.Minion[] minions)
    {
        var space = new BoardSpace { X = x, Y = y, Card = card is { } id ? C(id) : null };
        space.Minions.Add(minions);
        return space;
    }

    /// <summary>The cards seen flying across the HUD layer during the last update, in order.</summary>
    private readonly List<Id> _flown = [];

    /// <summary>Where each minion seen flying across the HUD layer during the last update was last seen, by owner and ordinal.</summary>
    private readonly Dictionary<string, Vector2> _minionsFlown = [];

    /// <summary>Where each minion on a board space during the last update was first seen there, by owner and ordinal.</summary>
    private readonly Dictionary<string, Vector2> _minionsLanded = [];

    /// <summary>
    /// Clears the three recordings before sending, so each one describes only this update.
    /// </summary>
    private void Deliver(GameStateUpdate update)
    {
        _flown.Clear();
        _minionsFlown.Clear();
        _minionsLanded.Clear();
        // The update goes through Godot's Call by method name as a byte array, so it is decoded as
        // it would be from the network.
        _table.Call("HandleGameStateUpdate", update.ToByteArray());
        _tree.Animate(() =>
        {
            // The Contains filter records each identifier once, however many times it is sampled.
            // Two hidden draws both carry Unspecified, so they show up as a single Unspecified
            // entry.
            _flown.AddRange(_table.HudLayer.GetChildren().OfType<Card>().Select(c => c.CardId).Where(id => !_flown.Contains(id)));
            // The key joins the owner id and the ordinal, for example "cat" and 1 give "cat1".
            // Each sample overwrites the entry, so the dictionary ends with the last position
            // seen.
            foreach (var minion in _table.HudLayer.GetChildren().OfType<Minion>()) _minionsFlown[minion.OwnerId + minion.Ordinal] = minion.Position;
            // TryAdd keeps the first position a minion had on a board space, unlike the flying
            // map, which keeps the last.
            foreach (var minion in BoardNodes().SelectMany(n => n.GetChildren().OfType<Minion>())) _minionsLanded.TryAdd(minion.OwnerId + minion.Ordinal, minion.Position);
        });
    }

    /// <summary>
    /// A full state with a game length, the kind of update that builds the table.
    /// </summary>
    private void Full(GameState state) => Deliver(new GameStateUpdate { GameLength = GameLength.Short, FullState = new FullGameState { State = state } });

    /// <summary>
    /// With no actor the cause is credited to the system, as phase changes and shuffles are.
    /// Otherwise it is credited to a player message that carries only the id.
    /// </summary>
    private void Partial(GameState state, Action cause, string? actor = null) => Deliver(new GameStateUpdate
    {
        PartialState = new PartialGameState
        {
            State = state,
            Cause = actor == null ? new PlayerAction { System = new SystemActor(), Action = cause } : new PlayerAction { Player = new Player { Id = actor }, Action = cause },
        },
    });

    /// <summary>Each board node by name: its card (or "-" for a wasteland) and its minions as owner+ordinal+orientation.</summary>
    private string Board() => string.Join(" ", BoardNodes()
        .OrderBy(n => n.Name.ToString()).Select(n => $"{n.Name}:{(n as Card)?.CardId.ToString() ?? "-"}"
            + string.Concat(n.GetChildren().OfType<Minion>().OrderBy(m => m.Ordinal).Select(m => $",{m.OwnerId}{m.Ordinal}{m.Orientation}"))));

    /// <summary>
    /// Board space nodes are the play area children whose names start with "bs_". Board() sorts
    /// them by name, so "bs_0_1" comes before "bs_1_0".
    /// </summary>
    private IEnumerable<Node> BoardNodes() => _table.PlayArea.GetChildren().Where(n => n.Name.ToString().StartsWith("bs_"));

    /// <summary>
    /// The identifiers of my hand cards in child order, joined by commas, for example
    /// "C01,G02,S05".
    /// </summary>
    private string HandCards() => string.Join(",", _table.Hand.GetChildren().OfType<Card>().Select(c => c.CardId));

    /// <summary>
    /// The panel for the other player with id "bob".
    /// </summary>
    private OtherPlayer Bob => _table.GetOtherPlayerPanel("bob");

    /// <summary>
    /// The "%" prefix asks Godot for a node by its unique name within the scene.
    /// </summary>
    private static string Text(Node node, string name) => node.GetNode<Label>("%" + name).Text;

    [Fact]
    public void LoadingOverlayStaysUntilTheFirstFullStateWhichBuildsTheTableAndAdvancingThePhaseSwitchesHandler()
    {
        // A partial state that arrives before any full state must not dismiss the loading overlay.
        Partial(new GameState { Phase = GamePhase.Setup }, new Action { ShuffleDrawPile = new ShuffleDrawPileAction() });
        Assert.NotNull(_table.GetNodeOrNull<CanvasLayer>("%GameLoadingOverlay"));

        var state = new GameState
        {
            Phase = GamePhase.Setup,
            Players =
            {
                NewPlayer("bob", PlayerColor.Blue, PlayerFaction.Moons, false, [Id.C03, Id.M04]),
                NewPlayer("me", PlayerColor.Orange, PlayerFaction.Hearts, true, [Id.C01, Id.G02, Id.S05]),
            },
            Board = { Space(0, 0, Id.A01Magician), Space(1, 0, Id.C07), Space(0, 1, null) },
            Deck = { C(Id.M09), C(Id.S08), C(Id.G11) },
            Discard = { C(Id.C02), C(Id.A19Sun) },
        };
        // The first full state builds the table and removes the overlay.
        Full(state);
        Assert.Null(_table.GetNodeOrNull<CanvasLayer>("%GameLoadingOverlay"));
        // Space (0,1) has no card, so it shows as "-".
        Assert.Equal("bs_0_0:A01Magician bs_0_1:- bs_1_0:C07", Board());
        Assert.Equal("C01,G02,S05", HandCards());
        // Counts my stash minions by size; all 15 of my pieces are off the board here.
        Assert.Equal("Small5 Medium5 Large5", string.Join(" ", _table.Stash.GetChildren().OfType<Minion>().GroupBy(m => m.Size).Select(g => $"{g.Key}{g.Count()}")));
        // The deck keeps the message's order, so the first listed card, M09, is on top.
        Assert.Equal((3, Id.M09), (_table.Deck.Cards.Count, _table.Deck.TopCard.CardId));
        // The last discard child is the top of the pile: A19Sun, the last one sent.
        Assert.Equal(Id.A19Sun, _table.Discard.Node.GetChildren().OfType<Card>().Last().CardId);
        // Only other players get panels; "me" has none.
        Assert.Equal(["bob"], _table.GetAllOtherPlayerPanels().Select(p => p.Name.ToString()));
        // Bob has two cards in hand and five large minions in his stash.
        Assert.Equal(("BOB", "x 2", "x 5"), (Text(Bob, "Name"), Text(Bob, "HandSize"), Text(Bob, "LargeMinionCount")));
        // Setup: no card play panel, and the stash is not offered yet.
        Assert.False(_table.CardPlayPanel.Visible);
        // During Setup no stash minion allows any interaction.
        Assert.All(_table.Stash.GetChildren().OfType<Minion>(), m => Assert.Equal(InteractionFlags.None, m.PermittedInteractions));

        // A phase change is a system action, so no actor is passed.
        Partial(new GameState { Phase = GamePhase.Main }, new Action { AdvanceGamePhase = new AdvanceGamePhaseAction { Phase = GamePhase.Main } });
        // Main, and my first turn: the card play panel shows and only my small minions may be dragged out to place one.
        Assert.True(_table.CardPlayPanel.Visible);
        Assert.Equal("Small Drag, Medium None, Large None", string.Join(", ", _table.Stash.GetChildren().OfType<Minion>()
            .GroupBy(m => m.Size).Select(g => $"{g.Key} {string.Join("/", g.Select(m => m.PermittedInteractions).Distinct())}")));
        Assert.Empty(_tree.Errors);
    }

    [Fact]
    public void AnotherPlayersTradeHandsWithMeGivesMeHisHandWithoutTheCardHePlayed()
    {
        // Bob's minion faces south from (0,-1), which points it at my minion on (0,0).
        var bobSouth = Piece("bob", 1, Facing.South);
        BoardSpace[] board = [Space(0, 0, Id.A01Magician, Piece("me", 1)), Space(0, -1, Id.C07, bobSouth)];
        Full(MainState([Id.Unspecified, Id.Unspecified, Id.Unspecified], board, 1)); // Justice and two more, hidden from me

        // Justice: Bob's minion trades hands with the owner of the minion it points at, then pauses.
        var traded = MainState([Id.Unspecified, Id.Unspecified], board, 1);
        // Players[0] is "me" in MainState, so this sets my hand after the trade.
        traded.Players[0].Hand.Clear();
        traded.Players[0].Hand.Add([C(Id.C04), C(Id.M04)]);
        // The Continuation activation after the trade is the pause. BobActs then waits for the
        // traded cards to reach my hand and checks the counts.
        BobActs(traded, new Action { CardFromHand = new ActivateCardFromHandAction { Card = C(Id.A11Justice), MinionActivations =
        {
            new MinionActivation { Type = MinionActionType.TradeHands, Minion = bobSouth, MinionBoardSpace = At(0, -1), TargetMinion = Piece("me", 1), DestinationBoardSpace = At(0, 0) },
            new MinionActivation { Type = MinionActionType.Continuation },
        } } });
    }

    [Fact]
    public void AnotherPlayersTradeHandsWithMeFromTheBoardGivesMeHisWholeHand()
    {
        var bobSouth = Piece("bob", 1, Facing.South);
        // Here Justice is the card on Bob's space and is activated from the board, so his hand is
        // not reduced by a played card.
        BoardSpace[] board = [Space(0, 0, Id.A01Magician, Piece("me", 1)), Space(0, -1, Id.A11Justice, bobSouth)];
        Full(MainState([Id.Unspecified, Id.Unspecified], board, 1));

        // Justice on the board was never in Bob's hand, so both his hidden cards come to me.
        var traded = MainState([Id.Unspecified, Id.Unspecified], board, 1);
        // My hand after the trade holds Bob's two cards, and Bob keeps two hidden cards.
        traded.Players[0].Hand.Clear();
        traded.Players[0].Hand.Add([C(Id.C04), C(Id.M04)]);
        // A single trade activation, with no Continuation after it.
        BobActs(traded, new Action { CardFromBoard = new ActivateCardFromBoardAction { Card = C(Id.A11Justice), MinionActivations =
        {
            new MinionActivation { Type = MinionActionType.TradeHands, Minion = bobSouth, MinionBoardSpace = At(0, -1), TargetMinion = Piece("me", 1), DestinationBoardSpace = At(0, 0) },
        } } });
    }

    [Fact]
    public void ANewTableLoadsAfterTheLastWasLeftInTheMiddleOfAnAnimation()
    {
        // Bob starts with no minion on the board, and (1,1) is a wasteland.
        var board = new[] { Space(0, 0, Id.A01Magician, Piece("me", 1)), Space(1, 0, Id.C07), Space(1, 1, null) };
        Full(MainState([Id.C03], board));
        var placed = MainState([Id.C03], [board[0], Space(1, 0, Id.C07, Piece("bob", 1)), board[2]], 1);
        var place = new PlayerAction { Player = new Player { Id = "bob" }, Action = new Action { PlaceInitialMinion = new PlaceInitialMinionAction { BoardSpace = At(1, 0), Minion = Piece("bob", 1) } } };
        // Calls the table directly rather than through Deliver, so no animation is stepped to its
        // end.
        _table.Call("HandleGameStateUpdate", new GameStateUpdate { PartialState = new PartialGameState { State = placed, Cause = place } }.ToByteArray());
        // Steps until a processed tween still has loops left, meaning Bob's placement animation is
        // in flight.
        _tree.StepUntil(() => _tree.GetProcessedTweens().Any(t => t.GetLoopsLeft() > 0)); // Bob's minion on its way
        _table.QueueFree(); // the player leaves, as Main frees the table

        // A fresh tabletop from the scene file, wired to the same game reference as the table
        // being left.
        var next = ResourceLoader.Load<PackedScene>("res://scenes/screens/tabletop/tabletop.tscn").Instantiate<Tabletop>();
        next.GameReference = _table.GameReference;
        _tree.Root.AddChild(next);
        // This full state omits the game length, unlike Full.
        next.Call("HandleGameStateUpdate", new GameStateUpdate { FullState = new FullGameState { State = MainState([Id.C03], board) } }.ToByteArray());
        // The overlay disappearing shows that the new table processed its full state even though
        // the old one was freed mid-animation.
        Assert.True(_tree.StepUntil(() => next.GetNodeOrNull<CanvasLayer>("%GameLoadingOverlay") == null));
        // Freed at once, since the test base only knows the first table.
        next.Free();
    }

    /// <summary>The main phase on Bob's turn: me with minion 1 on the Magician, Bob with the hand and the minions on the board given.</summary>
    private static GameState MainState(Id[] bobHand, BoardSpace[] board, params uint[] bobOnBoard) => new()
    {
        Phase = GamePhase.Main,
        Players =
        {
            NewPlayer("me", PlayerColor.Orange, PlayerFaction.Hearts, false, [Id.C01, Id.G05], 1),
            NewPlayer("bob", PlayerColor.Blue, PlayerFaction.Moons, true, bobHand, bobOnBoard),
        },
        Board = { board },
        Deck = { C(Id.M09), C(Id.S08), C(Id.G11) },
        Discard = { C(Id.C02) },
    };

    /// <summary>Bob acts; then the board nodes, my hand and stash, Bob's counts and the discard top show the new state.</summary>
    private void BobActs(GameState after, Action action)
    {
        // Bob's action arrives as a partial update credited to him.
        Partial(after, action, "bob");
        var expected = string.Join(" ", after.Board.OrderBy(bs => bs.GetNodeName()).Select(bs => $"{bs.GetNodeName()}:{bs.Card?.Id.ToString() ?? "-"}"
            + string.Concat(bs.Minions.OrderBy(m => m.Id.Ordinal).Select(m => $",{m.Id.OwnerId}{m.Id.Ordinal}{m.Orientation}"))));
        Assert.Equal(expected, Board());
        var me = after.Players.First(p => p.Id == "me");
        // Waits up to 2000 steps for my hand to match the state. The result is not asserted here,
        // but the count check on the next lines fails if the cards never arrive.
        _tree.StepUntil(() => HandCards() == string.Join(",", me.Hand.Select(c => c.Id)), 2000); // traded cards fly one by one, each on its own timer
        var bob = after.Players.First(p => p.Id == "bob");
        Assert.Equal((me.Hand.Count, me.Stash.Count), (_table.Hand.GetChildren().OfType<Card>().Count(), _table.Stash.GetChildren().OfType<Minion>().Count()));
        // Bob's panel shows his hand size and his count of small stash minions, both prefixed with
        // "x ".
        Assert.Equal(($"x {bob.Hand.Count}", $"x {bob.Stash.Count(m => m.Size == MinionSize.Small)}"), (Text(Bob, "HandSize"), Text(Bob, "SmallMinionCount")));
        // The deck count and the top discard must match the state sent.
        Assert.Equal((after.Deck.Count, after.Discard.Last().Id), (_table.Deck.Cards.Count, _table.Discard.Node.GetChildren().OfType<Card>().Last().CardId));
        Assert.Empty(_tree.Errors);
    }

    /// <summary>
    /// A space holding only coordinates, used to name a space inside an action.
    /// </summary>
    private static BoardSpace At(int x, int y) => new() { X = x, Y = y };

    [Fact]
    public void AnotherPlayersPlacementReorientationAndDiscardAndDrawAreAnimatedOntoTheTable()
    {
        // Bob begins with no minion on the board, so his stash is full.
        Full(MainState([Id.C03, Id.M04], [Space(0, 0, Id.A01Magician, Piece("me", 1)), Space(1, 0, Id.C07), Space(1, 1, null)]));

        var placed = MainState([Id.C03, Id.M04], [Space(0, 0, Id.A01Magician, Piece("me", 1)), Space(1, 0, Id.C07, Piece("bob", 1, Facing.East)), Space(1, 1, null)], 1);
        // Placing Bob's minion 1 on C07 facing east; his stash loses ordinal 1 through the
        // bobOnBoard argument.
        BobActs(placed, new Action { PlaceInitialMinion = new PlaceInitialMinionAction { BoardSpace = At(1, 0), Minion = Piece("bob", 1, Facing.East) } });

        var turned = MainState([Id.C03, Id.M04], [Space(0, 0, Id.A01Magician, Piece("me", 1)), Space(1, 0, Id.C07, Piece("bob", 1, Facing.South)), Space(1, 1, null)], 1);
        // Only the facing changes, from east to south.
        BobActs(turned, new Action { ReorientMinion = new ReorientMinionAction { BoardSpace = At(1, 0), Minion = Piece("bob", 1, Facing.South) } });

        // Bob's hand is M04 plus two hidden draws. Two cards leave the deck and C03 goes onto the
        // discard pile.
        var drawn = MainState([Id.M04, Id.Unspecified, Id.Unspecified], [.. turned.Board], 1);
        drawn.Deck.RemoveAt(0);
        drawn.Deck.RemoveAt(0);
        drawn.Discard.Add(C(Id.C03));
        BobActs(drawn, new Action { DiscardAndDraw = new DiscardAndDrawAction { Discards = { C(Id.C03) }, DrawCount = 2 } });
        // The discard flew from Bob's panel and the (hidden) draws flew to it.
        Assert.Equal([Id.C03, Id.Unspecified], _flown);
    }

    [Fact]
    public void AnotherPlayersCardFromHandWithAMoveAndACreateIsAnimatedOntoTheTable()
    {
        var bobSouth = Piece("bob", 1, Facing.South);
        // Bob's minion 1 faces south from (1,0), toward the wasteland at (1,1).
        Full(MainState([Id.A06Lovers, Id.C04, Id.M04, Id.C01], [Space(0, 0, Id.A01Magician, Piece("me", 1)), Space(1, 0, Id.C07, bobSouth), Space(0, 1, null), Space(1, 1, null)], 1));

        // Lovers: Bob's minion moves itself south and turns west, then creates C04 from hand on the wasteland it now points at.
        var bobWest = Piece("bob", 1, Facing.West);
        // After the move the minion sits on (1,1) facing west, toward (0,1), which now holds C04.
        // Lovers and C04 have left his hand.
        var after = MainState([Id.M04, Id.C01], [Space(0, 0, Id.A01Magician, Piece("me", 1)), Space(1, 0, Id.C07), Space(0, 1, Id.C04), Space(1, 1, null, bobWest)], 1);
        after.Discard.Add(C(Id.A06Lovers));
        BobActs(after, new Action
        {
            CardFromHand = new ActivateCardFromHandAction
            {
                Card = C(Id.A06Lovers),
                MinionActivations =
                {
                    new MinionActivation { Type = MinionActionType.Move, Minion = bobSouth, MinionBoardSpace = At(1, 0), TargetMinion = bobWest, DestinationBoardSpace = At(1, 1) },
                    new MinionActivation { Type = MinionActionType.Create, Minion = bobWest, MinionBoardSpace = At(1, 1), TargetCard = C(Id.C04), DestinationBoardSpace = At(0, 1), CardSource = CardSourceType.Hand },
                },
            },
        });
        // Lovers flew as the played card and C04 flew as the created card, in that order.
        Assert.Equal([Id.A06Lovers, Id.C04], _flown);
        // Once the action completes, no card is left in the card play zone.
        Assert.Empty(_table.CardPlayZone.GetAllCards());

        // A second card: C01 creates Bob's minion 2 from his stash on C04.
        var bob2 = Piece("bob", 2);
        // Bob now has ordinals 1 and 2 on the board, so both are missing from his stash.
        var second = MainState([Id.M04], [Space(0, 0, Id.A01Magician, Piece("me", 1)), Space(1, 0, Id.C07), Space(0, 1, Id.C04, bob2), Space(1, 1, null, bobWest)], 1, 2);
        second.Discard.Add([C(Id.A06Lovers), C(Id.C01)]);
        BobActs(second, new Action { CardFromHand = new ActivateCardFromHandAction { Card = C(Id.C01), MinionActivations = {
            new MinionActivation { Type = MinionActionType.Create, Minion = bobWest, MinionBoardSpace = At(1, 1), TargetMinion = bob2, DestinationBoardSpace = At(0, 1) } } } });
        // Only the played C01 flies across the HUD. Minion 2 comes from the stash, not as a card.
        Assert.Equal([Id.C01], _flown);
    }

    [Fact]
    public void AnotherPlayersShrinkSendsAThirdPlayersMinionToItsOwnersPanel()
    {
        var bobSouth = Piece("bob", 1, Facing.South);
        // Cat's minion 1 sits on C04 at (1,1), the space Bob's south-facing minion points at.
        BoardSpace[] board = [Space(0, 0, Id.A01Magician, Piece("me", 1)), Space(1, 0, Id.C07, bobSouth), Space(1, 1, Id.C04, Piece("cat", 1))];
        var state = MainState([Id.S05, Id.C03], board, 1);
        // A third player, so Cat gets her own panel next to Bob's.
        state.Players.Add(NewPlayer("cat", PlayerColor.Teal, PlayerFaction.Pins, false, [Id.C05], 1));
        Full(state);
        var cat = _table.GetOtherPlayerPanel("cat");

        // S05: Bob's minion shrinks Cat's small minion it points at away, back to her stash.
        var after = MainState([Id.C03], [board[0], board[1], Space(1, 1, Id.C04)], 1);
        // Cat is rebuilt with no ordinals on the board, which puts her minion 1 back into her
        // stash.
        after.Players.Add(NewPlayer("cat", PlayerColor.Teal, PlayerFaction.Pins, false, [Id.C05]));
        after.Discard.Add(C(Id.S05));
        var shrink = new MinionActivation { Type = MinionActionType.Shrink, Minion = bobSouth, MinionBoardSpace = At(1, 0), TargetMinion = Piece("cat", 1), DestinationBoardSpace = At(1, 1) };
        BobActs(after, new Action { CardFromHand = new ActivateCardFromHandAction { Card = C(Id.S05), MinionActivations = { shrink } } });
        // The last position where Cat's minion was seen flying is the small-minion icon on her
        // panel.
        Assert.Equal(cat.GetMinionIconGlobalPosition(MinionSize.Small), _minionsFlown["cat1"]);
    }

    [Fact]
    public void AnotherPlayersConversionOfMyMinionLandsHisInTheSlotOfItsOwnFacing()
    {
        var bobWest = Piece("bob", 1, Facing.West);
        BoardSpace[] board = [Space(0, 0, Id.A01Magician, Piece("me", 1)), Space(1, 0, Id.C07, bobWest)];
        Full(MainState([Id.A05Hierophant, Id.C03], board, 1));

        // The Hierophant: Bob's minion converts my small minion into his small minion 2, dropped facing west.
        var after = MainState([Id.C03], [Space(0, 0, Id.A01Magician, Piece("bob", 2, Facing.West)), board[1]], 1, 2);
        after.Players[0] = NewPlayer("me", PlayerColor.Orange, PlayerFaction.Hearts, false, [Id.C01, Id.G05]);
        after.Discard.Add(C(Id.A05Hierophant));
        BobActs(after, new Action { CardFromHand = new ActivateCardFromHandAction { Card = C(Id.A05Hierophant), MinionActivations = {
            new MinionActivation { Type = MinionActionType.Convert, Minion = bobWest, MinionBoardSpace = At(1, 0), TargetMinion = Piece("me", 1), ReplacementMinion = Piece("bob", 2, Facing.West), DestinationBoardSpace = At(0, 0) } } } });
        // Bob's minion 2 first appears on the space at the drop zone slot for a west facing.
        Assert.Equal(DropZone.PositionForOrientation[Facing.West], _minionsLanded["bob2"]);
    }

    [Fact]
    public void AnotherPlayersCardCreatedFromTheTopOfTheDeckTakesMinionsLikeAnyBoardCard()
    {
        var bobSouth = Piece("bob", 1, Facing.South);
        Full(MainState([Id.A10WheelOfFortune, Id.C01], [Space(0, 0, Id.A01Magician, Piece("me", 1)), Space(1, 0, Id.C07, bobSouth), Space(1, 1, null)], 1));

        // The Wheel of Fortune: Bob's minion creates the top card of the deck (M09) on the wasteland it points at.
        var created = MainState([Id.C01], [Space(0, 0, Id.A01Magician, Piece("me", 1)), Space(1, 0, Id.C07, bobSouth), Space(1, 1, Id.M09)], 1);
        created.Deck.RemoveAt(0);
        created.Discard.Add(C(Id.A10WheelOfFortune));
        BobActs(created, new Action { CardFromHand = new ActivateCardFromHandAction { Card = C(Id.A10WheelOfFortune), MinionActivations = {
            new MinionActivation { Type = MinionActionType.Create, Minion = bobSouth, MinionBoardSpace = At(1, 0), TargetCard = C(Id.M09), DestinationBoardSpace = At(1, 1), CardSource = CardSourceType.TopDeck } } } });

        // C01: his minion 2 from the stash on that card.
        var bob2 = Piece("bob", 2);
        // Bob's hand is empty after playing both cards, and minion 2 stands on the created M09.
        var second = MainState([], [Space(0, 0, Id.A01Magician, Piece("me", 1)), Space(1, 0, Id.C07, bobSouth), Space(1, 1, Id.M09, bob2)], 1, 2);
        second.Deck.RemoveAt(0);
        second.Discard.Add([C(Id.A10WheelOfFortune), C(Id.C01)]);
        BobActs(second, new Action { CardFromHand = new ActivateCardFromHandAction { Card = C(Id.C01), MinionActivations = {
            new MinionActivation { Type = MinionActionType.Create, Minion = bobSouth, MinionBoardSpace = At(1, 0), TargetMinion = bob2, DestinationBoardSpace = At(1, 1) } } } });
    }

    [Fact]
    public void AForcedFullStateReplacesTheTable()
    {
        Full(MainState([Id.C03, Id.M04], [Space(0, 0, Id.A01Magician, Piece("me", 1)), Space(1, 0, Id.C07)]));

        // Compared with the earlier state, Bob now has minion 1 facing west on C07, and a new
        // space (1,1) holds G11.
        var forced = MainState([Id.M04], [Space(0, 0, Id.A01Magician, Piece("me", 1)), Space(1, 0, Id.C07, Piece("bob", 1, Facing.West)), Space(1, 1, Id.G11)], 1);
        forced.Players[0].Hand.Add(C(Id.S08));
        // Bob's Fool has drawn, and the drawn card is not known yet.
        forced.InProgressAction = new PlayerAction { Player = new Player { Id = "bob" }, Action = new Action { CardFromHand = new ActivateCardFromHandAction {
            Card = C(Id.A00Fool), MinionActivations = { new MinionActivation { Type = MinionActionType.UseDrawnCard } } } } };
        // Sent through Deliver directly, since neither Full nor Partial builds a forced full
        // state.
        Deliver(new GameStateUpdate { GameLength = GameLength.Short, ForcedFullState = new ForcedFullGameState { State = forced } });

        Assert.Equal("bs_0_0:A01Magician,me1Up bs_1_0:C07,bob1West bs_1_1:G11", Board());
        Assert.Equal(("C01,G05,S08", "x 1"), (HandCards(), Text(Bob, "HandSize")));
        // The in-progress Fool shows in the card play zone while the action waits for its drawn
        // card.
        Assert.Equal([Id.A00Fool], _table.CardPlayZone.GetAllCards().Select(c => c.CardId));
        Assert.Empty(_tree.Errors);
    }
}
