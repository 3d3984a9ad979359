/*
 * Runs the activation of one played card during a player's main-phase turn. It maps the card to an
 * ordered list of minion activation handlers and steps through them one at a time.
 * _minionActivationIndex selects the handler that receives click, drag and drop events.
 * ProposeMinionActivation advances that index, re-proposes the player action and begins the next
 * step until every handler has proposed. Subclasses pass their activation list to Enter(list) and
 * choose the eligible minions for each step, and DetermineActionTypesForCard reads that list to
 * pick the starting step. Fool, High Priestess, Justice and World can resume part-way through an
 * in-progress action, and Skip can replace a following Continuation step with another step type.
 */
using Gnostica.Game;
using Godot;
using Google.Protobuf.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using Gnostica.Client.Components;
using Gnostica.Client.Components.Card;
using Gnostica.Client.Components.Minion;
using Gnostica.Client.Screens.Tabletop.PhaseHandlers;
using Gnostica.Client.Screens.Tabletop.TurnStates.ActivationHandlers;

namespace Gnostica.Client.Screens.Tabletop.TurnStates;
using Game = Gnostica.Game.Game;

/// <summary>
/// Derived states implement Enter(), which must call Enter(list) before
/// DetermineActionTypesForCard. They also implement UpdateActivatableMinions, which decides which
/// minions each step offers.
/// </summary>
internal abstract class ActivateCardBaseState : IPlayerTurnState
{
    /// <summary>
    /// Exit reads this value to decide whether the step in flight still has to be proposed on the
    /// way out.
    /// </summary>
    protected enum SubState
    {
        AwaitingMinionActivationAction,
        AllActivationsProposed,
    }
    
    /// <summary>
    /// This is the owning phase handler. It is used to reset interaction state, clear drop zones
    /// and switch to AwaitingActionState on an unknown card.
    /// </summary>
    internal readonly MainPhaseHandler _handler;
    protected readonly Tabletop _tabletop;
    /// <summary>
    /// This is the client-side card node. Its CardId selects the handlers, and its BoardSpace
    /// places the Magician panel when the card was played from the board.
    /// </summary>
    protected Gnostica.Client.Components.Card.Card _card;

    protected SubState _subState = SubState.AwaitingMinionActivationAction;
    
    /// <summary>
    /// The constructor builds this from the client card's id and sets no other field.
    /// </summary>
    internal Gnostica.Game.Card _activatedCard;
    /// <summary>
    /// This indexes _activationHandlers. It equals the handler count once every step has been
    /// proposed.
    /// </summary>
    internal int _minionActivationIndex;
    /// <summary>Set by the handler that runs an inner card's state (World, Fool) while that state runs.</summary>
    internal bool _innerCardRuns;

    private MinionDisambiguationPanel _minionDisambiguationPanel;
    private MagicianDisambiguationPanel _magicianDisambiguationPanel;

    /// <summary>
    /// The order of this list is the order in which steps are taken. DetermineActionTypesForCard
    /// rebuilds it, and ProposeSkipActivation may replace one entry.
    /// </summary>
    protected readonly List<IMinionActivationHandler> _activationHandlers = [];
    /// <summary>
    /// List indexing throws when the index has run past the last handler, so callers check the
    /// index against Count before using this.
    /// </summary>
    private IMinionActivationHandler CurrentActivationHandler => _activationHandlers[_minionActivationIndex];

    /// <summary>
    /// Each state instance loads both panel scenes when it is constructed, even if it never shows
    /// them.
    /// </summary>
    private readonly PackedScene _minionDisambiguationPanelScene =
        ResourceLoader.Load<PackedScene>("res://scenes/screens/tabletop/minion_disambiguation_panel.tscn");

    private readonly PackedScene _magicianDisambiguationPanelScene =
        ResourceLoader.Load<PackedScene>("res://scenes/screens/tabletop/magician_disambiguation_panel.tscn");

    internal ActivateCardBaseState(MainPhaseHandler handler, Tabletop tabletop, Gnostica.Client.Components.Card.Card card)
    {
        _handler = handler;
        _tabletop = tabletop;
        _card = card;

        // Only Id is filled in here.
        _activatedCard = new Gnostica.Game.Card { Id = card.CardId };
    }

    protected void Enter(RepeatedField<MinionActivation> activationList)
    {
        // The field is a reference to the caller's RepeatedField, so appends through
        // AppendActivationToList land in the subclass's own list.
        _activationList = activationList;
        _handler.ResetInteractionState();

        _subState = SubState.AwaitingMinionActivationAction;
        _minionActivationIndex = 0;
        // Exit removes this subscription, so every Enter must be paired with an Exit.
        _tabletop.GetTurnGuidancePanel().SkipButtonClicked += OnSkipActionClicked;
    }
    
    public abstract void Enter();
    
