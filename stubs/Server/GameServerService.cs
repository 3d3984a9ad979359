// A stand-in for the game server's gRPC service, not the real one.
using System;
using System.IO;
using System.Threading.Channels;
using System.Threading.Tasks;
using Gnostica.Game;
using Gnostica.Game.Hub;
using Grpc.Core;

namespace Gnostica.Server;

/// <summary>
/// The game service. Every call needs a bearer token and "x-game-id": an unknown game is NotFound,
/// a caller who is not one of its players PermissionDenied.
/// </summary>
public sealed class GameServerService(Accounts accounts, GameDirectory games) : GameService.GameServiceBase
{
    /// <inheritdoc />
    public override Task JoinLobby(IAsyncStreamReader<PlayerAction> requestStream,
        IServerStreamWriter<GameStateUpdate> responseStream, ServerCallContext context) =>
        Serve(requestStream, responseStream, context, (g, id, outbox, open) => g.SetLobbyStream(id, outbox, open),
            (g, id, outbox, action) => g.ApplyLobbyAction(id, action, outbox));

    /// <inheritdoc />
    public override Task JoinGame(IAsyncStreamReader<PlayerAction> requestStream,
        IServerStreamWriter<GameStateUpdate> responseStream, ServerCallContext context) =>
        Serve(requestStream, responseStream, context, (g, id, outbox, open) => g.SetGameStream(id, outbox, open),
            (g, id, outbox, action) => g.ApplyGameAction(id, action, outbox));

    /// <inheritdoc />
    public override Task ShareCursorPositions(IAsyncStreamReader<CursorPosition> requestStream,
        IServerStreamWriter<CursorPositionUpdate> responseStream, ServerCallContext context) =>
        Serve(requestStream, responseStream, context, (g, id, outbox, open) => g.SetCursorStream(id, outbox, open),
            (g, id, _, position) => g.RelayCursor(id, position));

    /// <inheritdoc />
    public override Task<GetActionHistoryResponse> GetActionHistory(GetActionHistoryRequest request, ServerCallContext context)
    {
        (UserReference user, GameSession game) = Authorize(context);
        return Task.FromResult(game.GetActionHistory(request, user.Id));
    }

    private (UserReference User, GameSession Game) Authorize(ServerCallContext context)
    {
        UserReference user = accounts.Authenticate(context);
        GameSession game = games.FindByGameId(context.RequestHeaders.GetValue("x-game-id") ?? "")
            ?? throw new RpcException(new Status(StatusCode.NotFound, "No such game (x-game-id)."));
        if (!game.IsMember(user.Id))
            throw new RpcException(new Status(StatusCode.PermissionDenied, "Not a player of this game; join it at the hub."));
        return (user, game);
    }

    /// <summary>
    /// Opens the caller's stream, feeds each request to <paramref name="onRequest"/> and writes the
    /// outbox to the response until the client completes or cancels, then closes the stream.
    /// </summary>
    private async Task Serve<TIn, TOut>(IAsyncStreamReader<TIn> requests, IServerStreamWriter<TOut> responses, ServerCallContext context,
        Action<GameSession, string, ChannelWriter<TOut>, bool> setStream, Action<GameSession, string, ChannelWriter<TOut>, TIn> onRequest)
    {
        (UserReference user, GameSession game) = Authorize(context);
        Channel<TOut> outbox = Channel.CreateUnbounded<TOut>();
        setStream(game, user.Id, outbox.Writer, true);
        Task pump = Task.Run(async () =>
        {
            await foreach (TOut item in outbox.Reader.ReadAllAsync())
                await responses.WriteAsync(item);
        });
        try
        {
            await foreach (TIn request in requests.ReadAllAsync(context.CancellationToken))
                onRequest(game, user.Id, outbox.Writer, request);
        }
        catch (Exception e) when (e is OperationCanceledException or IOException)
        {
            // The client cancelled or went away.
        }
        finally
        {
            setStream(game, user.Id, outbox.Writer, false);
            outbox.Writer.TryComplete();
            try { await pump; }
            catch (Exception) { /* the client is gone */ }
        }
    }
}
