/*
 * Runs two lobby screens for one game, the owner's and the second player's, in the same tree and
 * checks what each shows as the other acts. The constructor creates the game and seats both users
 * at the hub. Enter builds one user's lobby and waits for its first state, and Dispose frees every
 * lobby built. Each SignIn and Enter changes the signed-in user, so a test logs the owner in again
 * before doing anything as the owner.
 */
using System.Collections.Generic;
using System.Linq;
using Gnostica.Client;
using Gnostica.Client.Networking;
using Gnostica.Client.Screens.Lobby;
using Gnostica.Game;
using Gnostica.Game.Hub;
using Gnostica.Server;
using Godot;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Gnostica.Tests;
using Game = Gnostica.Game.Game;

/// <summary>The lobby of Ann's game, with Bob, against the stand-in server; both players' lobbies run in one tree.</summary>
[Collection("Engine")]
public sealed class LobbyTests : StandInServerTests
{
    private const string Connected = "res://assets/ui_icons/connected.svg";
    private const string Disconnected = "res://assets/ui_icons/disconnected.svg";
    /// <summary>
    /// Every lobby Enter builds, so Dispose can free each one.
    /// </summary>
    private readonly List<Lobby> _lobbies = [];
    private readonly User _ann;
    private readonly User _bob;
    private readonly GameReference _game;

    /// <summary>Ann creates a game and Bob joins it at the hub.</summary>
    public LobbyTests()
    {
        // Order matters: the game is created while _ann is signed in, making _ann its owner, and
        // it is joined only after _bob signs in.
        _ann = SignIn("Ann");
        _game = CreateAtHub("Ann's game", "", 3);
        _bob = SignIn("Bob");
        JoinAtHub(_game);
    }

    /// <summary>Frees the lobbies, as Main does, which ends their streams.</summary>
    public override void Dispose()
    {
        foreach (var lobby in _lobbies) lobby.Free();
        base.Dispose();
    }

    /// <summary>The lobby as Main builds it, for the user, once it shows its first state.</summary>
    private Lobby Enter(User user)
    {
        // The user is logged in before the lobby enters the tree, since its stream is opened for
        // whoever is signed in then; entering _bob's lobby therefore leaves _bob signed in.
        Game.Instance.LoginUser(user);
        var lobby = ResourceLoader.Load<PackedScene>("res://scenes/screens/lobby/lobby.tscn").Instantiate<Lobby>();
        lobby.GameReference = _game;
        _tree.Root.AddChild(lobby);
        _lobbies.Add(lobby);
        // The state icon has no texture until the first lobby state arrives, so this wait marks
        // the stream as live.
        Until(() => lobby.GetNode<TextureRect>("%LobbyStateIcon").Texture != null);
        return lobby;
    }

    private static void Pick(Lobby lobby, PlayerColor color, PlayerFaction faction)
    {
        // The option lists use the enum values as item ids while the handlers take an item index,
        // so each id is turned into its current index first.
        lobby.Call("OnColorSelected", lobby.GetNode<OptionButton>("%Color").GetItemIndex((int)color));
        lobby.Call("OnFactionSelected", lobby.GetNode<OptionButton>("%Faction").GetItemIndex((int)faction));
    }

    /// <summary>
    /// Seats list only the other players: index 0 in the owner's lobby is _bob, and index 0 in
    /// _bob's lobby is the owner.
    /// </summary>
    private static OtherPlayer Seat(Lobby lobby, int index) => lobby.GetNode<HBoxContainer>("%OtherPlayers").GetChild<OtherPlayer>(index);

    private static string? Image(Node node, string path) => node.GetNode<TextureRect>(path).Texture?.ResourcePath;

    [Fact]
    public void EnteringShowsTheGameAndEachOtherSeatWithNameMinionAndConnection()
    {
        var ann = Enter(_ann);
        Assert.Equal("Game: Ann's game (Ann)", Text(ann, "%GameTitle"));
        var bobSeat = Seat(ann, 0);
        Assert.Equal(("Bob", Disconnected), (Text(bobSeat, "%Name"), Image(bobSeat, "%ConnectionStateIcon")));
        Assert.Equal("[ Empty Seat ]", Text(Seat(ann, 1), "%Name"));
        var bob = Enter(_bob);
        Pick(bob, PlayerColor.Blue, PlayerFaction.Moons);
        // The second player's pick reaches the owner's lobby through the server, so the owner's
        // view of that seat is polled until the moons minion appears.
        Until(() => Image(bobSeat, "%MinionTexture") == "res://assets/minions/moons_large_up.png");
        Assert.Equal((ColorExtensions.Blue, Connected), (bobSeat.GetNode<TextureRect>("%MinionTexture").SelfModulate, Image(bobSeat, "%ConnectionStateIcon")));
        Assert.Equal(("Ann", Connected), (Text(Seat(bob, 0), "%Name"), Image(Seat(bob, 0), "%ConnectionStateIcon")));
    }