    public virtual void Exit()
    {
        // Leaving while a step is still pending proposes it, which advances the index one last
        // time. After RestartTurn, or after the last step, this is skipped.
        if (_subState != SubState.AllActivationsProposed)
        {
            ProposeMinionActivation();
        }

        _tabletop.GetTurnGuidancePanel().SkipButtonClicked -= OnSkipActionClicked;

        // These null-conditional accesses do nothing when a panel was never shown or was already
        // dismissed.
        _minionDisambiguationPanel?.MinionSelected -= OnMinionDisambiguated;
        _minionDisambiguationPanel?.QueueFree();
        _minionDisambiguationPanel = null;

        _magicianDisambiguationPanel?.MagicianActionDisambiguated -= OnMagicianDisambiguated;
        _magicianDisambiguationPanel?.QueueFree();
        _magicianDisambiguationPanel = null;

        // Every handler is exited, not just the current one.
        foreach (IMinionActivationHandler handler in _activationHandlers)
        {
            handler.Exit();
        }
    }

    public void RestartTurn()
    {
        // Marking every step as proposed stops the following Exit from proposing the step in
        // flight.
        _subState = SubState.AllActivationsProposed;
    }

    /// <summary>
    /// This is true only while the first handler is the current step.
    /// </summary>
    internal bool IsFirstAction => _minionActivationIndex == 0;

// -------------------- Action flow --------------------

    internal virtual void AppendActivationToList(MinionActivation activation)
    {
        // This is virtual so subclasses can send appended activations somewhere other than the
        // list given to Enter.
        _activationList.Add(activation);
    }

    protected virtual IEnumerable<MinionActivation> GetCurrentActivations()
    {
        // Every BeginActivationStep call in this class goes through this method, so an override
        // changes what each step is given as previous activations.
        return _activationList;
    }

    internal IEnumerable<MinionActivation> GetCurrentActivationsForHandler()
    {
        // This is an internal entry point that gives the same result, including any override, to
        // callers outside the subclass hierarchy.
        return GetCurrentActivations();
    }

    protected IReadOnlyList<CandidateMinion> GetAllOwnMinionCandidates()
    {
        // The list returns only the local player's minions.
        var selfId = _tabletop.Self.Id;

        var minions = new List<CandidateMinion>();
        // Minion nodes are scanned across the whole tree. Those not sitting in a board space are
        // dropped, and each kept minion is paired with the space it faces.
        minions.AddRange(_tabletop.GetTree().GetNodesInGroup(NodeGroupNames.Minions)
            .Cast<Gnostica.Client.Components.Minion.Minion>()
            .Where(m => m.IsInABoardSpace && m.OwnerId.Equals(selfId))
            .Select(m => new CandidateMinion(
                m.OwnerId,
                m.Ordinal,
                m.Size,
                m.Orientation,
                m.BoardSpace,
                GetBoardSpacePointedAt(m.BoardSpace, m.Orientation))
            ));

        return minions;
    }

/*
 * Pre-continuation minions are any minions which have been activated "pre" continuation, so minions
 * which may themselves be activatable as magician in the post-continuation activations.
 * 
 * Minions may not have been activated at all, if they've not yet been created, in which case they need to be
 * taken from the activation list.
 *
 * Minions could also be in the activation list even if they've already been created, e.g. if they've been activated
 * with e.g. shrink or move. In this case, take their most up-to-date activation from the activation list
 * instead 
 */
    protected (IReadOnlyList<CandidateMinion> candidates, IReadOnlyList<CandidateMinion> deactivatedCandidates)
        GetMinionCandidatesOnBoardSpace(BoardSpace boardSpace, IEnumerable<MinionActivation> previousActivations)
    {
        // The first list holds the local player's minions that are currently children of the given
        // board space node. The second holds those minions named in previous activations that are
        // still on the board.
        var selfId = _tabletop.Self.Id;

        var candidates = _tabletop.GetBoardSpaceNode(boardSpace).GetChildren().OfType<Gnostica.Client.Components.Minion.Minion>()
            .Where(m => m.OwnerId.Equals(selfId))
            .Select(m => new CandidateMinion(
                m.OwnerId,
                m.Ordinal,
                m.Size,
                m.Orientation,
                m.BoardSpace,
                GetBoardSpacePointedAt(m.BoardSpace, m.Orientation))
            )
            .ToList();

        var deactivatedCandidates = new List<CandidateMinion>();

        // With no previous activations the tree scan is skipped and the second list stays empty.
        if (previousActivations.Any())
        {
            var minionNodes = _tabletop.GetTree().GetNodesInGroup(NodeGroupNames.Minions)
                .Cast<Gnostica.Client.Components.Minion.Minion>();

            // The replacement minion wins over the target. A minion named in several activations
            // is added once per activation, so the list can repeat entries and can overlap the
            // first list.
            foreach (var m in previousActivations.Select(a => a.ReplacementMinion ?? a.TargetMinion).Where(m => m != null && m.Id.OwnerId.Equals(selfId)))
            {
                // The match is by owner and ordinal against live nodes on the board, so a minion recorded in
                // an activation but not present there (not yet made, or sent to the stash) is left out of
                // the deactivated list.
                var foundMinion = minionNodes.FirstOrDefault(n => n.IsInABoardSpace && n.OwnerId.Equals(m!.Id.OwnerId) && n.Ordinal == m.Id.Ordinal);
                if (foundMinion != null)
                {
                    deactivatedCandidates.Add(new CandidateMinion(
                        foundMinion.OwnerId,
                        foundMinion.Ordinal,
                        foundMinion.Size,
                        foundMinion.Orientation,
                        foundMinion.BoardSpace,
                        GetBoardSpacePointedAt(foundMinion.BoardSpace, foundMinion.Orientation)));
                }
            }
        }

        return (candidates, deactivatedCandidates);
    }

