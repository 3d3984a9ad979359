// A stand-in for the game server's game itself, not the real one. For now it only greets a game
// stream with the full state; setup, auction and main phase are to be written here.
using System.Collections.Generic;
using System.Threading.Channels;
using Gnostica.Game;
using Grpc.Core;

namespace Gnostica.Server;

public sealed partial class GameSession
{
    private readonly List<(string, ChannelWriter<GameStateUpdate>)> _gameStreams = [];

    /// <summary>A game stream opened (only while IN_PROGRESS, else FailedPrecondition; it gets the full state) or ended.</summary>
    public void SetGameStream(string playerId, ChannelWriter<GameStateUpdate> outbox, bool open)
    {
        lock (_lock)
        {
            if (open && _lifecycle != GameLifecycle.InProgress)
                throw new RpcException(new Status(StatusCode.FailedPrecondition, "The game is not in progress."));
            SetStream(_gameStreams, playerId, outbox, open);
            if (open)
                outbox.TryWrite(FullUpdate());
        }
    }

    /// <summary>Applies one game action. Not written yet: every action is rejected.</summary>
    public void ApplyGameAction(string playerId, PlayerAction action, ChannelWriter<GameStateUpdate> sender)
    {
        lock (_lock)
        {
            sender.TryWrite(Update(Reject(MoveRejectionReason.InvalidMove, "The stand-in does not play the game yet.")));
        }
    }
}
