/*
 * Exercises the hub screens against the server provided by the base class. Each screen is
 * instanced into the shared tree, and Until waits for its labels, buttons or raised events to
 * reach the expected state. Failures are provoked by pointing the hub address setting at an
 * unreachable endpoint. Restart between screens checks which sign-in and saved-game state a later
 * Welcome screen sees.
 */
using System;
using System.Linq;
using Gnostica.Client;
using Gnostica.Client.Screens.CreateGame;
using Gnostica.Client.Screens.JoinGame;
using Gnostica.Client.Screens.Welcome;
using Gnostica.Game.Hub;
using Gnostica.Server;
using Godot;
using Xunit;

namespace Gnostica.Tests;
using Game = Gnostica.Game.Game;

/// <summary>Sign-in and the welcome, create, join and rejoin screens, against the stand-in server.</summary>
[Collection("Engine")]
public sealed class HubScreensTests : StandInServerTests
{
    /// <summary>
    /// Instances a screen of type T and adds it under the root, which runs its _Ready.
    /// </summary>
    private T Show<T>() where T : Node, new()
    {
        var screen = new PackedScene().Instantiate<T>(); // from its scene, as Main shows it
        _tree.Root.AddChild(screen);
        return screen;
    }

    /// <summary>
    /// Waits until the welcome label ends with the given text; matching only the end ignores
    /// whatever the label starts with.
    /// </summary>
    private void UntilGreeted(Welcome welcome, string end) => Until(() => Text(welcome, "%WelcomeText").EndsWith(end));

    [Fact]
    public void StartShowsLoginWithoutASessionAndSignsInSilentlyWithOne()
    {
        var first = Show<Welcome>();
        // Without a session the screen asks the user to log in, shows Login and hides New Game.
        UntilGreeted(first, "Please Log in.");
        Assert.True(first.GetNode<Button>("%Login").Visible);
        Assert.False(first.GetNode<Button>("%NewGame").Visible);
        SignIn("Ann");
        Restart();
        var second = Show<Welcome>();
        // After signing in and restarting, a new Welcome greets the user by name without any login
        // press.
        UntilGreeted(second, "Welcome, Ann!");
        Assert.Equal("Client v0.1.0", Text(second, "%ClientVersion"));
        // The server version label is compared with the server's Version constant.
        Assert.Equal("Server v" + StandInServer.Version, Text(second, "%ServerVersion"));
    }

    [Fact]
    public void LoginRetriesAfterAFailureAndLogoutForgetsTheSession()
    {
        // The working address is kept so it can be restored partway through the test.
        var address = ProjectSettings.GetSetting(HubAddress);
        ProjectSettings.SetSetting(HubAddress, "http://127.0.0.1:1"); // nothing listens there
        // The name greeted after the later login comes from this environment variable.
        Environment.SetEnvironmentVariable("PLAYER_NAME", "Ann");
        var welcome = Show<Welcome>();
        var login = welcome.GetNode<Button>("%Login");
        UntilGreeted(welcome, "Log in.");
        // Pressing Login disables the button while the attempt runs; the failed attempt enables it
        // again, which the next Until waits for.
        welcome.Call("OnLoginPressed");
        Assert.True(login.Disabled);
        Until(() => !login.Disabled);
        // Restoring the address lets the login chosen from the avatar menu succeed.
        ProjectSettings.SetSetting(HubAddress, address);
        var menu = welcome.GetNode<MenuButton>("%Avatar").GetPopup();
        menu.EmitSignal(PopupMenu.SignalName.IdPressed, 100); // "Login..."
        UntilGreeted(welcome, "Welcome, Ann!");
        menu.EmitSignal(PopupMenu.SignalName.IdPressed, 101); // "Logout (Ann)"
        // Logout is complete once Login shows again and the game's User is cleared. After Restart
        // the screen asks to log in again, so the session was not kept.
        Until(() => login.Visible && Game.Instance.User == null);
        Restart();
        UntilGreeted(Show<Welcome>(), "Log in.");
    }