    protected IReadOnlyList<CandidateMinion> GetPreContinuationActivatedMinionCandidates(RepeatedField<MinionActivation> preContinuationActivations)
    {
        // Results are built from recorded activations, not from live nodes, so minions that do not
        // exist yet still appear here.
        IList<CandidateMinion> preContinuationCandidates = new List<CandidateMinion>();
        string selfId = _tabletop.Self.Id;

        foreach (var activation in preContinuationActivations)
        {
            // Where an activation swaps a minion, the replacement is the one it leaves behind, so
            // it is taken ahead of the target.
            var eligibleMinion = activation.ReplacementMinion ?? activation.TargetMinion;

            if (eligibleMinion != null && eligibleMinion.Id.OwnerId.Equals(selfId))
            {
                preContinuationCandidates.Add(new CandidateMinion(
                    eligibleMinion.Id.OwnerId,
                    eligibleMinion.Id.Ordinal,
                    eligibleMinion.Size,
                    eligibleMinion.Orientation,
                    new BoardSpace { X = activation.DestinationBoardSpace.X, Y = activation.DestinationBoardSpace.Y },
                    GetBoardSpacePointedAt(activation.DestinationBoardSpace, eligibleMinion.Orientation)));
            }

            // The inner card's activations are collected recursively and appended after this
            // activation's own entry. For example, a move to (2,3) whose inner card creates a
            // minion at (4,1) yields the moved minion, then the created one.
            if (activation.InnerAction != null)
            {
                preContinuationCandidates = preContinuationCandidates.Concat(
                    GetPreContinuationActivatedMinionCandidates(activation.InnerAction.InnerCard.MinionActivations)
                ).ToList();
            }
        }

        // The caller receives an array snapshot rather than the working list.
        return preContinuationCandidates.ToArray();
    }
    
    /// <summary>
    /// This returns the board space one step away in the minion's facing direction. North decreases
    /// Y and South increases it.
    /// </summary>
    private BoardSpace GetBoardSpacePointedAt(BoardSpace origin, MinionOrientation orientation)
    {
        var boardSpaceX = origin.X;
        var boardSpaceY = origin.Y;

        // For example, a minion at (3,3) facing East points at (4,3). Any other orientation value
        // leaves the coordinates unchanged and looks up the origin itself.
        switch (orientation)
        {
            case MinionOrientation.North:
                boardSpaceY -= 1;
                break;
            case MinionOrientation.East:
                boardSpaceX += 1;
                break;
            case MinionOrientation.South:
                boardSpaceY += 1;
                break;
            case MinionOrientation.West:
                boardSpaceX -= 1;
                break;

            default:
                break;
        }

        // This is null when no board space has those coordinates, for example when facing off the
        // edge of the board.
        return _tabletop.GameState.Board.FirstOrDefault(bs => bs.X == boardSpaceX && bs.Y == boardSpaceY);
    }

// -------------------- Minion selection (click / drag) --------------------

    private void OnMinionDisambiguated(object sender, MinionEventArgs e)
    {
        // The handler is detached and the panel freed before forwarding, so the choice is handled
        // once and the panel field is clear for the next use.
        _minionDisambiguationPanel!.MinionSelected -= OnMinionDisambiguated;
        _minionDisambiguationPanel.QueueFree();
        _minionDisambiguationPanel = null;

        // The selection goes to whichever step is current when the player picks.
        CurrentActivationHandler.OnMinionDisambiguated(sender, e);
    }

