/*
 * Drives the discard-and-draw step of a turn, in which the player first drags cards from hand to
 * the discard pile and then clicks the deck to draw. Each discard or draw is added to a single
 * DiscardAndDraw action on the tabletop's proposed action. After every change, the hand, discard
 * pile and deck are enabled or disabled again from the current substate and the projected hand
 * size. A drawn card is animated into the hand before it is registered there.
 */
using Gnostica.Client.Components.Card;
using Gnostica.Client.Screens.Tabletop.PhaseHandlers;
using Gnostica.Game;
using Godot;
using System;
using Card = Gnostica.Client.Components.Card.Card;

namespace Gnostica.Client.Screens.Tabletop.TurnStates;

internal class DiscardAndDrawState : IPlayerTurnState
{
   readonly MainPhaseHandler _handler;
   readonly Tabletop _tabletop;
   readonly Card _card;
   /// <summary>
   /// Not readonly: DrawCard switches it to Draw, and from then on SetInteractionStates keeps
   /// discarding disabled.
   /// </summary>
   DiscardAndDrawSubstate _substate;

   public DiscardAndDrawState(MainPhaseHandler handler, Tabletop tabletop, Card card, DiscardAndDrawSubstate substate)
   {
      this._handler = handler;
      this._tabletop = tabletop;
      this._card = card;
      this._substate = substate;
   }

   public void Enter()
   {
      _handler.ResetInteractionState();


      // Enter applies the card that caused the state change: a Draw substate draws it and a
      // Discard substate discards it.
      if (_substate == DiscardAndDrawSubstate.Draw)
      {
         DrawCard(_card);
      }

      if (_substate == DiscardAndDrawSubstate.Discard)
      {
         DiscardCard(_card);
      }

      SetInteractionStates();
   }

   PlayerAction GetProposedAction ()
   {
      var proposedAction = _tabletop.ProposedAction;
      // An existing DiscardAndDraw action is reused so that counts build up across calls. Any
      // other action case, or no action at all, is replaced with a fresh one whose DrawCount
      // starts at 0.
      if (proposedAction.Action?.ActionCase != Game.Action.ActionOneofCase.DiscardAndDraw)
      {
         proposedAction.Action ??= new Game.Action();
         proposedAction.Action.DiscardAndDraw = new DiscardAndDrawAction { DrawCount = 0 };
      }
      return proposedAction;
   }

   /// <summary>
   /// This is async void, so callers such as OnCardClicked continue, and recompute interaction
   /// states, before the tween finishes and the card reaches the hand.
   /// </summary>
   async void DrawCard (Card drawnCard)
   {
      // Once any card is drawn, the state stays in Draw, so no more discards can follow a draw.
      _substate = DiscardAndDrawSubstate.Draw;


      // Update the proposed action
      GetProposedAction().Action.DiscardAndDraw.DrawCount++;

      // Move the drawn card into the play area for animation
      drawnCard.ZIndex = 100;
      drawnCard.OwningPlayerId = _tabletop.Self.Id;
      drawnCard.Reparent(_tabletop.PlayArea);

      // Animate the card back to the bottom of the screen and add it to the hand
      var animationTargetPosition = _tabletop.GetPlayerHandAnimationTargetPosition();
      drawnCard.Face = Card.CardFacing.FaceDown;
      var redrawTween = _tabletop.CreateTween();
      redrawTween.TweenProperty(drawnCard, PropertyNodePaths.Scale, Hand.CardScale, 0.5f);
      redrawTween.SetTrans(Tween.TransitionType.Cubic).Parallel();
      redrawTween.TweenProperty(drawnCard, PropertyNodePaths.Position, animationTargetPosition, 0.5f);

      // The card is added to the hand only after the tween's Finished signal, so the hand does not
      // show it mid-flight.
      await _tabletop.ToSignal(redrawTween, Tween.SignalName.Finished);
      _tabletop.Hand.AddCard(drawnCard.CardId, drawnCard.Face);


      drawnCard.WasAddedToHand();
   }

   void DiscardCard (Card discardedCard)
   {
      GetProposedAction().Action.DiscardAndDraw.Discards.Add(new Gnostica.Game.Card { Id = discardedCard.CardId });
   }

   void SetInteractionStates ()
   {
      var proposedAction = GetProposedAction();
      // The action is proposed again on every change, with ending the turn allowed.
      _tabletop.ProposePlayerAction(canEndTurn: true);

      // Handle hand and discard pile
      if (_substate == DiscardAndDrawSubstate.Discard)
      {
         _tabletop.Discard.CanDrop = true;
         _tabletop.Hand.SetPermittedInteractions(Components.InteractionFlags.Drag);
      }
      else
      {
         _tabletop.Discard.CanDrop = false;
         _tabletop.Hand.SetPermittedInteractions(Components.InteractionFlags.None);
      }

      // Handle deck
      var remainingCards = _tabletop.Self.Hand.Count - proposedAction.Action.DiscardAndDraw.Discards.Count + proposedAction.Action.DiscardAndDraw.DrawCount;
      // Projects the hand size after the pending action. For example, 5 cards, 2 discards and 1
      // draw give 4, so the deck stays clickable. 4 cards, 0 discards and 2 draws give 6, which
      // disables it.
      if (remainingCards < 6)
      {
         _tabletop.Deck.SetPermittedInteractions(Components.InteractionFlags.Click);
      }
      else
      {
         _tabletop.Deck.SetPermittedInteractions(Components.InteractionFlags.None);
      }
   }
   /// <summary>
   /// Nothing needs undoing on exit; the next state's Enter is relied on to reset interactions.
   /// </summary>
   public void Exit () { }

   public void OnCardClicked (object sender, CardEventArgs e)
   {
      DrawCard(e.Card);
      SetInteractionStates();
   }
   public void OnCardDragEnded (object sender, CardEventArgs e) { }
   public void OnCardDragStarted (object sender, CardEventArgs e) { }
   public void OnCardDropped (object sender, CardDroppedEventArgs e)
   {
      DiscardCard(e.Card);
      SetInteractionStates();
   }
   public void OnMinionClicked (object sender, MinionEventArgs e) { }
   public void OnMinionDragEnded (object sender, MinionEventArgs e) { }
   public void OnMinionDragStarted (object sender, MinionEventArgs e) { }
   public void OnMinionDropped (object sender, MinionDroppedEventArgs e) { }
}
