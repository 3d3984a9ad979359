using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Gnostica.Game;
using Gnostica.Game.Hub;
using Grpc.Core;

namespace Gnostica.Client.Networking;
using Game = Gnostica.Game.Game;

public sealed class GameClient : IDisposable
{
    public event EventHandler<GameStateUpdate> GameStateUpdated;
    public enum GameConnectionFailureReason
    {
        NetworkError,
        NotLoggedIn
    }
    public event EventHandler<GameConnectionFailureReason> GameConnectionFailed;
    public enum GameStreamStatus
    {
        Connecting,
        Connected,
        ConnectionLost
    }

    public event EventHandler<GameStreamStatus> GameStreamStatusChanged;
    public event EventHandler<StatusCode> RpcExceptionOccurred;
    public event EventHandler<CursorPositionUpdate> CursorPositionReceived;
    
    private readonly CancellationTokenSource _canceller = new();
    /// <summary>
    /// Unbounded so no player action is dropped while the stream is connecting or busy; actions
    /// queue in order.
    /// </summary>
    private readonly Channel<PlayerAction> _sendChannel = Channel.CreateUnbounded<PlayerAction>();
    /// <summary>
    /// Capacity one with DropOldest keeps only the newest pointer position, so a slow stream sends
    /// current positions instead of a backlog.
    /// </summary>
    private readonly Channel<CursorPosition> _cursorSendChannel = Channel.CreateBounded<CursorPosition>(
        new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropOldest });
    private Task _networkManagerTask;
    private Task _cursorManagerTask;
    
    private AsyncDuplexStreamingCall<PlayerAction, GameStateUpdate> JoinLobbyStreamingCall(
        GameService.GameServiceClient grpcClient, Metadata metadata, CancellationToken ct)
    {
        // The deadline is one day ahead, so a long-lived match stream is not cut off by a short
        // default deadline.
        return grpcClient.JoinLobby(metadata, DateTime.UtcNow.AddDays(1d), ct);
    }
    
    private AsyncDuplexStreamingCall<PlayerAction, GameStateUpdate> JoinGameStreamingCall(
        GameService.GameServiceClient grpcClient, Metadata metadata, CancellationToken ct)
    {
        return grpcClient.JoinGame(metadata, DateTime.UtcNow.AddDays(1d), ct);
    }

    /// <summary>
    /// Join a lobby for a <see cref="GameReference"/>, ready to start a new game or join an in-progress game.
    /// </summary>
    /// <param name="gameReference"></param>
    public void ConnectToLobby(GameReference gameReference)
    {
        _networkManagerTask = Task.Run(() => ConnectionHandlerTaskThreadMain(JoinLobbyStreamingCall, gameReference,
            _canceller.Token));
    }

    /// <summary>
    /// Explicitly join a running <see cref="GameReference"/> instance given its ID. Fails if no game with that ID
    /// is running.
    /// </summary>
    /// <param name="gameReference"></param>
    public void ConnectToGame(GameReference gameReference)
    {
        _networkManagerTask = Task.Run(() => ConnectionHandlerTaskThreadMain(JoinGameStreamingCall, gameReference,
            _canceller.Token));
    }

    /// <summary>
    /// Start a separate cursor position stream using ShareCursorPositions RPC.
    /// This is independent of the main game state stream.
    /// </summary>
    /// <param name="gameReference"></param>
    public void ConnectCursorStream(GameReference gameReference)
    {
        _cursorManagerTask = Task.Run(() => CursorStreamTaskThreadMain(gameReference, _canceller.Token));
    }

    /// <summary>
    /// Send cursor position through the cursor stream.
    /// </summary>
    /// <param name="position"></param>
    public void SendCursorPosition(CursorPosition position)
    {
        _cursorSendChannel.Writer.TryWrite(position);
    }

    private async Task ConnectionHandlerTaskThreadMain(
        Func<GameService.GameServiceClient, Metadata, CancellationToken, AsyncDuplexStreamingCall<PlayerAction, GameStateUpdate>>
            grpcCall,
        GameReference gameRef, CancellationToken ct)
    {
        var client = new GameService.GameServiceClient(Game.Instance.GetGameGrpcChannel(gameRef.GameServer));

        try
        {
            while (!ct.IsCancellationRequested) // disconnect reconnect loop
            {
                // Each pass opens a new call and reads the access token afresh, so a reconnect
                // uses a fresh stream and a refreshed login.
                var metadata = new Metadata
                {
                    { "authorization", $"Bearer {Game.Instance.User.AccessToken}" },
                    { "x-game-id", gameRef.GameId }
                };
                GameStreamStatusChanged?.Invoke(this, GameStreamStatus.Connecting);
                using var streamingCall = grpcCall(client, metadata, ct);
                GameStreamStatusChanged?.Invoke(this, GameStreamStatus.Connected);

                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The linked source lets one pass cancel its own send and receive tasks without
                // cancelling the whole client.
                var sendTask = Task.Run(() => SendTaskThreadMain(streamingCall.RequestStream, linkedCts.Token), ct);
                var receiveTask = Task.Run(() => ReceiveTaskThreadMain(streamingCall.ResponseStream,
                    linkedCts.Token), ct);

                // Wait for either task to complete or fail
                try
                {
                    // The outer await rethrows the first finished task's exception, so a failed
                    // send or receive reaches the handlers below.
                    await await Task.WhenAny(receiveTask, sendTask);
                }
                catch (RpcException e)
                {
                    // Rejected tokens and unknown games end the connection for good; other RPC
                    // errors are treated as transient.
                    if (e.StatusCode == StatusCode.Unauthenticated || e.StatusCode == StatusCode.NotFound)
                    {
                        Game.LogError($"Server Rejected Game Connection: {e.StatusCode}, {e.Message}");
                        RpcExceptionOccurred?.Invoke(this, e.StatusCode);
                        return;
                    }
                    Game.Log($"Transient fault, re-connecting...");
                }
                catch (OperationCanceledException)
                {
                    // Expected during cancellation
                }
                catch (System.Exception e)
                {
                    Game.LogError($"ReceiveTask exception: {e}");
                    GameConnectionFailed?.Invoke(this, GameConnectionFailureReason.NetworkError);
                    return;
                }

                // Completing the request stream here comes before cancelling, so the server sees
                // the client's half close; not when the client itself is cancelled (Dispose,
                // Disconnect), where a write may still be in progress and the call ends anyway.
                if (!ct.IsCancellationRequested)
                    await streamingCall.RequestStream.CompleteAsync();
                GameStreamStatusChanged?.Invoke(this, GameStreamStatus.ConnectionLost);
                
                // Cancel both tasks to prevent hanging, suppress errors
                linkedCts.Cancel();
                // Both tasks are awaited after cancellation so none still reads the shared send
                // channel when the next pass starts.
                try { await Task.WhenAll(receiveTask, sendTask); }
                catch { /* suppress errors during cancellation cleanup */ }
            }
        }
        catch (OperationCanceledException)
        {
            // Expected
        }
    }

    /// <summary>
    /// Completing the send channel ends the action reader loop; later actions are refused by
    /// TryWrite.
    /// </summary>
    public void Disconnect()
    {
        if (_networkManagerTask is not null)
        {
            _canceller.Cancel();
            _sendChannel.Writer.Complete();
        }
    }

    public void SendPlayerAction(PlayerAction action)
    {
        // Strip debug field to avoid sending unnecessary data
        action.Player = new Player { Id = action.Player.Id };
        _sendChannel.Writer.TryWrite(action);
    }

    public void Dispose()
    {
        _canceller.Cancel();
        // Blocks until the connection task ends; only the game stream is awaited, not the cursor
        // stream.
        _networkManagerTask?.Wait();
    }

    private async Task ReceiveTaskThreadMain(
        IAsyncStreamReader<GameStateUpdate> responseStream,
        CancellationToken ct)
    {
        await foreach (var update in responseStream.ReadAllAsync(ct))
        {
            GameStateUpdated?.Invoke(this, update);
        }
    }

    private async Task SendTaskThreadMain(
        IClientStreamWriter<PlayerAction> sendStream,
        CancellationToken ct)
    {
        // The channel is shared across reconnects, so actions written while disconnected are sent
        // once a new pass starts.
        await foreach (var action in _sendChannel.Reader.ReadAllAsync(ct))
        {
            await sendStream.WriteAsync(action, ct);
        }
    }
    
    private async Task CursorStreamTaskThreadMain(
        GameReference gameRef,
        CancellationToken ct)
    {
        var metadata = new Metadata
        {
            { "authorization", $"Bearer {Game.Instance.User.AccessToken}" },
            { "x-game-id", gameRef.GameId }
        };
        var client = new GameService.GameServiceClient(Game.Instance.GetGameGrpcChannel(gameRef.GameServer));

        try
        {
            // Call ShareCursorPositions - separate RPC just for cursor sharing
            using var streamingCall = client.ShareCursorPositions(metadata, DateTime.UtcNow.AddDays(1d), ct);

            var sendTask = Task.Run(() => CursorSendTaskThreadMain(streamingCall.RequestStream, ct), ct);
            var receiveTask = Task.Run(() => CursorReceiveTaskThreadMain(streamingCall.ResponseStream, ct), ct);

            try
            {
                // WhenAny returns the finished task without throwing, so this catch does not see a
                // send or receive fault; those surface at the WhenAll below.
                await Task.WhenAny(sendTask, receiveTask);
            }
            catch (System.Exception)
            {
                // Cursor stream failures are non-critical
            }

            // The cursor stream never reconnects; once either side ends, the request stream is
            // closed and the method returns.
            await streamingCall.RequestStream.CompleteAsync();
            try
            {
                await Task.WhenAll(sendTask, receiveTask);
            }
            catch { /* suppress cleanup errors */ }
        }
        catch (OperationCanceledException)
        {
            // Expected during cancellation
        }
        catch (System.Exception ex)
        {
            Game.LogError($"Cursor stream error: {ex}");
        }
    }

    private async Task CursorSendTaskThreadMain(
        IClientStreamWriter<CursorPosition> sendStream,
        CancellationToken ct)
    {
        // Only the newest position is read here because the channel holds one item.
        await foreach (var position in _cursorSendChannel.Reader.ReadAllAsync(ct))
        {
            await sendStream.WriteAsync(position, ct);
        }
    }
    
    private async Task CursorReceiveTaskThreadMain(
        IAsyncStreamReader<CursorPositionUpdate> responseStream,
        CancellationToken ct)
    {
        await foreach (var update in responseStream.ReadAllAsync(ct))
        {
            CursorPositionReceived?.Invoke(this, update);
        }
    }
}
