using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Gnostica.Client.Components.Minion;
using Gnostica.Game;
using Godot;

namespace Gnostica.Client.Screens.Tabletop.TurnStates.ActivationHandlers;

/// <summary>
/// What every activation handler shares: the table, the card and the turn state it plays for, the
/// eligible minions, and the board helpers. The interface members a handler does not declare do
/// nothing.
/// </summary>
internal abstract class MinionActivationHandlerBase : IMinionActivationHandler
{
    protected readonly Tabletop _tabletop;
    protected readonly CardIdentifier _cardId;
    protected readonly ActivateCardBaseState _state;
    protected List<CandidateMinion> _eligibleMinions = [];

    protected MinionActivationHandlerBase(Tabletop tabletop, CardIdentifier cardId, ActivateCardBaseState state)
    {
        _tabletop = tabletop;
        _cardId = cardId;
        _state = state;
    }

    public void SetEligibleMinions(IReadOnlyList<CandidateMinion> eligibleMinions) => _eligibleMinions = [.. eligibleMinions];

    void IMinionActivationHandler.SetInteractionStates() { }
    void IMinionActivationHandler.AutoExecuteIfAble() { }
    void IMinionActivationHandler.Exit() { }
    Task IMinionActivationHandler.OnCardClicked(object sender, CardEventArgs e) => Task.CompletedTask;
    void IMinionActivationHandler.OnCardDragStarted(object sender, CardEventArgs e) { }
    Task IMinionActivationHandler.OnCardDropped(object sender, CardDroppedEventArgs e) => Task.CompletedTask;
    Task IMinionActivationHandler.OnMinionClicked(object sender, MinionEventArgs e) => Task.CompletedTask;
    void IMinionActivationHandler.OnMinionDragStarted(object sender, MinionEventArgs e) { }
    Task IMinionActivationHandler.OnMinionDropped(object sender, MinionDroppedEventArgs e) => Task.CompletedTask;
    Task IMinionActivationHandler.OnMinionDisambiguated(object sender, MinionEventArgs e) => Task.CompletedTask;

    /// <summary>The model of the minion that performs the activation.</summary>
    protected static Gnostica.Game.Minion CreateActiveMinionFromCandidate(CandidateMinion candidate) => new()
    {
        Id = new MinionIdentifier { OwnerId = candidate.OwnerId, Ordinal = candidate.Ordinal },
        Size = candidate.Size,
        Orientation = candidate.Orientation,
    };

    /// <summary>The minion pieces standing on a board space; none for no space.</summary>
    protected IEnumerable<Components.Minion.Minion> GetMinionsInTargetSpace(BoardSpace? boardSpace)
        => boardSpace is null
            ? []
            : _tabletop.GetBoardSpaceNode(boardSpace)?.GetChildren().OfType<Components.Minion.Minion>() ?? [];

    /// <summary>The minions on the space the candidate points at, and the candidate's own piece.</summary>
    protected List<Components.Minion.Minion> GetTargetMinionsIncludingActive(CandidateMinion candidate)
    {
        var active = _tabletop.GetTree().GetNodesInGroup(NodeGroupNames.Minions).OfType<Components.Minion.Minion>()
            .Where(m => m.OwnerId.Equals(candidate.OwnerId) && m.Ordinal == candidate.Ordinal);
        return [.. GetMinionsInTargetSpace(candidate.BoardSpacePointedAt).Concat(active).Distinct()];
    }

    /// <summary>Moves the minions of a board-space node onto a wasteland.</summary>
    protected static void ReparentMinionsToWasteland(Node? source, Components.Wasteland.Wasteland wasteland)
        => ReparentMinions(source, wasteland, wasteland.SnapMinionLayout);

    /// <summary>Moves the minions of a board-space node onto a card.</summary>
    protected static void ReparentMinionsToTargetCard(Node? source, Components.Card.Card card)
        => ReparentMinions(source, card, card.SnapMinionLayout);

    private static void ReparentMinions(Node? source, Node2D target, System.Action snapLayout)
    {
        if (source is null) return;
        foreach (var minion in source.GetChildren().OfType<Components.Minion.Minion>())
        {
            minion.Reparent(target, keepGlobalTransform: true);
            minion.Position = DropZone.PositionForOrientation[minion.Orientation];
        }
        snapLayout();
    }

    /// <summary>Keeps the opponents' panel open while one of their minions may be dragged or clicked.</summary>
    protected void LockOtherPlayersPanelForPermittedInteractions()
    {
        if (_tabletop.GetAllOtherPlayerPanels().Any(panel => panel.HasPermittedMinionInteractions()))
        {
            _tabletop.OtherPlayersPanel.LockOpen();
        }
    }
}
