/*
 * Drives the tabletop during the main game phase. Enter shows the card-play panel and subscribes
 * to card and minion drag, drop and click events on the EventBus, and each event is forwarded to
 * whichever player-turn state object is current. Server updates arrive through
 * HandleGameStateUpdate. Partial updates are patched in two stages around animations that replay
 * other players' actions, and then the turn state is either rebuilt from the game state's
 * in-progress action or cleared when another player is to act. GetMinionActivationAnimation maps
 * each minion activation to the animation, or sequence of animations, that replays it, and Exit
 * tears down the current state and unsubscribes through Dispose.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Gnostica.Client.Components;
using Gnostica.Client.Components.Card;
using Gnostica.Client.Components.Minion;
using Gnostica.Client.Screens.Tabletop.MinionActivationAnimations;
using Gnostica.Client.Screens.Tabletop.TurnStates;
using Gnostica.Game;
using Action = Gnostica.Game.Action;
using Card = Gnostica.Game.Card;
using Minion = Gnostica.Client.Components.Minion.Minion;
using DropZone = Gnostica.Client.Components.Minion.DropZone;

namespace Gnostica.Client.Screens.Tabletop.PhaseHandlers;
using Game = Gnostica.Game.Game;

/// <summary>
/// The handler holds at most one current turn state, and input events reach game logic only through
/// that state, so while it is null the local player can do nothing on the table.
/// </summary>
internal class MainPhaseHandler(Tabletop tabletop) : IGamePhaseHandler, IDisposable
{
  /// <summary>
  /// Every subscription made here is removed by Dispose, so Enter should be paired with Exit; a
  /// second Enter without Exit would subscribe each handler again and every forwarded event would
  /// reach the state twice.
  /// </summary>
  public void Enter()
  {
    tabletop.CardPlayPanel.Visible = true;
    tabletop.AuctionPanel.Visible = false;
    tabletop.AdjustPanelPositionsAndPanCamera(true);

    EventBus.CardDragStarted += OnCardDragStarted;
    EventBus.CardDragEnded += OnCardDragEnded;
    EventBus.CardDropped += OnCardDropped;
    EventBus.CardClicked += OnCardClicked;

    EventBus.MinionDragStarted += OnMinionDragStarted;
    EventBus.MinionDragEnded += OnMinionDragEnded;
    EventBus.MinionDropped += OnMinionDropped;
    EventBus.MinionClicked += OnMinionClicked;

    // On the local player's turn the state machine is rebuilt from any half-finished action in the
    // game state; otherwise every interaction is switched off, active-card highlights included.
    if (tabletop.Self.IsCurrentTurn)
    {
      RestoreInProgressActionState();
    }
    else
    {
      ResetInteractionState(true);
    }
  }

  /// <summary>
  /// The current state exits first so it can undo its own UI changes before the handler drops its
  /// reference and stops listening to events.
  /// </summary>
  public void Exit()
  {
    _currentState?.Exit();
    _currentState = null;
    Dispose();
  }

  #region IDisposable Implementation
  /// <summary>
  /// Set once Dispose has unsubscribed, so any later call returns immediately.
  /// </summary>
  private bool _isDisposed = false;

  public void Dispose()
  {
    if (_isDisposed) return;

    EventBus.CardDragStarted -= OnCardDragStarted;
    EventBus.CardDragEnded -= OnCardDragEnded;
    EventBus.CardDropped -= OnCardDropped;
    EventBus.CardClicked -= OnCardClicked;

    EventBus.MinionDragStarted -= OnMinionDragStarted;
    EventBus.MinionDragEnded -= OnMinionDragEnded;
    EventBus.MinionDropped -= OnMinionDropped;
    EventBus.MinionClicked -= OnMinionClicked;

    _isDisposed = true;
  }
  #endregion

  /// <summary>
  /// Dispatches on which field of the update's oneof is set, and an update with none of the four
  /// cases set is ignored. A rejected move resets the view to the current state, restarts the turn
  /// from it and only then awaits the rejection hint.
  /// </summary>
  public async Task HandleGameStateUpdate(GameStateUpdate update)
  {
    switch (update.DataCase)
    {
      case GameStateUpdate.DataOneofCase.FullState:
        tabletop.ProcessFullStateUpdate(update);
        break;
      case GameStateUpdate.DataOneofCase.ForcedFullState:
        // Applied only in DEBUG builds (the call is compiled out otherwise).
        tabletop.ForceOverwriteFullState(update);
        // After a forced overwrite the previous turn state may not match the board, so it is
        // replaced: a fresh AwaitingActionState on the local turn, or every interaction cleared
        // otherwise.
        if (OS.IsDebugBuild())
        {
          if (tabletop.Self.IsCurrentTurn)
          {
            ChangeState(new AwaitingActionState(this, tabletop));
          }
          else
          {
            ResetInteractionState(true);
          }
        }
        break;
      case GameStateUpdate.DataOneofCase.PartialState:
        await HandlePartialStateUpdate(update.PartialState);
        break;
      case GameStateUpdate.DataOneofCase.Rejection:
        Game.LogError($"Move Rejected: {update.Rejection.Reason}, {update.Rejection.Explanation}");
        // The view must be reset before RestartTurn, because RestartTurn rebuilds the turn state
        // from the game state's in-progress action and looks up the play-zone card.
        tabletop.ResetToCurrentState();
        this.RestartTurn();
        await tabletop.HintPanel.SetHintMoveRejection(update.Rejection.Reason, update.Rejection.Explanation);
        break;

    }
  }

  /// <summary>
  /// Runs as async void so the hint plays without holding up the partial-update pipeline; no caller
  /// awaits it or sees its exceptions.
  /// </summary>
  private async void ShowAnnounceFinalTurnHint(Player p)
  {
    await tabletop.HintPanel.SetAnnounceFinalTurnHint(p);
  }
  /// <summary>
  /// Handles one server change in a fixed order: announce a final turn, patch what the animations
  /// need, replay the cause if it came from the system or another player, apply the rest of the
  /// patch, flip hand and board cards, show any elimination, and finally rebuild or clear the local
  /// turn state.
  /// </summary>
  private async Task HandlePartialStateUpdate(PartialGameState partial)
  {
    // The final-turn hint is shown for any announcing player, the local one included. The player
    // is looked up in the incoming partial state first and falls back to the current game state
    // when the partial state lacks that player; First throws if neither holds it.
    if (partial.Cause.ActorCase == PlayerAction.ActorOneofCase.Player && partial.Cause.Player.HasAnnouncedFinalTurn)
    {
      //Hack to get a player with updated colour and inner card.
      var p = partial.State.Players.FirstOrDefault(player => player.Id.Equals(partial.Cause.Player.Id)) ?? tabletop.GameState.Players.First(player => player.Id.Equals(partial.Cause.Player.Id));
      ShowAnnounceFinalTurnHint(p);
      tabletop.PlayAnnounceFinalTurnSfx();
    }
    tabletop.PatchStatePreAnimations(partial.State);

    // Only system actions and other players' actions are replayed with animations; for the local
    // player's own actions just a discard-and-draw gets extra work here, flipping the local hand
    // cards as needed.
    if (partial.Cause.ActorCase == PlayerAction.ActorOneofCase.System || !partial.Cause.Player.Id.Equals(tabletop.Self.Id))
    {
      // With a null Action the case is null, which reaches default and is logged as unexpected.
      switch (partial.Cause.Action?.ActionCase)
      {
        case Action.ActionOneofCase.ShuffleDrawPile:
          await tabletop.HandleShuffleDrawPile();
          break;
        case Action.ActionOneofCase.AdvanceGamePhase:
          tabletop.SwitchPhase();
          break;
        case Action.ActionOneofCase.PlaceInitialMinion:
          await this.HandlePlaceInitialMinion(partial);
          break;
        // Elimination needs no replay here because it is handled after the patch below, whoever
        // caused it.
        case Action.ActionOneofCase.EliminatePlayer:
          break;
        case Action.ActionOneofCase.ReorientMinion:
          await this.HandleReorientMinion(partial);
          break;
        case Action.ActionOneofCase.DiscardAndDraw:
          await HandleDiscardAndDraw(partial);
          break;
        case Action.ActionOneofCase.CardFromBoard:
          await HandleCardFromBoard(partial);
          break;
        case Action.ActionOneofCase.CardFromHand:
          await HandleCardFromHand(partial);
          break;
        case Action.ActionOneofCase.Pass:
          break;
        default:
          Game.LogError($"Unexpected partial state during main phase: {partial.Cause.Action?.ActionCase}");
          break;

      }
    }
    else
    {
      switch (partial.Cause.Action?.ActionCase)
      {
        case Action.ActionOneofCase.DiscardAndDraw:
          await tabletop.Hand.FlipCardsOverIfNecessary(tabletop.Self.Hand);
          break;
      }
    }
    // The second patch runs after the replay so the animations above operate on the scene as it
    // was before the change.
    tabletop.PatchStatePostAnimations(partial.State);
    // The hand is read from the freshly patched game state by the local player's id rather than
    // from tabletop.Self; First throws if that player is missing.
    await tabletop.Hand.FlipCardsOverIfNecessary(tabletop.GameState.Players.First(p => p.Id.Equals(tabletop.Self.Id)).Hand);
    await tabletop.FlipBoardCardsOverIfNecessary(partial.Cause);

    // The view is reset to the current state and the elimination hint is awaited, so the turn
    // state below is rebuilt only after the hint call completes.
    if (partial.Cause.Action?.ActionCase == Action.ActionOneofCase.EliminatePlayer)
    {
      tabletop.ResetToCurrentState();
      Player eliminatedPlayer = partial.Cause.Action.EliminatePlayer.EliminatedPlayer;
      bool isSelf = eliminatedPlayer.Id.Equals(tabletop.Self.Id);
      await tabletop.HintPanel.SetHintPlayerEliminated(eliminatedPlayer, isSelf);
    }

    //State patched. If the player can take actions, set their state machine to an awaiting action state. Otherwise, set it to null.
    if (tabletop.Self.IsCurrentTurn)
    {
      this.RestoreInProgressActionState();
    }
    else
    {
      // Interactions are cleared before ChangeState(null), so the outgoing state's Exit runs
      // against already-locked controls. The hint names the first player flagged IsCurrentTurn;
      // First throws if none is.
      ResetInteractionState(true);
      ChangeState(null);
      SetHintOtherPlayerTurn(tabletop.GameState.Players.First(p => p.IsCurrentTurn));
    }
  }

  private async void SetHintOtherPlayerTurn(Player p)
  {
    await tabletop.HintPanel.SetHintOtherPlayerTurn(p);
  }

  /// <summary>
  /// Null between turns and after Exit; every EventBus handler below uses ?. so events are dropped
  /// while it is null.
  /// </summary>
  private IPlayerTurnState? _currentState;

  /// <summary>
  /// The old state's Exit always runs before the new state's Enter. Passing null only exits, and
  /// passing the current instance exits and then re-enters it.
  /// </summary>
  internal void ChangeState(IPlayerTurnState? newState)
  {
    _currentState?.Exit();
    _currentState = newState;
    _currentState?.Enter();
  }

  /// <summary>
  /// Locks the whole table: hand, stash, deck and other-player panels accept nothing, every drop
  /// target refuses drops, minions lose all interactions and temporary drop zones are freed.
  /// </summary>
  internal void ResetInteractionState(bool resetActiveCardState = false)
  {
    tabletop.OtherPlayersPanel.UnlockOpen();
    tabletop.Hand.SetPermittedInteractions(InteractionFlags.None);
    tabletop.CardPlayZone.CanDrop = false;
    tabletop.Discard.CanDrop = false;
    tabletop.Stash.SetPermittedInteractions(InteractionFlags.None);
    tabletop.Deck.SetPermittedInteractions(InteractionFlags.None);
    tabletop.AuctionCardPlayZone.CanDrop = false;
    foreach (var otherPlayerPanel in tabletop.GetAllOtherPlayerPanels())
    {
      otherPlayerPanel.ClearPermittedInteractions();
    }
    foreach (var bs in tabletop.GetTree().GetNodesInGroup(NodeGroupNames.BoardSpaces))
    {
      if (bs is Components.Card.Card card)
      {
        // Example: with resetActiveCardState false, a card whose flags include Activated alongside
        // others ends with exactly Activated, so its highlight survives; a card without Activated,
        // or any card when the argument is true, ends with None.
        var wasActive = card.PermittedInteractions.HasFlag(InteractionFlags.Activated);
        card.PermittedInteractions = wasActive && !resetActiveCardState
            ? InteractionFlags.Activated
            : InteractionFlags.None;
      }
      // A board space node can be both a card and a drop target, so the two checks are independent
      // rather than else-if.
      if (bs is ICardDropTarget dropTarget)
      {
        dropTarget.CanDrop = false;
      }
    }
    // Cast throws if any node in the Minions group is not a Minion.
    foreach (Minion m in tabletop.GetTree().GetNodesInGroup(NodeGroupNames.Minions).Cast<Minion>())
    {
      m.PermittedInteractions = InteractionFlags.None;
    }
    RemoveAllDropZones();
  }

  /// <summary>
  /// QueueFree defers deletion to the end of the frame, so the drop zones are still in the tree and
  /// in their group until then.
  /// </summary>
  internal void RemoveAllDropZones()
  {
    foreach (var dz in tabletop.GetTree().GetNodesInGroup(NodeGroupNames.DropZones))
    {
      dz.QueueFree();
    }
  }

  /// <summary>
  /// Replays another player's initial placement. The new minion starts on the HUD layer at that
  /// player's minion icon, tweens over 0.5 s to the target slot, and is then reparented into the
  /// board space. The space is matched by node name and First throws if none matches.
  /// </summary>
  private async Task HandlePlaceInitialMinion(PartialGameState partial)
  {
    var actingPlayer = partial.Cause.Player;
    var destinationBoardSpace = tabletop.GetTree().GetNodesInGroup(NodeGroupNames.BoardSpaces).First(bs => bs.Name.Equals(partial.Cause.Action.PlaceInitialMinion.BoardSpace.GetNodeName()));
    var destinationBoardSpaceObject = destinationBoardSpace as Node2D;
    // Applying the space's canvas transform to the slot offset gives the same screen point in HUD
    // coordinates, so the tween ends where the minion sits after reparenting.
    var globalEndPosition = destinationBoardSpaceObject.GetGlobalTransformWithCanvas() * DropZone.PositionForOrientation[partial.Cause.Action.PlaceInitialMinion.Minion.Orientation];

    var minion = tabletop.InstantiateMinion(partial.Cause.Action.PlaceInitialMinion.Minion);
    tabletop.HudLayer.AddChild(minion);
    minion.Position = tabletop.OtherPlayers.GetNode<OtherPlayer>(actingPlayer.Id).GetMinionIconGlobalPosition(partial.Cause.Action.PlaceInitialMinion.Minion.Size);

    var tween = tabletop.CreateTween().SetTrans(Tween.TransitionType.Cubic);
    tween.TweenProperty(minion, PropertyNodePaths.Position, globalEndPosition, 0.5f);
    await tabletop.ToSignal(tween, Tween.SignalName.Finished);
    // Reparent keeps the global transform, and the local position is then reassigned to the exact
    // slot offset for the minion's orientation.
    minion.Reparent(destinationBoardSpaceObject);
    minion.Position = DropZone.PositionForOrientation[partial.Cause.Action.PlaceInitialMinion.Minion.Orientation];
    var bsNode = destinationBoardSpaceObject as IBoardSpaceNode;
    minion.PlayTableSfx();
    // The layout update runs last so the space arranges its minions with the new one already a
    // child.
    await bsNode.UpdateMinionLayout();

  }

  /// <summary>
  /// The on-screen minion is matched by ordinal and owner id. Its orientation is set first, then
  /// its position tweens within its current board space to the slot for that orientation, and
  /// finally the space's minion layout is updated.
  /// </summary>
  private async Task HandleReorientMinion(PartialGameState partial)
  {
    var minion = partial.Cause.Action.ReorientMinion.Minion;
    var minionOnScreen = tabletop.GetTree().GetNodesInGroup(NodeGroupNames.Minions).Cast<Minion>().First(m => m.Ordinal == minion.Id.Ordinal && m.OwnerId.Equals(minion.Id.OwnerId));
    minionOnScreen.Orientation = minion.Orientation;
    var tween = tabletop.CreateTween().SetTrans(Tween.TransitionType.Cubic);
    tween.TweenProperty(minionOnScreen, PropertyNodePaths.Position, DropZone.PositionForOrientation[minion.Orientation], 0.5f);
    await tabletop.ToSignal(tween, Tween.SignalName.Finished);
    var bsNode = minionOnScreen.GetParent<Node2D>() as IBoardSpaceNode;
    minionOnScreen.PlayTableSfx();
    await bsNode.UpdateMinionLayout();
  }

  /// <summary>
  /// Each discard is animated and awaited in turn, then DrawCount deals follow; the same card
  /// object with an Unspecified id is reused for every deal, and a DrawCount of zero deals nothing.
  /// </summary>
  private async Task HandleDiscardAndDraw(PartialGameState partial)
  {
    var otherPlayer = partial.Cause.Player;
    foreach (Card c in partial.Cause.Action.DiscardAndDraw.Discards)
    {
      await tabletop.DiscardCardFromOtherPlayer(otherPlayer, c);
    }

    var drawCount = partial.Cause.Action.DiscardAndDraw.DrawCount;
    var drawnCard = new Card { Id = CardIdentifier.Unspecified };
    for (int i = 0; i < drawCount; i++)
    {
      await tabletop.DealCardToOtherPlayer(otherPlayer, drawnCard);
    }
  }

  /// <summary>
  /// The activated board card, if found, is marked Activated in the acting player's colour. Its
  /// minion activations then replay strictly in order, and active cards are discarded afterwards
  /// when the cause calls for it.
  /// </summary>
  private async Task HandleCardFromBoard(PartialGameState partial)
  {
    var playerColor = tabletop.GameState.Players.First(p => p.Id.Equals(partial.Cause.Player.Id)).Color;
    tabletop.FindCardOnBoard(partial.Cause.Action.CardFromBoard.Card.Id)?.SetPermittedInteractions(InteractionFlags.Activated, playerColor);
    foreach (var activation in partial.Cause.Action.CardFromBoard.MinionActivations)
    {
      await this.AnimateMinionActivation(partial.Cause.Player, activation, partial.Cause.Action.CardFromBoard.Card);
    }
    await tabletop.DiscardActiveCardsIfNecessary(partial.Cause);
  }

  /// <summary>
  /// The card flies in from the player's icon only when the play zone is empty; if a card already
  /// sits there, the activations replay without that step.
  /// </summary>
  private async Task HandleCardFromHand(PartialGameState partial)
  {
    if (tabletop.CardPlayZone.Card == null)
    {
      var player = tabletop.GameState.Players.First(p => p.Id.Equals(partial.Cause.Player.Id));
      await this.AnimateActivateCardFromHand(player, partial.Cause.Action.CardFromHand.Card);
    }
    foreach (var activation in partial.Cause.Action.CardFromHand.MinionActivations)
    {
      await this.AnimateMinionActivation(partial.Cause.Player, activation, partial.Cause.Action.CardFromHand.Card);
    }
    await tabletop.DiscardActiveCardsIfNecessary(partial.Cause);
  }
  /// <summary>
  /// Builds a face-up card at the other player's card icon at icon scale, tweens scale to one and
  /// position to the play zone's origin in parallel over 0.5 s, then reparents it into the zone at
  /// local zero and marks it Activated.
  /// </summary>
  private async Task AnimateActivateCardFromHand(Player player, Card card)
  {
    var cardToAnimate = tabletop.InstantiateCard(card.Id);
    cardToAnimate.Name = card.Id.ToString();
    cardToAnimate.Face = Components.Card.Card.CardFacing.FaceUp;
    cardToAnimate.Position = tabletop.OtherPlayers.GetNode<OtherPlayer>(player.Id).GetCardIconGlobalPosition();
    cardToAnimate.Scale = OtherPlayer.CardScale;
    var endPosition = tabletop.CardPlayZone.GetGlobalTransformWithCanvas() * Vector2.Zero;
    tabletop.HudLayer.AddChild(cardToAnimate);
    var tween1 = tabletop.CreateTween().SetParallel(true);
    tween1.TweenProperty(cardToAnimate, PropertyNodePaths.Scale, Vector2.One, 0.5);
    // SetTrans sets the transition for tweeners added after it, so only the position tween uses
    // cubic easing and the scale tween keeps the default.
    tween1.SetTrans(Tween.TransitionType.Cubic);
    tween1.TweenProperty(cardToAnimate, PropertyNodePaths.Position, endPosition, 0.5);
    await tween1.ToSignal(tween1, Tween.SignalName.Finished);
    cardToAnimate.Reparent(tabletop.CardPlayZone);
    cardToAnimate.Position = Vector2.Zero;
    cardToAnimate.PlayTableSfx();

    cardToAnimate.SetPermittedInteractions(InteractionFlags.Activated, player.Color);
  }

  private async Task AnimateMinionActivation(Player player, MinionActivation activation, Card activatedCard)
  {
    var animation = this.GetMinionActivationAnimation(activation);
    await animation.Animate(tabletop, player, activation, activatedCard);
  }

  /// <summary>
  /// Picks the replay for one activation from its type, whether it targets a card or a minion,
  /// where a new card came from and whether the target minion is the local player's. Compound
  /// animations run their parts in list order, and types not listed get a no-op animation.
  /// </summary>
  internal IMinionActivationAnimation GetMinionActivationAnimation(MinionActivation activation)
  {
    switch (activation.Type)
    {
      case MinionActionType.Create:
        if (activation.TargetCard != null)
        {
          switch (activation.CardSource)
          {
            case CardSourceType.TopDeck:
              return new CreateCardFromTopOfDeckAnimation();
            case CardSourceType.Hand:
              return new CreateCardAnimation();
            default:
              break;
          }
        }
        if (activation.TargetMinion.Id.OwnerId.Equals(tabletop.Self.Id))
        {
          return new CreateOwnMinionAnimation();
        }
        else
        {
          return new CreateOtherPlayerMinionAnimation();
        }
      case MinionActionType.Grow:
        if (activation.TargetCard != null)
        {
          IMinionActivationAnimation fillSpaceAnimation;
          // Example: Grow on a card sourced from Discard yields discard-and-wasteland followed by
          // move-from-discard; any other source yields discard-and-wasteland followed by
          // create-card.
          if (activation.CardSource != CardSourceType.Discard)
          {
            fillSpaceAnimation = new CreateCardAnimation();
          }
          else
          {
            fillSpaceAnimation = new MoveCardFromDiscardAnimation();
          }
          return new CompoundSequentialAnimation(
            [
              new DiscardCardFromBoardAndReplaceWithWastelandAnimation(),
              fillSpaceAnimation
            ]
          );
        }
        else
        {
          if (activation.TargetMinion.Id.OwnerId.Equals(tabletop.Self.Id))
          {
            return new CompoundSequentialAnimation(
                [
                new ReturnMinionToStashAnimation(),
                new CreateOwnMinionAnimation()
                ]
            );
          }
          else
          {
            return new CompoundSequentialAnimation(
                [
                new DiscardOtherPlayerMinionAnimation(),
                new CreateOtherPlayerMinionAnimation()
                ]
            );
          }
        }
      case MinionActionType.Move:
      case MinionActionType.Teleport:
        if (activation.TargetCard != null)
        {
          return new CompoundSequentialAnimation(
              [new MoveCardAnimation(),
              new ReturnMinionsOnDestroyedWastelandsAnimation()
              ]
            );
        }
        else
        {
          return new MoveMinionAnimation();
        }
      case MinionActionType.Shrink:
        if (activation.TargetCard != null)
        {
          // An Unspecified replacement id means no replacement card is placed; the sequence
          // instead ends with the destroyed-wastelands step for minions.
          if (activation.ReplacementCard.Id == CardIdentifier.Unspecified)
          {
            return new CompoundSequentialAnimation(
              [
              new DiscardCardFromBoardAndReplaceWithWastelandAnimation(),
              new ReturnMinionsOnDestroyedWastelandsAnimation()
              ]
            );
          }
          else
          {
            IMinionActivationAnimation replacementCardSourceAnimation;
            if (activation.CardSource != CardSourceType.Discard)
            {
              replacementCardSourceAnimation = new CreateCardAnimation();
            }
            else
            {
              replacementCardSourceAnimation = new MoveCardFromDiscardAnimation();
            }
            return new CompoundSequentialAnimation(
              [
                new DiscardCardFromBoardAndReplaceWithWastelandAnimation(),
                replacementCardSourceAnimation
               ]
            );
          }
        }
        else
        {
          if (activation.TargetMinion.Id.OwnerId.Equals(tabletop.Self.Id))
          {
            if (activation.ReplacementMinion != null)
            {
              return new CompoundSequentialAnimation(
                  [
                  new ReturnMinionToStashAnimation(),
                  new CreateOwnMinionAnimation()
                  ]
              );
            }
            else
            {
              return new ReturnMinionToStashAnimation();
            }
          }
          else
          {
            if (activation.ReplacementMinion != null)
            {
              return new CompoundSequentialAnimation(
                  [
                  new DiscardOtherPlayerMinionAnimation(),
                  new CreateOtherPlayerMinionAnimation(),
                  ]
              );

            }
            else
            {
              return new DiscardOtherPlayerMinionAnimation();
            }
          }
        }
      case MinionActionType.Reorient:
        return new ReorientMinionAnimation();
      case MinionActionType.Convert:
        // In both branches the sequence ends with the other-player creation animation, even when
        // the converted minion belonged to the local player.
        if (activation.TargetMinion.Id.OwnerId.Equals(tabletop.Self.Id))
        {
          return new CompoundSequentialAnimation(
              [
              new ReturnMinionToStashAnimation(),
              new CreateOtherPlayerMinionAnimation()
              ]
          );
        }
        else
        {
          return new CompoundSequentialAnimation(
              [
              new DiscardOtherPlayerMinionAnimation(),
              new CreateOtherPlayerMinionAnimation()
              ]
          );
        }
      case MinionActionType.TradeHands:
        return new TradeHandsAnimation();
      case MinionActionType.DrawFromDiscards:
        return new DrawFromDiscardAnimation();
      case MinionActionType.DiscardAndDraw:
        return new CompoundSequentialAnimation(
            [
            new HighPriestessDiscardAnimation(),
            new HighPriestessDrawAnimation()
            ]
        );
      // These two animations are given this handler, unlike the others, which receive only the
      // tabletop when animated.
      case MinionActionType.UseDrawnCard:
        return new UseDrawnCardAnimation(this);
      case MinionActionType.UseBoardArcanaCard:
        return new UseBoardArcanaCardAnimation(this);
      default:
        break;

    }
    return new NullMinionActivationAnimation();
  }

  /// <summary>
  /// Each handler forwards to the current state, and while no state is set the event is dropped.
  /// </summary>
  private void OnCardDragStarted(object sender, CardEventArgs e) => _currentState?.OnCardDragStarted(sender, e);
  private void OnCardDragEnded(object sender, CardEventArgs e) => _currentState?.OnCardDragEnded(sender, e);
  private void OnCardDropped(object sender, CardDroppedEventArgs e) => _currentState?.OnCardDropped(sender, e);
  private void OnCardClicked(object sender, CardEventArgs e) => _currentState?.OnCardClicked(sender, e);

  private void OnMinionDragStarted(object sender, MinionEventArgs e) => _currentState?.OnMinionDragStarted(sender, e);
  private void OnMinionDragEnded(object sender, MinionEventArgs e) => _currentState?.OnMinionDragEnded(sender, e);
  private void OnMinionDropped(object sender, MinionDroppedEventArgs e) => _currentState?.OnMinionDropped(sender, e);
  private void OnMinionClicked(object sender, MinionEventArgs e) => _currentState?.OnMinionClicked(sender, e);

  /// <summary>
  /// The state is cleared before interactions are reset, so the outgoing state's Exit cannot leave
  /// anything enabled afterwards.
  /// </summary>
  public void EndTurn()
  {
    this.ChangeState(null);
    this.ResetInteractionState(true);
  }

  /// <summary>
  /// The current state first undoes its own progress, and the state is then rebuilt from the game
  /// state's in-progress action.
  /// </summary>
  public void RestartTurn()
  {
    _currentState?.RestartTurn();
    RestoreInProgressActionState();
  }

  /// <summary>
  /// Maps the in-progress action to a turn state. None means a fresh AwaitingActionState with
  /// everything reset. A hand card resumes with whatever card sits in the play zone, and a board
  /// card resumes with the board card whose id matches, First throwing if it is absent. Anything
  /// else is logged and falls back to awaiting.
  /// </summary>
  private void RestoreInProgressActionState()
  {
    var inProgressAction = tabletop.GameState.InProgressAction;
    if (inProgressAction == null)
    {
      this.ResetInteractionState(true);
      this.ChangeState(new AwaitingActionState(this, tabletop));
      return;
    }
    switch (inProgressAction.Action.ActionCase)
    {
      case Action.ActionOneofCase.CardFromHand:
        this.ChangeState(new ActivateCardFromHandState(this, tabletop, tabletop.CardPlayZone.Card));
        break;
      case Action.ActionOneofCase.CardFromBoard:
        var card = tabletop.GetTree().GetNodesInGroup(NodeGroupNames.BoardSpaces).OfType<Components.Card.Card>().First(c => c.CardId == inProgressAction.Action.CardFromBoard.Card.Id);
        this.ChangeState(new ActivateCardOnBoardState(this, tabletop, card));
        break;
      default:
        Game.LogError($"Unexpected in progress action: {inProgressAction.Action.ActionCase}");
        this.ChangeState(new AwaitingActionState(this, tabletop));
        break;
    }
  }
}