    /// <summary>
    /// Activation handlers call this when a destination holds several eligible minions. The panel
    /// sits over the activation's destination space.
    /// </summary>
    public void ShowMinionDisambiguationPanel(MinionActivation activation, IEnumerable<Gnostica.Game.Minion> selectableMinions)
    {
        _minionDisambiguationPanel = _minionDisambiguationPanelScene.Instantiate<MinionDisambiguationPanel>();
        _minionDisambiguationPanel.Tabletop = _tabletop;
        _minionDisambiguationPanel.MinionActivation = activation;
        // The selectable minions are copied to an array so a lazy sequence is evaluated once.
        _minionDisambiguationPanel.SelectableMinions = selectableMinions.ToArray();

        _minionDisambiguationPanel.MinionSelected += OnMinionDisambiguated;

        _minionDisambiguationPanel.Position = Tabletop.ComputeBoardSpacePosition(activation.DestinationBoardSpace);
        _tabletop.PlayArea.AddChild(_minionDisambiguationPanel);
    }

    /// <summary>
    /// Event handlers are async void, so an exception from the awaited handler call is raised on
    /// the synchronization context rather than returned to the sender.
    /// </summary>
    public async void OnCardClicked(object sender, CardEventArgs e)
    {
        await CurrentActivationHandler?.OnCardClicked(sender, e);
    }

    public void OnCardDragEnded(object sender, CardEventArgs e)
    {
        // Ending a drag always clears drop zones and restores the players panel, whatever the
        // current handler did.
        _handler.RemoveAllDropZones();
        _tabletop.OtherPlayersPanel.RestoreAfterCancelledDrag();
    }

    public void OnCardDragStarted(object sender, CardEventArgs e)
    {
        // The players panel is closed before the handler sees the drag start.
        _tabletop.OtherPlayersPanel.CloseWhileDragging();
        CurrentActivationHandler?.OnCardDragStarted(sender, e);
    }

    public async void OnCardDropped(object sender, CardDroppedEventArgs e)
    {
        await CurrentActivationHandler.OnCardDropped(sender, e);
    }

    public async void OnMinionClicked(object sender, MinionEventArgs e)
    {
        await CurrentActivationHandler.OnMinionClicked(sender, e);
    }


    public void OnMinionDragEnded(object sender, MinionEventArgs e)
    {
        _handler.RemoveAllDropZones();
        _tabletop.OtherPlayersPanel.RestoreAfterCancelledDrag();
    }

    public void OnMinionDragStarted(object sender, MinionEventArgs e)
    {
        _tabletop.OtherPlayersPanel.CloseWhileDragging();
        CurrentActivationHandler.OnMinionDragStarted(sender, e);
    }

    public async void OnMinionDropped(object sender, MinionDroppedEventArgs e)
    {
        await CurrentActivationHandler.OnMinionDropped(sender, e);
    }

// -------------------- Action determination --------------------

    protected internal void BeginActivationStep(IEnumerable<MinionActivation> previousActivations)
    {
        // Each step starts from a reset interaction state. The card is then marked as activated
        // for the local player's colour.
        _handler.ResetInteractionState();

        _card.SetPermittedInteractions(InteractionFlags.Activated, _tabletop.Self.Color);

        // The subclass decides which minions this step may act on, given what has already been
        // recorded.
        var declaredMinions = UpdateActivatableMinions(previousActivations);
        // Distinct relies on CandidateMinion's equality, so repeats from the candidate queries
        // collapse only to the extent that type compares them as equal.
        CurrentActivationHandler?.SetEligibleMinions([.. declaredMinions.Distinct()]);

        // The null-conditional on the previous line does not guard this call. The current handler
        // is expected to exist here.
        CurrentActivationHandler!.SetInteractionStates();
        // Auto-execution comes last, after the handler has its eligible minions and interaction
        // states.
        CurrentActivationHandler.AutoExecuteIfAble();
    }

    protected abstract IReadOnlyList<CandidateMinion> UpdateActivatableMinions(IEnumerable<MinionActivation> previousActivations);

