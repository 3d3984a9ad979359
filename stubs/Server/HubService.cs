// A stand-in for the hub (and the sign-in service's Login call), not the real one.
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gnostica.Game.Hub;
using Grpc.Core;
using Microsoft.AspNetCore.Hosting.Server;

namespace Gnostica.Server;

/// <summary>All games, in memory: hub id "hub-N", game-server id "game-N".</summary>
public sealed class GameDirectory
{
    private readonly ConcurrentQueue<GameSession> _all = new();
    private int _count;

    /// <summary>Creates a game owned (and joined) by <paramref name="owner"/>.</summary>
    public GameSession Create(string name, string password, uint seats, UserReference owner)
    {
        int number = Interlocked.Increment(ref _count);
        var game = new GameSession($"hub-{number}", $"game-{number}", name, password, seats, owner);
        _all.Enqueue(game);
        return game;
    }

    /// <summary>Every game, oldest first.</summary>
    public GameSession[] All => _all.ToArray();

    /// <summary>The game with this game-server id, or null.</summary>
    public GameSession? FindByGameId(string gameId) => _all.FirstOrDefault(g => g.GameId == gameId);

    /// <summary>The game with this hub id, or NotFound.</summary>
    public GameSession GetById(string id) => _all.FirstOrDefault(g => g.Id == id)
        ?? throw new RpcException(new Status(StatusCode.NotFound, "No such game."));
}

/// <summary>The hub. Every call but Login needs "authorization: Bearer &lt;access token&gt;".</summary>
public sealed class HubService(Accounts accounts, GameDirectory games, IServer server) : GameHubService.GameHubServiceBase
{
    private string Address => StandInServer.AddressOf(server);

    /// <inheritdoc />
    public override Task<LoginResponse> Login(LoginRequest request, ServerCallContext context) =>
        Task.FromResult(accounts.Login(request));

    /// <inheritdoc />
    public override Task<GameReference> CreateGame(CreateGameRequest request, ServerCallContext context)
    {
        UserReference user = accounts.Authenticate(context);
        if (request.Seats is < 2 or > 6) // six colours
            throw new RpcException(new Status(StatusCode.InvalidArgument, "Seats must be 2 to 6."));
        return Task.FromResult(games.Create(request.Name, request.Password, request.Seats, user).ToReference(Address));
    }

    /// <inheritdoc />
    public override Task<GetOpenGamesResponse> GetOpenGames(GetOpenGamesRequest request, ServerCallContext context)
    {
        accounts.Authenticate(context);
        var response = new GetOpenGamesResponse();
        response.Games.AddRange(games.All.Where(g => g.IsOpenToJoin).Select(g => g.ToReference(Address)));
        return Task.FromResult(response);
    }

    /// <inheritdoc />
    public override Task<GameReference> GetGame(GetGameRequest request, ServerCallContext context)
    {
        accounts.Authenticate(context);
        GameSession game = games.GetById(request.Id);
        if (request.GameId.Length > 0 && request.GameId != game.GameId)
            throw new RpcException(new Status(StatusCode.NotFound, "No such game."));
        return Task.FromResult(game.ToReference(Address));
    }

    /// <inheritdoc />
    public override Task<GameReference> JoinGame(JoinGameRequest request, ServerCallContext context)
    {
        UserReference user = accounts.Authenticate(context);
        GameSession game = games.GetById(request.Id);
        game.Join(user, request.Password);
        return Task.FromResult(game.ToReference(Address));
    }
}
