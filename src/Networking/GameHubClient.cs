using System;
using System.Threading.Tasks;
using Gnostica.Game.Hub;
using Godot;
using Grpc.Core;

namespace Gnostica.Client.Networking;
using Game = Gnostica.Game.Game;

/// <summary>
/// The client of the game hub (project setting "gnostica/hub/address"): signs the player in, and
/// creates, lists, looks up and joins games. Each call runs off the main thread and ends in one of
/// its two events, raised on that thread, so listeners defer their node work to the main loop.
/// </summary>
public sealed class GameHubClient
{
    private const string HubAddressSetting = "gnostica/hub/address";

    /// <summary>Raised after a login; <c>Game.Instance.User</c> and <see cref="ServerVersion"/> are set by then.</summary>
    public event EventHandler? HubLoginSucceeded;
    /// <summary>Raised when a login fails, or a silent login finds no saved session.</summary>
    public event EventHandler? HubLoginFailed;
    public event EventHandler<GameReferenceEventArgs>? GameReferenceReceived;
    public event EventHandler? GameReferenceRetrievalFailed;
    public event EventHandler<GameReferenceListEventArgs>? OpenGamesListReceived;
    public event EventHandler? OpenGamesRetrievalFailed;
    public event EventHandler<GameReferenceEventArgs>? GameJoined;
    public event EventHandler? GameJoinFailed;
    public event EventHandler<GameReferenceEventArgs>? GameCreated;
    public event EventHandler? GameCreationFailed;

    /// <summary>The hub's version, as reported at the last login.</summary>
    public string ServerVersion { get; private set; } = "";

    /// <summary>The signed-in user's bearer token, read afresh for each call.</summary>
    private static Metadata Authorization => new() { { "authorization", $"Bearer {Game.Instance.User?.AccessToken}" } };

    /// <summary>
    /// Logs in. Silent (at start) sends the saved refresh token and fails at once when none is
    /// saved; otherwise the player's name is sent: PLAYER_NAME, or else the OS user name.
    /// </summary>
    public void LoginToHub(bool silent)
    {
        var request = new LoginRequest();
        if (!silent)
        {
            var name = System.Environment.GetEnvironmentVariable("PLAYER_NAME");
            request.PlayerName = string.IsNullOrWhiteSpace(name) ? System.Environment.UserName : name;
        }
        else if (Game.Instance.SavedRefreshToken is { Length: > 0 } refreshToken)
        {
            request.RefreshToken = refreshToken;
        }
        else
        {
            HubLoginFailed?.Invoke(this, EventArgs.Empty);
            return;
        }

        Run(hub => hub.LoginAsync(request), response =>
        {
            ServerVersion = response.ServerVersion;
            Game.Instance.LoginUser(new Gnostica.Game.User
            {
                Id = response.User.Id,
                DisplayName = response.User.DisplayName,
                AccessToken = response.AccessToken,
                RefreshToken = response.RefreshToken
            });
            HubLoginSucceeded?.Invoke(this, EventArgs.Empty);
        }, () => HubLoginFailed?.Invoke(this, EventArgs.Empty), "log in");
    }

    /// <summary>Looks up a game by its hub id and game-server id.</summary>
    public void GetGame(string id, string gameId) =>
        Run(hub => hub.GetGameAsync(new GetGameRequest { Id = id, GameId = gameId }, Authorization),
            game => GameReferenceReceived?.Invoke(this, new GameReferenceEventArgs { GameReference = game }),
            () => GameReferenceRetrievalFailed?.Invoke(this, EventArgs.Empty), "get the game");

    /// <summary>Lists the games that can be joined.</summary>
    public void GetOpenGames() =>
        Run(hub => hub.GetOpenGamesAsync(new GetOpenGamesRequest(), Authorization),
            response => OpenGamesListReceived?.Invoke(this, new GameReferenceListEventArgs { GameReferenceList = response.Games }),
            () => OpenGamesRetrievalFailed?.Invoke(this, EventArgs.Empty), "list the open games");

    /// <summary>Joins a game by its hub id, with its password (empty when it has none).</summary>
    public void JoinGame(string id, string password) =>
        Run(hub => hub.JoinGameAsync(new JoinGameRequest { Id = id, Password = password }, Authorization),
            game => GameJoined?.Invoke(this, new GameReferenceEventArgs { GameReference = game }),
            () => GameJoinFailed?.Invoke(this, EventArgs.Empty), "join the game");

    /// <summary>Creates a game owned by the signed-in user.</summary>
    public void CreateGame(string name, string password, uint seats) =>
        Run(hub => hub.CreateGameAsync(new CreateGameRequest { Name = name, Password = password, Seats = seats }, Authorization),
            game => GameCreated?.Invoke(this, new GameReferenceEventArgs { GameReference = game }),
            () => GameCreationFailed?.Invoke(this, EventArgs.Empty), "create the game");

    /// <summary>
    /// Makes the call on a pool thread, then passes its response on; any failure is logged and
    /// raises <paramref name="failed"/> instead.
    /// </summary>
    private void Run<TResponse>(Func<GameHubService.GameHubServiceClient, AsyncUnaryCall<TResponse>> call,
        Action<TResponse> succeeded, Action failed, string what)
    {
        // Read on the calling (main) thread; the rest runs on the pool.
        var address = ProjectSettings.GetSetting(HubAddressSetting).ToString();
        Task.Run(async () =>
        {
            TResponse response;
            try
            {
                var hub = new GameHubService.GameHubServiceClient(Game.Instance.GetGameGrpcChannel(address));
                response = await call(hub);
            }
            catch (Exception e)
            {
                Game.LogError($"The hub at {address} could not {what}: {e.Message}");
                failed();
                return;
            }
            succeeded(response);
        });
    }
}