    protected internal virtual void DetermineActionTypesForCard()
    {
        var cardId = _card.CardId;

        // The list is rebuilt from scratch each time, so calling this again replaces all
        // previously chosen handlers.
        _activationHandlers.Clear();

        // These range patterns compare the enum's underlying values. They rely on each suit's
        // fourteen members being declared contiguously.
        if (cardId is >= CardIdentifier.C01 and <= CardIdentifier.C14)
        {
            _activationHandlers.Add(new CreateActivationHandler(_tabletop, cardId, this));
        }
        else if (cardId is >= CardIdentifier.G01 and <= CardIdentifier.G14)
        {
            _activationHandlers.Add(new GrowActivationHandler(_tabletop, cardId, this));
        }
        else if (cardId is >= CardIdentifier.M01 and <= CardIdentifier.M14)
        {
            _activationHandlers.Add(new MoveActivationHandler(_tabletop, cardId, this));
        }
        else if (cardId is >= CardIdentifier.S01 and <= CardIdentifier.S14)
        {
            _activationHandlers.Add(new ShrinkActivationHandler(_tabletop, cardId, this));
        }
        else
        {
            switch (cardId)
            {
                case CardIdentifier.A00Fool:
                    // First Fool activation
                    if (_tabletop.GameState.InProgressAction == null)
                    {
                        _activationHandlers.Add(new UseDrawnCardActivationHandler(_tabletop, cardId, this));
                        _activationHandlers.Add(new ContinuationActivationHandler(_tabletop, cardId, this));
                    }
                    // Continuation after a Fool release: the replayed pre-continuation activations
                    // also contain a Continuation (e.g. move preceded by continue). Determine which
                    // shape this activation has so the activation indices line up with the handlers.
                    else
                    {
                        // Anything other than the CardFromHand case is read as CardFromBoard.
                        var foolActivations = _tabletop.GameState.InProgressAction.Action?.ActionCase == Gnostica.Game.Action.ActionOneofCase.CardFromHand
                            ? _tabletop.GameState.InProgressAction.Action.CardFromHand.MinionActivations
                            : _tabletop.GameState.InProgressAction.Action.CardFromBoard.MinionActivations;
                        var firstActivation = foolActivations.Count > 0 ? foolActivations[0] : null;
                        var secondActivation = foolActivations.Count > 1 ? foolActivations[1] : null;
                        var firstIsDrawUse = firstActivation?.Type == MinionActionType.UseDrawnCard;
                        var firstIsContinuation = firstActivation?.Type == MinionActionType.Continuation;
                        var secondIsContinuation = secondActivation?.Type == MinionActionType.Continuation;
                        // A draw-wrap (Magician etc. dealt out for the free move) carries the Continuation
                        // after the UseDrawnCard; that wrap is still to be executed, so treat it as the
                        // UseDrawnCard-led shape below rather than the post-continuation shape.
                        var postContinuation = firstIsContinuation || (firstIsDrawUse && !IsDrawAwaitingExecution(firstActivation)) && secondIsContinuation;

                        // The handler order must mirror the recorded activation order, because
                        // each handler is addressed by the same index as its activation.
                        if (firstIsDrawUse && !postContinuation)
                        {
                            _activationHandlers.Add(new UseDrawnCardActivationHandler(_tabletop, cardId, this));
                            _activationHandlers.Add(new ContinuationActivationHandler(_tabletop, cardId, this));
                        }
                        else
                        {
                            _activationHandlers.Add(new ContinuationActivationHandler(_tabletop, cardId, this));
                            _activationHandlers.Add(new UseDrawnCardActivationHandler(_tabletop, cardId, this));
                        }
                    }
                    break;

                case CardIdentifier.A01Magician:
                    // No handler is added here, so the step check below begins nothing.
                    // OnMagicianDisambiguated adds the handler and begins the step once the player
                    // chooses.
                    ShowMagicianDisambiguationPanel();
                    break;

                case CardIdentifier.A02HighPriestess:
                    // A fresh play discards and draws first, while a resumed action replays the
                    // Continuation first and then discards and draws.
                    if (_tabletop.GameState.InProgressAction == null)
                    {
                        _activationHandlers.Add(new DiscardAndDrawActivationHandler(_tabletop, cardId, this));
                        _activationHandlers.Add(new ContinuationActivationHandler(_tabletop, cardId, this));
                    }
                    else
                    {
                        _activationHandlers.Add(new ContinuationActivationHandler(_tabletop, cardId, this));
                        _activationHandlers.Add(new DiscardAndDrawActivationHandler(_tabletop, cardId, this));
                    }
                    break;

                case CardIdentifier.A03Empress:
                    _activationHandlers.Add(new ReorientActivationHandler(_tabletop, cardId, this));
                    _activationHandlers.Add(new CreateActivationHandler(_tabletop, cardId, this));
                    break;

                case CardIdentifier.A04Emperor:
                    _activationHandlers.Add(new ReorientActivationHandler(_tabletop, cardId, this));
                    _activationHandlers.Add(new MoveActivationHandler(_tabletop, cardId, this));
                    break;

                case CardIdentifier.A05Hierophant:
                    _activationHandlers.Add(new ConvertActivationHandler(_tabletop, cardId, this));
                    break;

                case CardIdentifier.A06Lovers:
                    _activationHandlers.Add(new MoveActivationHandler(_tabletop, cardId, this));
                    _activationHandlers.Add(new CreateActivationHandler(_tabletop, cardId, this));
                    break;

                case CardIdentifier.A07Chariot:
                    _activationHandlers.Add(new MoveActivationHandler(_tabletop, cardId, this));
                    _activationHandlers.Add(new MoveActivationHandler(_tabletop, cardId, this));
                    break;

                case CardIdentifier.A08Strength:
                    _activationHandlers.Add(new GrowActivationHandler(_tabletop, cardId, this));
                    _activationHandlers.Add(new GrowActivationHandler(_tabletop, cardId, this));
                    break;

                case CardIdentifier.A09Hermit:
                    _activationHandlers.Add(new TeleportActivationHandler(_tabletop, cardId, this));
                    break;

                case CardIdentifier.A10WheelOfFortune:
                    _activationHandlers.Add(new CreateActivationHandler(_tabletop, cardId, this));
                    break;

                case CardIdentifier.A11Justice:
                    // On resume, Justice pairs the Continuation with a Shrink step instead of
                    // TradeHands.
                    if (_tabletop.GameState.InProgressAction == null)
                    {
                        _activationHandlers.Add(new TradeHandsActivationHandler(_tabletop, cardId, this));
                        _activationHandlers.Add(new ContinuationActivationHandler(_tabletop, cardId, this));
                    }
                    else
                    {
                        _activationHandlers.Add(new ContinuationActivationHandler(_tabletop, cardId, this));
                        _activationHandlers.Add(new ShrinkActivationHandler(_tabletop, cardId, this));
                    }
                    break;

                case CardIdentifier.A12HangedMan:
                    _activationHandlers.Add(new MoveActivationHandler(_tabletop, cardId, this));
                    _activationHandlers.Add(new TradeHandsActivationHandler(_tabletop, cardId, this));
                    break;

                case CardIdentifier.A13Death:
                    _activationHandlers.Add(new ShrinkActivationHandler(_tabletop, cardId, this));
                    _activationHandlers.Add(new ShrinkActivationHandler(_tabletop, cardId, this));
                    break;

                case CardIdentifier.A14Temperance:
                    _activationHandlers.Add(new CreateActivationHandler(_tabletop, cardId, this));
                    _activationHandlers.Add(new CreateActivationHandler(_tabletop, cardId, this));
                    break;

                case CardIdentifier.A15Devil:
                    _activationHandlers.Add(new ReorientActivationHandler(_tabletop, cardId, this));
                    _activationHandlers.Add(new ReorientActivationHandler(_tabletop, cardId, this));
                    _activationHandlers.Add(new ReorientActivationHandler(_tabletop, cardId, this));
                    break;

                case CardIdentifier.A16Tower:
                    _activationHandlers.Add(new ReorientActivationHandler(_tabletop, cardId, this));
                    _activationHandlers.Add(new ShrinkActivationHandler(_tabletop, cardId, this));
                    break;

                case CardIdentifier.A17Star:
                    _activationHandlers.Add(new ReorientActivationHandler(_tabletop, cardId, this));
                    _activationHandlers.Add(new GrowActivationHandler(_tabletop, cardId, this));
                    break;

                case CardIdentifier.A18Moon:
                    _activationHandlers.Add(new MoveActivationHandler(_tabletop, cardId, this));
                    _activationHandlers.Add(new ShrinkActivationHandler(_tabletop, cardId, this));
                    break;

                case CardIdentifier.A19Sun:
                    _activationHandlers.Add(new CreateActivationHandler(_tabletop, cardId, this));
                    _activationHandlers.Add(new GrowActivationHandler(_tabletop, cardId, this));
                    break;

                case CardIdentifier.A20Judgement:
                    _activationHandlers.Add(new DrawFromDiscardActivationHandler(_tabletop, cardId, this));

                    break;

                case CardIdentifier.A21World:
                    _activationHandlers.Add(new UseBoardArcanaCardActivationHandler(_tabletop, cardId, this));

                    break;

                default:
                    // The handler list stays empty, so no step begins after the switch.
                    Game.LogError($"Invalid CardId {cardId}");
                    _handler.ChangeState(new AwaitingActionState(_handler, _tabletop));
                    break;

            }
        }

        // A resumed Fool with a drawn card still to execute restarts at that draw rather than
        // after the recorded activations.
        int pendingFoolDrawIndex = cardId == CardIdentifier.A00Fool && _tabletop.GameState.InProgressAction != null
            ? FindPendingFoolDrawIndex(_tabletop.GameState.InProgressAction)
            : -1;
        // A World continued by another World has no processed pre-Continuation activation to skip over.
        bool worldContinueActivation = cardId == CardIdentifier.A21World
                                       && _tabletop.GameState.InProgressAction != null
                                       && _activationList.Count == 1
                                       && _activationList[0].Type == MinionActionType.UseBoardArcanaCard;
        // For example, a Fool with [Continuation, UseDrawnCard awaiting] starts at 1. A World
        // continued by a lone UseBoardArcanaCard starts at 0. An Empress with one recorded
        // activation starts at 1, the Create step.
        _minionActivationIndex = pendingFoolDrawIndex >= 0
            ? pendingFoolDrawIndex
            : worldContinueActivation ? 0 : _activationList.Count;
        // When every handler's activation is already recorded, no step begins here.
        if (_minionActivationIndex < _activationHandlers.Count)
        {
            BeginActivationStep(GetCurrentActivations());
        }
    }