    [Fact]
    public void PickingAColourAndFactionShowsTheMinionTintsTheCursorAndTakesThemFromTheOthersLists()
    {
        var ann = Enter(_ann);
        Pick(ann, PlayerColor.Orange, PlayerFaction.Hearts);
        Until(() => Image(ann, "%MinionTexture") == "res://assets/minions/hearts_large_up.png");
        Assert.Equal(ColorExtensions.Orange, ann.GetNode<TextureRect>("%MinionTexture").SelfModulate);
        Assert.Equal("res://assets/cursors/player_orange.png", Input.CustomMouseCursor?.ResourcePath);
        var colors = ann.GetNode<OptionButton>("%Color");
        Assert.Equal((int)PlayerColor.Orange, colors.GetItemId(colors.Selected));
        var bob = Enter(_bob);
        // -1 means no item with that id is left: orange and hearts, taken by the owner, are gone
        // from the other lists while the untaken moons stays.
        Assert.Equal(-1, bob.GetNode<OptionButton>("%Color").GetItemIndex((int)PlayerColor.Orange));
        Assert.Equal(-1, bob.GetNode<OptionButton>("%Faction").GetItemIndex((int)PlayerFaction.Hearts));
        Assert.NotEqual(-1, bob.GetNode<OptionButton>("%Faction").GetItemIndex((int)PlayerFaction.Moons));
    }

    [Fact]
    public void OnlyTheOwnerClosesTogglesAuctionAndSetsLengthAndEveryPlayerSeesItWithoutEchoes()
    {
        var ann = Enter(_ann);
        var bob = Enter(_bob);
        Assert.True(bob.GetNode<CheckBox>("%Auction").Disabled && bob.GetNode<OptionButton>("%GameLength").Disabled);
        Assert.False(bob.GetNode<CheckButton>("%IsLobbyOpen").Visible);
        // Entering _bob's lobby left _bob signed in, and these settings must be sent as the owner.
        Game.Instance.LoginUser(_ann);
        ann.GetNode<CheckBox>("%Auction").ButtonPressed = true; // clicks, all within one round trip
        ann.GetNode<CheckButton>("%IsLobbyOpen").ButtonPressed = false;
        ann.Call("OnGameLengthSelected", 2);
        Until(() => bob.GetNode<CheckBox>("%Auction").ButtonPressed && bob.GetNode<OptionButton>("%GameLength").Selected == 2
            && Image(bob, "%LobbyStateIcon") == "res://assets/ui_icons/lobby_closed.svg");
        // The condition is never true, so all 30 steps run, giving any echoed state time to be
        // sent back before the history is counted.
        _tree.StepUntil(() => false, 30); // room for states sent back to the server
        var session = _server.Services.GetRequiredService<GameDirectory>().FindByGameId(_game.GameId)!;
        // Three entries, one per change: auction, closing and length. An echo resent by either
        // lobby would add more.
        Assert.Equal(3, session.GetActionHistory(new GetActionHistoryRequest(), _ann.Id).Entries.Count);
        // Still off after the round trips, so the state coming back did not flip the owner's
        // switch.
        Assert.False(ann.GetNode<CheckButton>("%IsLobbyOpen").ButtonPressed);
    }

