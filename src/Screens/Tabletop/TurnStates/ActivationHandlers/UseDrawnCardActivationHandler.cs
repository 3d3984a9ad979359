/*
 * Lets the player draw a card from the deck and run its effect through a nested
 * ActivateInnerCardState, across more than one state update. In DrawingCard mode the deck is
 * clickable. A click animates a face-down placeholder into the play zone, then appends and
 * proposes a UseDrawnCard activation with an unspecified card id. After an update supplies the
 * real id, AutoExecuteIfAble finds that activation, rewrites the list for the current slot,
 * reveals the card and starts the inner state, which then receives all input. The static cache
 * carries slot 1's candidates from draw time to execution.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Godot;
using Google.Protobuf.Collections;
using Gnostica.Client.Components;
using Gnostica.Client.Components.Card;
using Gnostica.Client.Components.Minion;
using Gnostica.Game;
using Card = Gnostica.Client.Components.Card.Card;

namespace Gnostica.Client.Screens.Tabletop.TurnStates.ActivationHandlers;

internal class UseDrawnCardActivationHandler(Tabletop tabletop, CardIdentifier cardId, ActivateCardBaseState state) :
    MinionActivationHandlerBase(tabletop, cardId, state), IMinionActivationHandler
{
    /// <summary>
    /// The node name of the face-down placeholder inside CardPlayZone, which lets RevealDrawnCard
    /// find it later and reuse or free it.
    /// </summary>
    private const string FoolDrawnPlaceholderName = "FoolDrawnCardPlaceholder";

    /// <summary>
    /// Only DrawingCard enables the deck click; the other two modes disable it.
    /// </summary>
    private HandlerMode _mode = HandlerMode.Unspecified;
    private MinionActivation? _drawActivation;
    private ActivateInnerCardState? _innerCardState;

    /// <summary>
    /// Keyed weakly by tabletop so the cache lives only as long as the tabletop and is shared by
    /// handler instances: slot 1 remembers its candidates when it draws, and the handler that runs
    /// the drawn card after the next state update inherits them, since by then slot 0's draw is
    /// only a Continuation marker (see PrepareCurrentDrawSlot).
    /// </summary>
    private static readonly ConditionalWeakTable<Tabletop, CandidateCache> _candidateCache = new();

    public void AutoExecuteIfAble()
    {
        if (_innerCardState is not null)
            return;

        // The cast in GetActivationList throws if the state's list is not a RepeatedField.
        var activations = GetActivationList();
        // At slot 0 with an empty list, a fresh draw is starting, so candidates cached from an
        // earlier draw are dropped.
        if (_state._minionActivationIndex == 0 && activations.Count == 0)
        {
            _candidateCache.Remove(_tabletop);
        }

        // Picks the first draw whose real card id is known and whose inner activations are empty
        // or contain a Continuation anywhere within them.
        _drawActivation = activations.FirstOrDefault(IsAwaitingExecution);
        if (_drawActivation is not null)
        {
            NormalizeForCurrentDrawSlot(activations, _drawActivation);
            EnterExecuteMode(_drawActivation);
            return;
        }

        // There is nothing to execute yet, so the slot is prepared and the deck is offered for
        // drawing.
        PrepareCurrentDrawSlot(activations);
        // Only slot 1 caches its candidates at draw time, because its execution handler later sees
        // slot 0 as a Continuation marker.
        if (_state._minionActivationIndex == 1)
        {
            RememberCurrentCandidates();
        }

        _mode = HandlerMode.DrawingCard;
        SetInteractionStates();
    }

    public void SetInteractionStates()
    {
        _tabletop.Deck.SetPermittedInteractions(
            _mode == HandlerMode.DrawingCard ? InteractionFlags.Click : InteractionFlags.None);
    }

    public void Exit()
    {
        _innerCardState?.Exit();
        _innerCardState = null;
    }

    public async Task OnCardClicked(object? sender, CardEventArgs e)
    {
        if (_innerCardState is not null)
        {
            _innerCardState.OnCardClicked(sender, e);
            return;
        }

        if (_mode != HandlerMode.DrawingCard)
            return;

        // Mode and deck interaction are reset before the await, so a second click during the
        // animation returns at the mode check.
        _mode = HandlerMode.Unspecified;
        _tabletop.Deck.SetPermittedInteractions(InteractionFlags.None);
        await AnimateFaceDownCardIntoPlayZone();

        // The card id stays Unspecified because the drawn card is not known here.
        // IsAwaitingExecution ignores this activation until an update carries a real id.
        _drawActivation = new MinionActivation()
        {
            Type = MinionActionType.UseDrawnCard,
            InnerAction = new Action
            {
                InnerCard = new InnerCardAction
                {
                    Card = new Gnostica.Game.Card
                    {
                        Id = CardIdentifier.Unspecified
                    }
                }
            }
        };
        _state.AppendActivationToList(_drawActivation);
        _state.ProposeMinionActivation();
    }

    public void OnCardDragStarted(object sender, CardEventArgs e)
    {
        _innerCardState?.OnCardDragStarted(sender, e);
    }

    public Task OnCardDropped(object sender, CardDroppedEventArgs e)
    {
        _innerCardState?.OnCardDropped(sender, e);
        return Task.CompletedTask;
    }

    public Task OnMinionClicked(object sender, MinionEventArgs e)
    {
        _innerCardState?.OnMinionClicked(sender, e);
        return Task.CompletedTask;
    }

    public void OnMinionDragStarted(object sender, MinionEventArgs e)
    {
        _innerCardState?.OnMinionDragStarted(sender, e);
    }

    public Task OnMinionDropped(object sender, MinionDroppedEventArgs e)
    {
        _innerCardState?.OnMinionDropped(sender, e);
        return Task.CompletedTask;
    }

    private void EnterExecuteMode(MinionActivation drawActivation)
    {
        _mode = HandlerMode.ExecutingCard;
        SetInteractionStates();

        // Safe to dereference because IsAwaitingExecution already required a non-null inner card.
        var drawnCard = drawActivation.InnerAction!.InnerCard.Card;
        var innerCard = RevealDrawnCard(drawnCard);
        var proposedAction = _tabletop.ProposedAction;
        var isFromHand = proposedAction.Action?.ActionCase == Action.ActionOneofCase.CardFromHand;
        var originBoardSpace = isFromHand
            ? null
            : proposedAction.Action?.CardFromBoard?.BoardSpace;
        // At slot 1 this merges the current candidates with those cached at draw time.
        var inheritedEligibleMinions = GetInheritedEligibleMinions();

        _innerCardState = new ActivateInnerCardState(
            _state._handler,
            _tabletop,
            innerCard,
            drawActivation,
            OnInnerActivationsComplete,
            isFromHand,
            originBoardSpace,
            inheritedEligibleMinions);
        _state._innerCardRuns = true;
        _innerCardState.Enter();
        _innerCardState.DetermineActionTypesForCard();
    }

    private void OnInnerActivationsComplete()
    {
        _innerCardState!.Exit();
        _innerCardState = null;
        _state._innerCardRuns = false;
        // The cache is cleared here only for slot 1; slot 0's entry is cleared when the next draw
        // starts at slot 0.
        if (_state._minionActivationIndex == 1)
        {
            _candidateCache.Remove(_tabletop);
        }

        _state.ProposeMinionActivation();
    }

    private void RememberCurrentCandidates()
    {
        // ToArray takes a snapshot, so later reassignments of _eligibleMinions do not alter the
        // cached list.
        _candidateCache.GetOrCreateValue(_tabletop).Candidates = _eligibleMinions.ToArray();
    }

    private IReadOnlyList<CandidateMinion> GetInheritedEligibleMinions()
    {
        if (_state._minionActivationIndex != 1 || !_candidateCache.TryGetValue(_tabletop, out var cache))
        {
            return _eligibleMinions;
        }

        var candidates = new List<CandidateMinion>();
        // Current candidates come first, then cached ones, with duplicates removed under
        // CandidateMinion's equality. For example, current [A,B] and cached [B,C] give [A,B,C].
        candidates.AddRange(_eligibleMinions.Concat(cache.Candidates).Distinct());
        return candidates;
    }

    private RepeatedField<MinionActivation> GetActivationList()
    {
        return (RepeatedField<MinionActivation>)_state.GetCurrentActivationsForHandler();
    }

    private void NormalizeForCurrentDrawSlot(RepeatedField<MinionActivation> activations, MinionActivation drawActivation)
    {
        // Rebuilds the shared list in place: slot 0 becomes [draw], and slot 1 becomes
        // [Continuation, draw].
        activations.Clear();
        if (_state._minionActivationIndex == 1)
        {
            activations.Add(new MinionActivation
            {
                Type = MinionActionType.Continuation
            });
        }

        activations.Add(drawActivation);
    }

    private void PrepareCurrentDrawSlot(RepeatedField<MinionActivation> activations)
    {
        // Acts only at slot 1 when the first entry is a UseDrawnCard. In that case [UseDrawnCard]
        // becomes [Continuation]; every other case is left untouched.
        if (_state._minionActivationIndex != 1 ||
            activations.Count == 0 ||
            activations[0].Type != MinionActionType.UseDrawnCard)
        {
            return;
        }

        activations.Clear();
        activations.Add(new MinionActivation
        {
            Type = MinionActionType.Continuation
        });
    }

    private Card RevealDrawnCard(Gnostica.Game.Card drawnCard)
    {
        // Handles three cases. If a node for the real card exists, the placeholder is freed and
        // that node is flipped. If only the placeholder exists, it is renamed and given the id. If
        // neither exists, a new card is instantiated.
        var existingPlaceholder = _tabletop.CardPlayZone.GetNodeOrNull<Card>(FoolDrawnPlaceholderName);
        var existingCard = _tabletop.CardPlayZone.GetCardNode(drawnCard.Id);
        if (existingCard is not null)
        {
            existingPlaceholder?.QueueFree();
            existingCard.AnimateFaceUp();
            return existingCard;
        }

        if (existingPlaceholder is null)
        {
            existingPlaceholder = _tabletop.InstantiateCard(drawnCard.Id);
            existingPlaceholder.Name = drawnCard.Id.ToString();
            existingPlaceholder.Position = Vector2.Zero;
            _tabletop.CardPlayZone.AddChild(existingPlaceholder);
        }
        else
        {
            existingPlaceholder.Name = drawnCard.Id.ToString();
            existingPlaceholder.CardId = drawnCard.Id;
        }

        existingPlaceholder.AnimateFaceUp();
        // Relays out the play zone after a node was added or renamed, so the revealed card takes
        // its slot.
        _tabletop.CardPlayZone.LayoutCards();
        return existingPlaceholder;
    }

    private static bool IsAwaitingExecution(MinionActivation activation)
    {
        var card = activation.InnerAction?.InnerCard?.Card;
        var innerActivations = activation.InnerAction?.InnerCard?.MinionActivations;
        // Examples: an Unspecified id gives false; a real id with an empty inner list gives true;
        // a real id with a Continuation nested two levels deep also gives true.
        return activation.Type == MinionActionType.UseDrawnCard &&
               card is not null &&
               card.Id != CardIdentifier.Unspecified &&
               (innerActivations is null ||
                innerActivations.Count == 0 ||
                ContainsContinuation(innerActivations));
    }

    private static bool ContainsContinuation(IEnumerable<MinionActivation> activations)
    {
        // Recurses through each nested inner card's activations, treating a missing list as empty.
        return activations.Any(activation =>
            activation.Type == MinionActionType.Continuation ||
            ContainsContinuation(activation.InnerAction?.InnerCard?.MinionActivations ?? []));
    }

    private async Task AnimateFaceDownCardIntoPlayZone()
    {
        // The placeholder starts at the deck's canvas position on HudLayer with ZIndex 100, so it
        // draws above the board during the flight.
        var placeholder = _tabletop.InstantiateCard(CardIdentifier.Unspecified);
        placeholder.Name = FoolDrawnPlaceholderName;
        placeholder.Face = Card.CardFacing.FaceDown;
        placeholder.ZIndex = 100;
        placeholder.Position = _tabletop.Deck.GetGlobalTransformWithCanvas().Origin;
        _tabletop.HudLayer.AddChild(placeholder);

        var targetPosition = _tabletop.CardPlayZone.GetGlobalTransformWithCanvas().Origin;
        // Scale and position tween in parallel over 0.4 s with a cubic transition; the await
        // resumes on the tween's Finished signal.
        var tween = _tabletop.CreateTween().SetParallel().SetTrans(Tween.TransitionType.Cubic);
        tween.TweenProperty(placeholder, PropertyNodePaths.Scale, Vector2.One, 0.4f);
        tween.TweenProperty(placeholder, PropertyNodePaths.Position, targetPosition, 0.4f);
        await _tabletop.ToSignal(tween, Tween.SignalName.Finished);

        // After landing, the placeholder moves into CardPlayZone, its ZIndex returns to 0, and the
        // deck's DrawCard runs only once the animation has ended.
        placeholder.Reparent(_tabletop.CardPlayZone);
        placeholder.Position = Vector2.Zero;
        _tabletop.CardPlayZone.LayoutCards();
        placeholder.ZIndex = 0;
        placeholder.PlayTableSfx();
        _tabletop.Deck.DrawCard();
    }

    private sealed class CandidateCache
    {
        public IReadOnlyList<CandidateMinion> Candidates { get; set; } = [];
    }

    private enum HandlerMode
    {
        Unspecified,
        DrawingCard,
        ExecutingCard,
    }
}