    private void ShowMagicianDisambiguationPanel()
    {
        _magicianDisambiguationPanel = _magicianDisambiguationPanelScene.Instantiate<MagicianDisambiguationPanel>();

        _magicianDisambiguationPanel.MagicianActionDisambiguated += OnMagicianDisambiguated;

        // A card played from hand gets the panel at the origin of the card play zone. A card
        // played from the board gets it over that card's board space.
        if (_tabletop.ProposedAction.Action?.ActionCase == Gnostica.Game.Action.ActionOneofCase.CardFromHand)
        {
            _magicianDisambiguationPanel.Position = Vector2.Zero;
            _tabletop.CardPlayZone.AddChild(_magicianDisambiguationPanel);
        }
        else
        {
            _magicianDisambiguationPanel.Position = Tabletop.ComputeBoardSpacePosition(_card.BoardSpace);
            _tabletop.PlayArea.AddChild(_magicianDisambiguationPanel);
        }
    }

    /// <summary>
    /// This holds the player's Magician choice. Types other than Create, Grow, Shrink and Move add
    /// no handler.
    /// </summary>
    protected MinionActionType _magicianActionType;
    /// <summary>
    /// This is set by Enter(list) and read by the action-flow and index logic.
    /// </summary>
    private RepeatedField<MinionActivation> _activationList;

