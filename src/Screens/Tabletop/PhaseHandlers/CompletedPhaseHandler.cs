/*
 * Handles the finished game phase: every member is a no-op, and updates complete at once without
 * being read.
 */
using System.Threading.Tasks;
using Gnostica.Game;

namespace Gnostica.Client.Screens.Tabletop.PhaseHandlers;

internal class CompletedPhaseHandler : IGamePhaseHandler {
    public void EndTurn() {
    }

    public void Enter() {
    }

    public void Exit() {
    }

    public Task HandleGameStateUpdate(GameStateUpdate _) {
        return Task.CompletedTask;
    }

    public void RestartTurn() {
    }
}