    [Fact]
    public void CreateGameSendsTheSelectedSeatsAndPopsTheDialogOnAFailure()
    {
        SignIn("Ann");
        var screen = Show<CreateGame>();
        GameReference? created = null;
        screen.GameCreated += (_, e) => created = e.GameReference;
        screen.GetNode<LineEdit>("%Name").Text = "Ann's game";
        var seats = screen.GetNode<OptionButton>("%Seats");
        var create = screen.GetNode<Button>("%Create");
        var dialog = screen.GetNode<AcceptDialog>("%CreationFailedDialog");
        // With no seat count selected, pressing Create sends nothing, so the failure dialog does
        // not appear within the allowed steps.
        create.EmitSignal(BaseButton.SignalName.Pressed); // nothing selected: nothing is sent
        Assert.False(_tree.StepUntil(() => dialog.Visible, 100));
        // Selects the item whose id is 3; that id becomes the game's seat count.
        seats.Select(seats.GetItemIndex(3));
        create.EmitSignal(BaseButton.SignalName.Pressed);
        Until(() => created != null);
        // The created reference carries the game name, the seat count and the owner's display
        // name.
        Assert.Equal(("Ann's game", 3u, "Ann"), (created!.Name, created.Seats, created.Owner.DisplayName));
        ProjectSettings.SetSetting(HubAddress, "http://127.0.0.1:1"); // nothing listens there
        create.EmitSignal(BaseButton.SignalName.Pressed);
        Until(() => dialog.Visible);
    }

    [Fact]
    public void JoinListsOpenGamesAndJoinsTheSelectedOneWithItsPassword()
    {
        SignIn("Ann");
        // The first user creates a game protected by a password; a second user then signs in to
        // join it.
        var game = CreateAtHub("Ann's game", "pw");
        SignIn("Bob");
        var screen = Show<JoinGame>();
        GameReference? joined = null;
        screen.GameJoined += (_, e) => joined = e.GameReference;
        var list = screen.GetNode<AvailableGames>("%AvailableGames");
        // The list shows its status messages as plain Label children alongside the AvailableGame
        // entries.
        bool Shows(string text) => list.GetChildren().OfType<Label>().Any(l => l.Text == text);
        void JoinWith(string password)
        {
            // Waits for the list to load, toggles the only game on, which enables Join, then joins
            // with the given password.
            Until(() => list.GetChildren().OfType<AvailableGame>().Any());
            list.GetChildren().OfType<AvailableGame>().Single().EmitSignal(BaseButton.SignalName.Toggled, true);
            Assert.False(screen.GetNode<Button>("%Join").Disabled);
            screen.GetNode<LineEdit>("%Password").Text = password;
            screen.Call("OnJoinClicked");
        }
        // Before loading finishes, the list reads Loading....
        Assert.True(Shows("Loading..."));
        JoinWith("wrong");
        // A wrong password reports a failure in the list; the refresh reloads the list before the
        // retry.
        Until(() => Shows("Failed to join game."));
        screen.Call("OnRefreshClicked");
        JoinWith("pw");
        Until(() => joined != null);
        Assert.Equal(game.Id, joined!.Id);
        screen.Call("OnRefreshClicked"); // both seats are taken now
        Until(() => Shows("No open games found."));
        // Pointing the hub at an unreachable endpoint makes the next refresh fail and say so.
        ProjectSettings.SetSetting(HubAddress, "http://127.0.0.1:1");
        screen.Call("OnRefreshClicked");
        Until(() => Shows("Failed to load open games."));
    }

    [Fact]
    public void RejoinIsOfferedOnlyForASavedGameTheHubStillHasInLobbyOrInProgress()
    {
        SignIn("Ann");
        var game = CreateAtHub("Ann's game", "");
        game.Lifecycle = Gnostica.Game.GameLifecycle.Completed; // the hub's answer decides, not the saved copy
        // Saved as the current game, so the next Welcome screen looks it up at the hub.
        CurrentGame.Save(game);
        var welcome = Show<Welcome>();
        GameReference? rejoined = null;
        welcome.GameRejoined += (_, e) => rejoined = e.GameReference;
        var rejoin = welcome.GetNode<Button>("%RejoinGame");
        // Rejoin appears, labelled with the game's name, once the hub has confirmed the game.
        Until(() => rejoin.Text == "Rejoin (Ann's game)" && rejoin.Visible);
        welcome.Call("OnRejoinGamePressed");
        // The rejoined reference carries LobbyOpen from the hub, not the Completed state saved
        // above.
        Assert.Equal(Gnostica.Game.GameLifecycle.LobbyOpen, rejoined!.Lifecycle);
        // A saved game the hub does not have never brings the Rejoin button back.
        CurrentGame.Save(new GameReference { Id = "hub-404" });
        var next = Show<Welcome>();
        UntilGreeted(next, "Welcome, Ann!");
        Until(() => !next.GetNode<Button>("%RejoinGame").Visible);
    }
}