    /// <summary>
    /// The panel is one-shot. It is unsubscribed and freed before the chosen handler is appended to
    /// the list.
    /// </summary>
    private void OnMagicianDisambiguated(object _, MagicianActionDisambiguationEventArgs e)
    {
        _magicianActionType = e.ActionType;
        _magicianDisambiguationPanel.MagicianActionDisambiguated -= OnMagicianDisambiguated;
        _magicianDisambiguationPanel.QueueFree();
        _magicianDisambiguationPanel = null;

        switch (_magicianActionType)
        {
            case MinionActionType.Create:
                _activationHandlers.Add(new CreateActivationHandler(_tabletop, CardIdentifier.A01Magician, this));
                break;
            case MinionActionType.Grow:
                _activationHandlers.Add(new GrowActivationHandler(_tabletop, CardIdentifier.A01Magician, this));
                break;
            case MinionActionType.Shrink:
                _activationHandlers.Add(new ShrinkActivationHandler(_tabletop, CardIdentifier.A01Magician, this));
                break;
            case MinionActionType.Move:
                _activationHandlers.Add(new MoveActivationHandler(_tabletop, CardIdentifier.A01Magician, this));
                break;
            default:
                break;
        }

        // The action is re-proposed with turn ending disallowed, since the chosen step has not
        // been taken yet.
        _tabletop.ProposePlayerAction(canEndTurn: false);

        // Ensure the first activation handler enters with the current state visible (e.g. move
        // draggables hidden because there's no stored minion to move yet) and gets a chance to
        // auto-place a converted magician straight onto the board.
        if (_activationHandlers.Count > 0)
        {
            BeginActivationStep(GetCurrentActivations());
        }
    }

    internal virtual void ProposeMinionActivation()
    {
        _handler.ResetInteractionState();
        // The index advances first, so the step just finished is counted before the end check.
        _minionActivationIndex++;

        // For example, with two handlers, the first call moves the index 0 to 1 and begins step 1
        // with canEndTurn false. The second call moves it 1 to 2, runs the hook and proposes with
        // canEndTurn true.
        if (_minionActivationIndex >= _activationHandlers.Count)
        {
            _subState = SubState.AllActivationsProposed;
            OnAllActivationsProposed();
        }
        else
        {
            _subState = SubState.AwaitingMinionActivationAction;
        }

        // Turn ending is allowed only once every step has been proposed.
        _tabletop.ProposePlayerAction(canEndTurn: _subState == SubState.AllActivationsProposed);

        if (_minionActivationIndex < _activationHandlers.Count)
        {
            // The next step begins only after the proposal for the one just finished.
            BeginActivationStep(GetCurrentActivations());
        }
    }

    /// <summary>
    /// Subclasses can override this hook. It runs once the last step is proposed, before the action
    /// is proposed with turn ending allowed.
    /// </summary>
    protected virtual void OnAllActivationsProposed()
    {
    }

