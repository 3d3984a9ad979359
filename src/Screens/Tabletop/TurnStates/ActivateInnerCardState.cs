/*
 * Runs the turn state for activating a card nested inside an outer minion activation, working
 * directly on that activation's inner list. On entry it notes whether the list already holds a
 * Continuation, which makes this the second turn. For the Fool it also works out which draw is
 * pending. Fool, High Priestess and Justice get fixed handler sequences with a continuation step,
 * and for the Magician the player picks an action type from a panel. Every other card falls back
 * to the base handlers. Once every activation is proposed, the outer callback fires unless the
 * last handler is a continuation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gnostica.Client.Components.Card;
using Gnostica.Client.Screens.Tabletop.PhaseHandlers;
using Gnostica.Client.Screens.Tabletop.TurnStates.ActivationHandlers;
using Gnostica.Game;
using Godot;
using Action = System.Action;
using Card = Gnostica.Client.Components.Card.Card;

namespace Gnostica.Client.Screens.Tabletop.TurnStates;

internal class ActivateInnerCardState : ActivateCardBaseState
{
    private readonly MinionActivation _outerActivation;
    /// <summary>
    /// Invoked from OnAllActivationsProposed to hand control back to the outer activation.
    /// </summary>
    private readonly Action _onInnerActivationsComplete;
    private readonly bool _outerCardPlayedFromHand;
    private readonly BoardSpace _outerCardBoardSpace;
    /// <summary>
    /// Extra minions the outer state treats as eligible. A null argument becomes an empty list in
    /// the constructor.
    /// </summary>
    private readonly IReadOnlyList<CandidateMinion> _inheritedEligibleMinions;

    private IReadOnlyList<CandidateMinion> _preContinuationActivatedMinions;
    private bool _isContinuationTurn;
    private bool _foolIsSecondDraw;
    /// <summary>
    /// Index of the first UseDrawnCard activation whose drawn card still needs resolving, or null
    /// when none does.
    /// </summary>
    private int? _foolPendingDrawIndex;
    private MagicianDisambiguationPanel _magicianDisambiguationPanel;

    public ActivateInnerCardState(
        MainPhaseHandler handler,
        Tabletop tabletop,
        Card activatedCard,
        MinionActivation outerActivation,
        Action onInnerActivationsComplete,
        bool outerCardPlayedFromHand,
        BoardSpace outerCardBoardSpace,
        IReadOnlyList<CandidateMinion> inheritedEligibleMinions = null) :
        base(handler, tabletop, activatedCard)
    {
        _outerActivation = outerActivation;
        _onInnerActivationsComplete = onInnerActivationsComplete;
        _outerCardPlayedFromHand = outerCardPlayedFromHand;
        _outerCardBoardSpace = outerCardBoardSpace;
        _inheritedEligibleMinions = inheritedEligibleMinions ?? [];
        _preContinuationActivatedMinions = [];
    }

    public override void Enter()
    {
        var activations = _outerActivation.EnsureInnerActivations();

        _isContinuationTurn = activations.Any(activation => activation.Type == MinionActionType.Continuation);
        if (_card.CardId == CardIdentifier.A00Fool)
        {
            var drawActivations = activations.ToList();
            // FindIndex returns -1 when nothing matches, and that is mapped to null so
            // StartConfiguredHandlers falls back to counting recorded activations.
            var pendingDrawIndex = drawActivations.FindIndex(IsDrawAwaitingExecution);
            _foolPendingDrawIndex = pendingDrawIndex < 0 ? null : pendingDrawIndex;
            // Example: for [resolved UseDrawnCard, Continuation, pending UseDrawnCard] the first
            // entry is not awaiting, so this is the second draw and the pending index is 2. An
            // empty list gives false.
            _foolIsSecondDraw = drawActivations.Count > 0 && !IsDrawAwaitingExecution(drawActivations[0]);
        }

        if (_isContinuationTurn)
        {
            // Taken before SetupMinionActivationsAfterContinuation rewrites the list, so it sees
            // the stored activations.
            _preContinuationActivatedMinions = GetPreContinuationActivatedMinionCandidates(activations);
            SetupMinionActivationsAfterContinuation(activations);
            // The outer state proposed the action before this rewrite, so the guidance is drawn again.
            _tabletop.ProposePlayerAction(false, canUndo: true);
        }

        Enter(activations);
    }

    public override void Exit()
    {
        CloseMagicianDisambiguationPanel();
        base.Exit();
    }

    protected override IReadOnlyList<CandidateMinion> UpdateActivatableMinions(
        IEnumerable<MinionActivation> previousActivations)
    {
        // When the outer card came from the hand, eligibility is not tied to a board space, so
        // every own minion qualifies.
        if (_outerCardPlayedFromHand)
        {
            return GetAllOwnMinionCandidates();
        }

        var (candidateMinionsInOriginSpace, candidateMinionsInDestSpace) =
            GetMinionCandidatesOnBoardSpace(_outerCardBoardSpace, previousActivations);

        // Built in the same way as for a board-activated card, with the inherited minions added
        // after the origin-space candidates. Distinct keeps each minion's first position.
        return new ValueListWrapper<CandidateMinion>([
            ..candidateMinionsInOriginSpace
                .Concat(_inheritedEligibleMinions)
                .Concat(_preContinuationActivatedMinions)
                .Concat(candidateMinionsInDestSpace)
                .Distinct()
        ]);
    }

    protected override void OnAllActivationsProposed()
    {
        // A trailing continuation handler means the card resumes on a later turn, so the outer
        // flow is not told that it has finished.
        if (_activationHandlers.Count == 0 || _activationHandlers[^1] is not ContinuationActivationHandler)
        {
            _onInnerActivationsComplete();
        }
    }

    protected internal override void DetermineActionTypesForCard()
    {
        // Each special case returns after configuring, so the base configuration never runs for
        // it.
        switch (_card.CardId)
        {
            case CardIdentifier.A00Fool:
                ConfigureFoolHandlers();
                return;
            case CardIdentifier.A01Magician:
                ShowMagicianDisambiguationPanel();
                return;
            case CardIdentifier.A02HighPriestess:
                ConfigureTwoTurnHandlers(
                    new DiscardAndDrawActivationHandler(_tabletop, _card.CardId, this),
                    new DiscardAndDrawActivationHandler(_tabletop, _card.CardId, this));
                return;
            case CardIdentifier.A11Justice:
                ConfigureTwoTurnHandlers(
                    new TradeHandsActivationHandler(_tabletop, _card.CardId, this),
                    new ShrinkActivationHandler(_tabletop, _card.CardId, this));
                return;
            default:
                base.DetermineActionTypesForCard();
                return;
        }
    }

    private void ConfigureFoolHandlers()
    {
        _activationHandlers.Clear();

        // On the second draw the Continuation comes first, matching the order in which the
        // activations were recorded, so handler indexes line up with list positions.
        if (_foolIsSecondDraw)
        {
            _activationHandlers.Add(new ContinuationActivationHandler(_tabletop, _card.CardId, this));
            _activationHandlers.Add(new UseDrawnCardActivationHandler(_tabletop, _card.CardId, this));
            StartConfiguredHandlers(_foolPendingDrawIndex);
            return;
        }

        _activationHandlers.Add(new UseDrawnCardActivationHandler(_tabletop, _card.CardId, this));
        _activationHandlers.Add(new ContinuationActivationHandler(_tabletop, _card.CardId, this));
        StartConfiguredHandlers(_foolPendingDrawIndex);
    }

    private void ConfigureTwoTurnHandlers(
        IMinionActivationHandler firstTurnHandler,
        IMinionActivationHandler secondTurnHandler)
    {
        _activationHandlers.Clear();

        // The handler order mirrors the recorded order: on the first turn the card's action comes
        // before the Continuation, and on the continuation turn the Continuation comes before the
        // second action.
        if (_isContinuationTurn)
        {
            _activationHandlers.Add(new ContinuationActivationHandler(_tabletop, _card.CardId, this));
            _activationHandlers.Add(secondTurnHandler);
        }
        else
        {
            _activationHandlers.Add(firstTurnHandler);
            _activationHandlers.Add(new ContinuationActivationHandler(_tabletop, _card.CardId, this));
        }

        StartConfiguredHandlers();
    }

    private void StartConfiguredHandlers(int? handlerIndex = null)
    {
        // With no index given, the next step is the first activation not yet recorded. Example:
        // with two handlers and one recorded activation the index is 1 and the second handler
        // begins; with two recorded activations nothing starts.
        _minionActivationIndex = handlerIndex ?? GetCurrentActivations().Count();
        if (_minionActivationIndex < _activationHandlers.Count)
        {
            BeginActivationStep(GetCurrentActivations());
        }
    }

    private void ShowMagicianDisambiguationPanel()
    {
        // The panel sits in the card play zone at the origin when the outer card was played from
        // the hand, and otherwise at the outer card's board space position. The action is proposed
        // again while the panel is shown.
        var scene = ResourceLoader.Load<PackedScene>(
            "res://scenes/screens/tabletop/magician_disambiguation_panel.tscn");
        _magicianDisambiguationPanel = scene.Instantiate<MagicianDisambiguationPanel>();
        _magicianDisambiguationPanel.MagicianActionDisambiguated += OnMagicianDisambiguated;

        if (_outerCardPlayedFromHand)
        {
            _magicianDisambiguationPanel.Position = Vector2.Zero;
            _tabletop.CardPlayZone.AddChild(_magicianDisambiguationPanel);
        }
        else
        {
            _magicianDisambiguationPanel.Position = Tabletop.ComputeBoardSpacePosition(_outerCardBoardSpace);
            _tabletop.PlayArea.AddChild(_magicianDisambiguationPanel);
        }

        _tabletop.ProposePlayerAction(false, canUndo: true);
    }

    private void OnMagicianDisambiguated(object sender, MagicianActionDisambiguationEventArgs e)
    {
        CloseMagicianDisambiguationPanel();
        // The chosen type adds one handler to the list; any type other than the four listed
        // throws.
        _activationHandlers.Add(e.ActionType switch
        {
            MinionActionType.Create => new CreateActivationHandler(_tabletop, _card.CardId, this),
            MinionActionType.Grow => new GrowActivationHandler(_tabletop, _card.CardId, this),
            MinionActionType.Move => new MoveActivationHandler(_tabletop, _card.CardId, this),
            MinionActionType.Shrink => new ShrinkActivationHandler(_tabletop, _card.CardId, this),
            _ => throw new ArgumentOutOfRangeException(nameof(e.ActionType), e.ActionType, null)
        });

        StartConfiguredHandlers();
    }

    private void CloseMagicianDisambiguationPanel()
    {
        // Returns early when no panel is open, so Exit can call it in every case.
        if (_magicianDisambiguationPanel == null) return;
        _magicianDisambiguationPanel.MagicianActionDisambiguated -= OnMagicianDisambiguated;
        _magicianDisambiguationPanel.QueueFree();
        _magicianDisambiguationPanel = null;
    }

    private static bool IsDrawAwaitingExecution(MinionActivation activation)
    {
        // A draw is pending when it is a UseDrawnCard activation whose drawn card has a specified
        // id, and that card either has no inner activations yet or holds a Continuation at any
        // depth.
        var drawnCard = activation.InnerAction?.InnerCard?.Card;
        var innerMinionActivations = activation.InnerAction?.InnerCard?.MinionActivations;
        return activation.Type == MinionActionType.UseDrawnCard &&
               drawnCard is { Id: not CardIdentifier.Unspecified } &&
               (innerMinionActivations is not { Count: > 0 } || ContainsContinuation(innerMinionActivations));
    }

    private static bool ContainsContinuation(IEnumerable<MinionActivation> activations)
    {
        // Recurses through nested inner cards, treating a missing nested list as empty.
        return activations.Any(activation =>
            activation.Type == MinionActionType.Continuation ||
            ContainsContinuation(
                activation.InnerAction?.InnerCard?.MinionActivations ?? []
            )
        );
    }
}
