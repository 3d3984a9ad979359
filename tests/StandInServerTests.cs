using System;
using System.IO;
using System.Threading.Tasks;
using Gnostica.Client.Networking;
using Gnostica.Game;
using Gnostica.Game.Hub;
using Gnostica.Server;
using Godot;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Gnostica.Tests;
using Game = Gnostica.Game.Game;

/// <summary>What the tests against the in-process stand-in server share: the server, a tree with the Game autoload, the hub calls.</summary>
public abstract class StandInServerTests : IDisposable
{
    protected const string HubAddress = "gnostica/hub/address";
    protected readonly WebApplication _server = Task.Run(() => StandInServer.StartAsync(0)).GetAwaiter().GetResult();
    protected readonly SceneTree _tree = new();

    protected StandInServerTests()
    {
        ProjectSettings.UserDirectory = Directory.CreateTempSubdirectory().FullName;
        ProjectSettings.SetSetting(HubAddress, StandInServer.AddressOf(_server));
        Restart();
    }

    public virtual void Dispose()
    {
        _tree.Quit();
        Task.Run(() => _server.DisposeAsync().AsTask()).Wait();
        Directory.Delete(ProjectSettings.UserDirectory, true);
    }

    protected void Restart() => _tree.Root.AddChild(new Game()); // the autoload at a program start: nobody signed in

    protected void Until(Func<bool> condition) => Assert.True(_tree.StepUntil(condition, 5000));

    protected static string Text(Node screen, string path) => screen.GetNode<Label>(path).Text;

    /// <summary>Signs in interactively under the name; returns the user now signed in.</summary>
    protected User SignIn(string name)
    {
        Environment.SetEnvironmentVariable("PLAYER_NAME", name);
        new GameHubClient().LoginToHub(false);
        Until(() => Game.Instance.User?.DisplayName == name);
        return Game.Instance.User!;
    }

    /// <summary>Joins the game at the hub as the user signed in.</summary>
    protected GameReference JoinAtHub(GameReference game)
    {
        GameReference? joined = null;
        var hub = new GameHubClient();
        hub.GameJoined += (_, e) => joined = e.GameReference;
        hub.JoinGame(game.Id, "");
        Until(() => joined != null);
        return joined!;
    }

    protected GameReference CreateAtHub(string name, string password, uint seats = 2)
    {
        var hub = new GameHubClient();
        GameReference? game = null;
        hub.GameCreated += (_, e) => game = e.GameReference;
        hub.CreateGame(name, password, seats);
        Until(() => game != null);
        return game!;
    }
}