    internal void ProposeSkipActivation()
    {
        // A Skip is recorded in place of the current step's activation, keeping activation and
        // handler indices aligned.
        AppendActivationToList(new MinionActivation { Type = MinionActionType.Skip });
        // When the next step is a Continuation, skipping the current step replaces that
        // Continuation. High Priestess gets DiscardAndDraw, Fool gets UseDrawnCard and Justice
        // gets Shrink. For example, Justice [TradeHands, Continuation] becomes [TradeHands,
        // Shrink]. Other cards get a new Continuation.
        if (_minionActivationIndex + 1 < _activationHandlers.Count &&
            _activationHandlers[_minionActivationIndex + 1] is ContinuationActivationHandler)
        {
            _activationHandlers[_minionActivationIndex + 1] = _card.CardId switch
            {
                CardIdentifier.A02HighPriestess => new DiscardAndDrawActivationHandler(_tabletop, _card.CardId, this),
                CardIdentifier.A00Fool => new UseDrawnCardActivationHandler(_tabletop, _card.CardId, this),
                CardIdentifier.A11Justice => new ShrinkActivationHandler(_tabletop, _card.CardId, this),
                _ => new ContinuationActivationHandler(_tabletop, _card.CardId, this),
            };
        }
        ProposeMinionActivation();
    }

    private void OnSkipActionClicked(object? sender, EventArgs e)
    {
        // While an inner card's state runs, the Skip is for its step alone, and that state takes it.
        if (_innerCardRuns) return;
        // Skipping with the Magician disambiguation panel still showing leaves it hanging around,
        // so dismiss it instead of just abandoning it.
        if (_magicianDisambiguationPanel != null)
        {
            _magicianDisambiguationPanel.MagicianActionDisambiguated -= OnMagicianDisambiguated;
            _magicianDisambiguationPanel.QueueFree();
            _magicianDisambiguationPanel = null;
        }
        // Skipping then advances exactly like a proposed step.
        ProposeSkipActivation();
    }

    // Finds the first in-progress Fool activation that still needs to be performed: a UseDrawnCard
    // holding a card that has not been executed yet (no continuation/skip replacing it). Returns -1
    // when no such activation exists.
    private static int FindPendingFoolDrawIndex(PlayerAction inProgressAction)
    {
        // The activations are read from whichever oneof case the action uses, as in
        // DetermineActionTypesForCard.
        var activations = inProgressAction.Action?.ActionCase == Gnostica.Game.Action.ActionOneofCase.CardFromHand
            ? inProgressAction.Action.CardFromHand.MinionActivations
            : inProgressAction.Action.CardFromBoard.MinionActivations;
        // Only top-level activations are tested, and the first match wins.
        for (int i = 0; i < activations.Count; i++)
        {
            if (IsDrawAwaitingExecution(activations[i]))
            {
                return i;
            }
        }
        return -1;
    }

    // A UseDrawnCard whose drawn card is still to be executed: it holds a card (not the post-resolution
    // empty special) and either has no activations yet or contains a nested Continuation. Once the
    // drawn card is executed, the nested re-draw activations replace that Continuation and the flag
    // clears, so finished UseDrawnCards read as complete.
    private static bool IsDrawAwaitingExecution(MinionActivation activation)
    {
        var drawnCard = activation.InnerAction?.InnerCard?.Card;
        var nested = activation.InnerAction?.InnerCard?.MinionActivations;
        // Unspecified marks a draw that has been resolved with no card left to execute.
        return activation.Type == MinionActionType.UseDrawnCard
               && drawnCard != null
               && drawnCard.Id != CardIdentifier.Unspecified
               && (nested == null || nested.Count == 0 || ContainsContinuation(nested));
    }

    /// <summary>
    /// This searches depth-first through inner cards' activations. A missing inner list is treated
    /// as empty, so the recursion stops there.
    /// </summary>
    private static bool ContainsContinuation(IEnumerable<MinionActivation> activations)
    {
        return activations.Any(activation =>
            activation.Type == MinionActionType.Continuation
            || ContainsContinuation(activation.InnerAction?.InnerCard?.MinionActivations
                                    ?? new RepeatedField<MinionActivation>()));
    }

    /// <summary>
    /// The list is changed in place. For example, [Move, Continuation, UseDrawnCard] becomes
    /// [Continuation, UseDrawnCard]: Move turns into a placeholder Continuation, the original
    /// Continuation is removed, and UseDrawnCard is kept.
    /// </summary>
    protected static void SetupMinionActivationsAfterContinuation(RepeatedField<MinionActivation> minionActivations)
    {
        // We don't need to apply continuation effects as we've already processed history up to this point

        for (int i = 0; i < minionActivations.Count; i++)
        {
            if (minionActivations[i].Type == MinionActionType.Continuation)
            {
                // Stepping i back re-tests the element that shifted into this slot. Placeholders
                // written earlier are never revisited, so they stay.
                minionActivations.RemoveAt(i);
                i--;
            }
            else
            {
                if (minionActivations[i].Type != MinionActionType.UseDrawnCard &&
                    minionActivations[i].Type != MinionActionType.UseBoardArcanaCard)
                {
                    // A blank Continuation keeps this slot's position in the list while dropping
                    // its original effect.
                    minionActivations[i] = new MinionActivation { Type = MinionActionType.Continuation };
                }
            }
        }
    }
}
