/*
 * Runs the Main scene through its screen changes: logging in, creating or joining a game, the
 * lobby, the table and back to the welcome screen, plus rejoining and the full-screen overlay.
 * Screens are found by walking Main's children, and Shown waits until exactly one screen is left,
 * visible, with no FadeOutIn under the scene anchor, so each step starts after the fade ends.
 * Other players' lobbies are built outside Main by OtherLobby and freed in Dispose. Each SignIn,
 * LogIn and OtherLobby changes the signed-in user, so Start signs the owner in again before
 * pressing start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gnostica.Client;
using Gnostica.Client.Networking;
using Gnostica.Client.Screens.CreateGame;
using Gnostica.Client.Screens.JoinGame;
using Gnostica.Client.Screens.Lobby;
using Gnostica.Client.Screens.Tabletop;
using Gnostica.Client.Screens.Welcome;
using Gnostica.Game;
using Gnostica.Game.Hub;
using Godot;
using Google.Protobuf;
using Xunit;

namespace Gnostica.Tests;
using Game = Gnostica.Game.Game;

/// <summary>Main as the host builds it, moving between the screens against the stand-in server.</summary>
[Collection("Engine")]
public sealed class MainFlowTests : StandInServerTests
{
    private readonly Main _main = ResourceLoader.Load<PackedScene>("res://scenes/main.tscn").Instantiate<Main>();
    private readonly List<Lobby> _lobbies = [];

    public MainFlowTests()
    {
        _tree.Root.AddChild(_main);
        // The welcome text ends with the login prompt once Main is ready, so every test begins
        // from that point.
        Until(() => Screen<Welcome>() is { } w && Text(w, "%WelcomeText").EndsWith("Log in."));
    }

    public override void Dispose()
    {
        foreach (var lobby in _lobbies) lobby.Free();
        base.Dispose();
    }

    /// <summary>The one screen of the type under Main, once it is the only screen and shows.</summary>
    private T Shown<T>() where T : Node2D
    {
        // A FadeOutIn left under the anchor means a change is still running, even when the new
        // screen already shows.
        Until(() => Screens().Count() == 1 && Screen<T>() is { Visible: true } && !Faders().Any());
        return Screen<T>()!;
    }

    /// <summary>
    /// Descends through non-screen children until it meets a screen, and never searches inside a
    /// screen.
    /// </summary>
    private IEnumerable<Node2D> Screens(Node? under = null) => (under ?? _main).GetChildren()
        .SelectMany(n => n is Welcome or CreateGame or JoinGame or Lobby or Tabletop ? [(Node2D)n] : Screens(n));

    private IEnumerable<FadeOutIn> Faders() => _main.GetNode<Node2D>("%SceneAnchor").GetChildren().OfType<FadeOutIn>();

    /// <summary>
    /// SingleOrDefault throws if two screens of the type exist at once.
    /// </summary>
    private T? Screen<T>() where T : Node2D => Screens().OfType<T>().SingleOrDefault();

    private bool Playing(string player) => _main.GetNode<AudioStreamPlayer>(player).Playing;

    private Welcome LogIn(string name)
    {
        // The player name is passed through this variable, so it is set before the login press.
        Environment.SetEnvironmentVariable("PLAYER_NAME", name);
        var welcome = Shown<Welcome>();
        welcome.Call("OnLoginPressed");
        // The new-game button becomes visible once the login has gone through.
        Until(() => welcome.GetNode<Button>("%NewGame").Visible);
        return welcome;
    }

    /// <summary>A lobby outside Main for the user, as LobbyTests enters one.</summary>
    private Lobby OtherLobby(User user, GameReference game)
    {
        Game.Instance.LoginUser(user);
        var lobby = ResourceLoader.Load<PackedScene>("res://scenes/screens/lobby/lobby.tscn").Instantiate<Lobby>();
        lobby.GameReference = game;
        _tree.Root.AddChild(lobby);
        _lobbies.Add(lobby);
        return Connected(lobby);
    }

    /// <summary>Once the lobby shows its first state: its stream was opened for the user signed in then.</summary>
    private Lobby Connected(Lobby lobby)
    {
        Until(() => lobby.GetNode<TextureRect>("%LobbyStateIcon").Texture != null);
        return lobby;
    }

    private void Start(Lobby owner, User user)
    {
        var start = owner.GetNode<Button>("%StartGame");
        Until(() => !start.Disabled);
        // Signed in after the wait, so the start press is sent as this user even though another
        // lobby may have changed the signed-in user.
        Game.Instance.LoginUser(user);
        owner.Call("OnStartGamePressed");
    }

    [Fact]
    public void NewGameGoesToCreateThenLobbyThenTheTableWithInGameMusicAndCloseReturnsToWelcome()
    {
        var welcome = LogIn("Ann");
        // Kept now because the SignIn below replaces Game.Instance.User.
        var ann = Game.Instance.User!;
        Assert.True(Playing("%PregameMusic"));
        welcome.Call("OnNewGamePressed");
        // Right after the press the create screen exists but is hidden, the welcome screen still
        // shows and one fader runs.
        Assert.Equal((false, true, 1), (Screen<CreateGame>()!.Visible, Screen<Welcome>()!.Visible, Faders().Count())); // until faded out
        var create = Shown<CreateGame>();
        create.GetNode<LineEdit>("%Name").Text = "Ann's game";
        create.GetNode<LineEdit>("%Password").Text = "";
        // Index 0 is two seats, as the 2u check below confirms.
        create.GetNode<OptionButton>("%Seats").Select(0); // two players
        create.Call("OnCreateGameButtonPressed");
        var lobby = Connected(Shown<Lobby>());
        Assert.Equal(("Ann's game", 2u), (lobby.GameReference!.Name, lobby.GameReference.Seats));
        SignIn("Bob");
        // The second player joins at the hub and opens a lobby outside Main, which lets the
        // owner's start button enable.
        OtherLobby(Game.Instance.User!, JoinAtHub(lobby.GameReference));
        Start(lobby, ann);
        var table = Shown<Tabletop>();
        Until(() => table.GetNodeOrNull<CanvasLayer>("%GameLoadingOverlay") == null); // Go connected; the first full state came
        Assert.True(table.HudLayer.Visible); // shown with the table, which Main added hidden
        Assert.Equal((true, false), (Playing("%IngameMusic"), Playing("%PregameMusic")));
        table.GetNode<Button>("%CloseGameButton").EmitSignal(BaseButton.SignalName.Pressed);
        Shown<Welcome>();
        // Back at the welcome screen the in-game music stops and the pregame music plays again.
        Assert.Equal((false, true), (Playing("%IngameMusic"), Playing("%PregameMusic")));
        }

    [Fact]
    public void JoinGameGoesToTheLobbyAndRejoinInTheLobbyReturnsToIt()
    {
        SignIn("Bob");
        var game = CreateAtHub("Bob's game", "");
        LogIn("Ann").Call("OnJoinGamePressed");
        var join = Shown<JoinGame>();
        var list = join.GetNode<AvailableGames>("%AvailableGames");
        Until(() => list.GetChildren().OfType<AvailableGame>().Any());
        // Emitting Toggled with true selects the only listed game as a click would.
        list.GetChildren().OfType<AvailableGame>().Single().EmitSignal(BaseButton.SignalName.Toggled, true);
        join.Call("OnJoinClicked");
        Shown<Lobby>().Call("OnClosePressed");
        var welcome = Shown<Welcome>();
        var rejoin = welcome.GetNode<Button>("%RejoinGame");
        // The rejoin button's text takes this form once there is a game to rejoin.
        Until(() => rejoin.Text.StartsWith("Rejoin ("));
        welcome.Call("OnRejoinGamePressed");
        Assert.Equal(game.Id, Shown<Lobby>().GameReference!.Id);
    }

    [Fact]
    public void RejoinInProgressGoesToTheTableAndVictoryPlaysGameOverMusic()
    {
        var ann = SignIn("Ann");
        var game = CreateAtHub("Ann's game", "");
        var bob = SignIn("Bob");
        JoinAtHub(game);
        var owner = OtherLobby(ann, game);
        OtherLobby(bob, game);
        var started = false;
        // Saving the reference when the game starts is what gives the welcome screen a game to
        // rejoin.
        owner.GameStarted += (_, e) => { started = true; CurrentGame.Save(e.GameReference!); };
        Start(owner, ann);
        Until(() => started);
        var welcome = LogIn("Ann");
        var rejoin = welcome.GetNode<Button>("%RejoinGame");
        Until(() => rejoin.Text.StartsWith("Rejoin ("));
        welcome.Call("OnRejoinGamePressed");
        var table = Shown<Tabletop>();
        Until(() => table.GetNodeOrNull<CanvasLayer>("%GameLoadingOverlay") == null);
        Assert.True(Playing("%IngameMusic"));
        var players = new[] { new Player { Id = ann.Id, Name = "Ann" }, new Player { Id = bob.Id, Name = "Bob" } };
        var victory = new VictoryGameState { State = new GameState { Players = { players } }, VictoriousPlayer = players[1] };
        // The table's handler takes the update in serialized form, so the victory state is passed
        // as protobuf bytes.
        table.Call("HandleGameStateUpdate", new GameStateUpdate { VictoryState = victory }.ToByteArray());
        Until(() => Playing("%GameOverMusic"));
        // Game-over music replaces both other tracks.
        Assert.Equal((false, false), (Playing("%IngameMusic"), Playing("%PregameMusic")));
    }

    [Fact]
    public void TheOverlayShowsTheCrtMaterialOrTheFogColourAndHidesForNone()
    {
        var overlay = _main.GetNode<CanvasLayer>("%FullScreenOverlay");
        var shader = _main.GetNode<ColorRect>("%FullScreenShader");
        Assert.False(overlay.Visible);
        // Each setting is checked at once, with no frames stepped, so the overlay must react
        // within the assignment.
        var video = new VideoOptions { ScreenEffect = ScreenEffectType.Crt };
        Assert.Equal((true, "res://assets/shaders/crt_effect_material.tres", Colors.White), (overlay.Visible, shader.Material?.ResourcePath, shader.Color));
        video.ScreenEffect = ScreenEffectType.Fog;
        Assert.Equal((true, "res://assets/shaders/fog_effect_material.tres", new Color(0x11111180)), (overlay.Visible, shader.Material?.ResourcePath, shader.Color));
        video.ScreenEffect = ScreenEffectType.None;
        // None hides the overlay and clears the material.
        Assert.Equal((false, null), (overlay.Visible, shader.Material));
    }
}