    [Fact]
    public void StartIsDisabledWhileAPlayerIsAwayThenStartsTheGameOnceForEveryPlayer()
    {
        var ann = Enter(_ann);
        var start = ann.GetNode<Button>("%StartGame");
        // Visible to the owner from the start but disabled while the second player has no lobby
        // open; the still-empty third seat does not keep it disabled.
        Assert.True(start.Visible && start.Disabled);
        var bob = Enter(_bob);
        Until(() => !start.Disabled);
        var started = new List<Lobby>();
        // Each handler records its sender, so the set below tells which lobbies raised GameStarted
        // and the count tells how often.
        foreach (var lobby in _lobbies) lobby.GameStarted += (sender, e) => started.Add(Assert.IsType<Lobby>(sender));
        Game.Instance.LoginUser(_ann);
        using var early = new GameClient(); // a game stream opened before the start is refused, then opened again
        var lost = false;
        GameStateUpdate? update = null;
        early.GameStreamStatusChanged += (_, status) => lost |= status == GameClient.GameStreamStatus.ConnectionLost;
        early.GameStateUpdated += (_, u) => update = u;
        early.ConnectToGame(_game);
        // The refusal is awaited before the start, so the update waited on below can only come
        // through the reopened stream.
        Until(() => lost);
        ann.Call("OnStartGamePressed");
        Until(() => started.Count == 2 && update != null);
        _tree.StepUntil(() => false, 30);
        Assert.Equal(new[] { ann, bob }.ToHashSet(), started.ToHashSet());
        // With the set check, two raises for two lobbies means each lobby raised GameStarted
        // exactly once.
        Assert.Equal(2, started.Count);
    }

    [Fact]
    public void CloseRaisesScreenClosedAndEndsTheStream()
    {
        var ann = Enter(_ann);
        var bob = Enter(_bob);
        var bobSeat = Seat(ann, 0);
        Until(() => Image(bobSeat, "%ConnectionStateIcon") == Connected);
        var closed = false;
        bob.ScreenClosed += (_, _) => closed = true;
        bob.Call("OnClosePressed");
        // Checked without waiting: ScreenClosed is raised within the call itself.
        Assert.True(closed);
        // Ending the second player's stream shows in the owner's lobby as that seat going to the
        // disconnected icon.
        Until(() => Image(bobSeat, "%ConnectionStateIcon") == Disconnected);
    }

    [Fact]
    public void ActionHistoryPanelListsTheGamesActionsAndFollowsNewOnesOnlyAtTheBottom()
    {
        var ann = Enter(_ann);
        Pick(ann, PlayerColor.Orange, PlayerFaction.Bones);
        Until(() => ann.GetNode<TextureRect>("%MinionTexture").Texture != null);
        // Made visible only after it is in the tree; the two rows, from the colour and faction
        // picks, are then awaited.
        var panel = new Gnostica.Client.Screens.Tabletop.ActionHistoryPanel { GameReference = _game, Visible = false };
        _tree.Root.AddChild(panel);
        var rows = panel.GetNode<VBoxContainer>("%GridContainer");
        panel.Visible = true;
        Until(() => rows.GetChildren().OfType<HBoxContainer>().Count() == 2);
        // Child 2 of each row is the label holding the action's summary.
        var summaries = rows.GetChildren().OfType<HBoxContainer>().Select(row => row.GetChild<Label>(2).Text).ToList();
        Assert.DoesNotContain("(action unavailable)", summaries);
        Assert.All(summaries, summary => Assert.NotEmpty(summary));

        _tree.StepUntil(() => false, 5);
        var scroll = panel.GetNode<ScrollContainer>("%ScrollContainer");
        var bar = scroll.GetVScrollBar();
        (bar.MaxValue, bar.Page, scroll.ScrollVertical) = (500, 300, 0);
        panel.AppendEntry(new ActionHistoryEntry { Sequence = 90, Action = new PlayerAction { Player = new Player { Id = _ann.Id }, Action = new Action { Pass = new PassAction() } } });
        _tree.StepUntil(() => false, 5);
        // Scrolled to the top, appending a row leaves the position where it was.
        Assert.Equal(0, scroll.ScrollVertical);
        // 200 plus the page of 300 reaches the range of 500, so the view is now at the bottom.
        scroll.ScrollVertical = 200;
        panel.AppendEntry(new ActionHistoryEntry { Sequence = 91, Action = new PlayerAction { Player = new Player { Id = _ann.Id }, Action = new Action { Pass = new PassAction() } } });
        _tree.StepUntil(() => false, 5);
        // At the bottom, the appended row makes the view follow to 500.
        Assert.Equal(500, scroll.ScrollVertical);
        // Two rows from the history plus the two appended ones.
        Assert.Equal(4, rows.GetChildren().OfType<HBoxContainer>().Count());
    }
}
