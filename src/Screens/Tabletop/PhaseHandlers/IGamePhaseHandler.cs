/*
 * Holds the phase-handler contract and the setup and unspecified handlers. The setup handler hides
 * the card-play and auction panels and keeps the other-players panel open. It applies full-state
 * updates, and for a partial update it patches the state, then plays the animation for the
 * update's cause, switching phase when the game advances. The unspecified handler waits for a full
 * state, overwrites the tabletop with it, switches phase and removes the loading overlay. Neither
 * handler does anything for EndTurn or RestartTurn.
 */
using Gnostica.Game;
using Gnostica.Client.Components.Wasteland;
using Godot;

using GGolemPlayer = Gnostica.Game.Player;
using GGolemGameState = Gnostica.Game.GameState;
using System.Threading.Tasks;

namespace Gnostica.Client.Screens.Tabletop.PhaseHandlers;
using Game = Gnostica.Game.Game;

/// <summary>
/// What the tabletop does in one game phase: it applies the server's updates and answers the turn
/// controls. The tabletop enters the handler of the phase the game is in and exits the old one.
/// </summary>
internal interface IGamePhaseHandler
{
    void Enter();
    void Exit();
    Task HandleGameStateUpdate(GameStateUpdate update);
    void EndTurn();
    void RestartTurn();
}

internal class SetupPhaseHandler : IGamePhaseHandler
{
    private Tabletop _tabletop;

    public SetupPhaseHandler(Tabletop tabletop)
    {
        _tabletop = tabletop;
    }

    public void EndTurn()
    {
        return;
    }

    public void Enter()
    {
        _tabletop.CardPlayPanel.Visible = false;
        _tabletop.AuctionPanel.Visible = false;
        // Hover grow and shrink is turned off and the panel grown so it stays open through setup;
        // Exit turns hover back on and shrinks it.
        _tabletop.OtherPlayersPanel.EnableHoverGrowShrink = false;
        _tabletop.OtherPlayersPanel.GrowPanel();
    }

    public void Exit()
    {
        _tabletop.OtherPlayersPanel.EnableHoverGrowShrink = true;
        _tabletop.OtherPlayersPanel.ShrinkPanel();
    }

    public async Task HandleGameStateUpdate(GameStateUpdate update)
    {
        // Any DataCase other than full or partial state is ignored.
        switch (update.DataCase)
        {
            case GameStateUpdate.DataOneofCase.FullState:
                _tabletop.ProcessFullStateUpdate(update);
                break;

            case GameStateUpdate.DataOneofCase.PartialState:
                await HandlePartialStateUpdate(update.PartialState);
                break;
        }
    }

    private async Task HandlePartialStateUpdate(PartialGameState partial)
    {
        // The state is patched before the cause picks an animation, and that animation is awaited
        // before this task completes.
        _tabletop.PatchState(partial.State);
        switch (partial.Cause.Action.ActionCase)
        {
            case Gnostica.Game.Action.ActionOneofCase.ShuffleDrawPile:
                await _tabletop.HandleShuffleDrawPile();
                break;

            case Gnostica.Game.Action.ActionOneofCase.DealCard:
                await _tabletop.HandleDealCard(partial);
                break;

            case Gnostica.Game.Action.ActionOneofCase.DealCardToBoard:
                await _tabletop.HandleDealCardToBoard(partial);
                break;

            case Gnostica.Game.Action.ActionOneofCase.AdvanceGamePhase:
                _tabletop.SwitchPhase();
                break;

            default:
                // The state is already patched even for an unexpected cause; only the animation is
                // skipped.
                Game.LogError($"Unexpected partial state during setup: {partial.Cause.Action.ActionCase}");
                break;
        }
    }

    public void RestartTurn()
    {
        return;
    }
}

internal class UnspecifiedPhaseHandler : IGamePhaseHandler
{
    private Tabletop _tabletop;

    public UnspecifiedPhaseHandler(Tabletop tabletop)
    {
        _tabletop = tabletop;
    }

    public void EndTurn()
    {
        return;
    }

    public void Enter()
    {
        _tabletop.CardPlayPanel.Visible = false;
        _tabletop.AuctionPanel.Visible = false;
    }

    public void Exit()
    {
        return;
    }

    public Task HandleGameStateUpdate(GameStateUpdate update)
    {
        // Partial updates are ignored here. The state is overwritten before SwitchPhase, and the
        // loading overlay is removed last.
        if (update.DataCase == GameStateUpdate.DataOneofCase.FullState)
        {
            _tabletop.OverwriteFullState(update);
            _tabletop.SwitchPhase();
            _tabletop.RemoveGameLoadingOverlay();
        }

        return Task.CompletedTask;
    }

    public void RestartTurn()
    {
        return;
    }
}
