/*
 * Animates a hand trade between the acting player and the owner of the target minion. If the local
 * player is one side, each traded local card flies to the other player's panel icon; then the
 * other player's cards fly from that icon into the local hand face down. If neither side is local,
 * cards fly between the two panels. Within each direction cards start 150 ms apart, and one
 * direction must fully land before the other starts. Each traded list is the hand in game state
 * minus the activated card, as TradedHand works out.
 */
using Gnostica.Game;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Card = Gnostica.Client.Components.Card.Card;
using CardFacing = Gnostica.Client.Components.Card.Card.CardFacing;

namespace Gnostica.Client.Screens.Tabletop.MinionActivationAnimations;

public class TradeHandsAnimation : IMinionActivationAnimation
{
    /// <summary>
    /// The first branch runs when the local player is either the actor or the target minion's
    /// owner.
    /// </summary>
    public async Task Animate(Tabletop tabletop, Player player, MinionActivation activation, Game.Card activatedCard)
    {
        // Before starting the animation, record the hands of both players. Exclude the card that was activated, as it will be added post-effect.
        if (player.Id.Equals(tabletop.Self.Id) || activation.TargetMinion.Id.OwnerId.Equals(tabletop.Self.Id))
        {
            // This player is trading with another player.
            string otherPlayerId = player.Id.Equals(tabletop.Self.Id)
                ? activation.TargetMinion.Id.OwnerId
                : player.Id;
            
            // Record the list of cards each player is trading.
            List<Game.Card> otherPlayerHand = TradedHand(tabletop, otherPlayerId, player, activatedCard);
            
            // The local hand is listed with the acting player as actor, so the played card comes
            // out of it only when it was still there.
            List<Game.Card> playerHand = TradedHand(tabletop, tabletop.Self.Id, player, activatedCard);

            // This single panel is where outgoing cards land and where incoming cards start.
            OtherPlayer otherPlayerPanel = tabletop.GetOtherPlayerPanel(otherPlayerId);
            List<Task> animationTasks = [];

            for (int i = 0; i < playerHand.Count; i++)
            {
                Game.Card card = playerHand[i];
                // Cards are staggered by index: i = 0 starts at once, i = 2 after 300 ms, so with
                // 0.5 s tweens the third card lands at 0.8 s.
                TimeSpan cardDelay = TimeSpan.FromMilliseconds(i * 150);
                animationTasks.Add(
                    AnimateSingleCardFromSelfToOtherPlayer(tabletop, otherPlayerPanel, card, cardDelay));
            }

            // Waiting here keeps the incoming cards from flying at the same time as the outgoing
            // ones.
            await Task.WhenAll(animationTasks);
            // Cleared so the next WhenAll waits only for the incoming cards.
            animationTasks.Clear();

            for (int i = 0; i < otherPlayerHand.Count; i++)
            {
                Game.Card card = otherPlayerHand[i];
                TimeSpan cardDelay = TimeSpan.FromMilliseconds(i * 150);
                animationTasks.Add(
                    AnimateSingleCardFromOtherPlayerToSelf(tabletop, otherPlayerPanel, card, cardDelay));
            }

            await Task.WhenAll(animationTasks);
        }
        else
        {
            // Both trading players are other than self.
            string fromPlayerId = player.Id;
            // The target minion's owner is the other side of the trade.
            string toPlayerId = activation.TargetMinion.Id.OwnerId;
            
            OtherPlayer fromPlayerPanel = tabletop.GetOtherPlayerPanel(fromPlayerId);
            OtherPlayer toPlayerPanel= tabletop.GetOtherPlayerPanel(toPlayerId);
            
            List<Game.Card> fromPlayerHand = TradedHand(tabletop, fromPlayerId, player, activatedCard);

            List<Game.Card> toPlayerHand = TradedHand(tabletop, toPlayerId, player, activatedCard);

            List<Task> animationTasks = [];

            for (int i = 0; i < fromPlayerHand.Count; i++)
            {
                Game.Card card = fromPlayerHand[i];
                TimeSpan cardDelay = TimeSpan.FromMilliseconds(i * 150);
                animationTasks.Add(
                    AnimateSingleCardFromOtherPlayerToOtherPlayer(tabletop, fromPlayerPanel, toPlayerPanel, card, cardDelay));
            }

            await Task.WhenAll(animationTasks);
            animationTasks.Clear();

            for (int i = 0; i < toPlayerHand.Count; i++)
            {
                Game.Card card = toPlayerHand[i];
                TimeSpan cardDelay = TimeSpan.FromMilliseconds(i * 150);
                animationTasks.Add(
                    AnimateSingleCardFromOtherPlayerToOtherPlayer(tabletop, toPlayerPanel, fromPlayerPanel, card, cardDelay));
            }

            await Task.WhenAll(animationTasks);
        }
    }

    /// <summary>
    /// A player's hand as this table holds it, less the activated card, which the acting player's
    /// hand still holds when it was played from there: by its id, or where that hand is hidden
    /// from this table, one hidden card. A card activated on the board was never in the hand.
    /// </summary>
    private static List<Game.Card> TradedHand(Tabletop tabletop, string playerId, Player actor, Game.Card activatedCard)
    {
        // The spread copies the hand, so removing the played card never changes the hand held in
        // game state.
        List<Game.Card> hand = [.. tabletop.GameState.Players.First(p => p.Id.Equals(playerId)).Hand];
        int played = hand.FindIndex(c => c.Id.Equals(activatedCard.Id));
        // If no card matches by id and this is the actor's hand, it may be hidden from this table;
        // unless the activated card is on the board, the first hidden card is taken out instead.
        // Example: actor shows three Unspecified cards and played from hand, so two are traded.
        if (played < 0 && playerId.Equals(actor.Id) && tabletop.FindCardOnBoard(activatedCard.Id) == null)
            played = hand.FindIndex(c => c.Id == CardIdentifier.Unspecified);
        // At most one card is removed, even if several cards match.
        if (played >= 0) hand.RemoveAt(played);
        return hand;
    }

    private async static Task AnimateSingleCardFromSelfToOtherPlayer(Tabletop tabletop, OtherPlayer otherPlayer,
        Game.Card card, TimeSpan delay)
    {
        // The first card has zero delay and skips Task.Delay.
        if (delay > TimeSpan.Zero)
            await Task.Delay(delay);
        
        // Animate the original card
        Vector2 iconPosition = otherPlayer.GetCardIconGlobalPosition();
        Card cardToAnimate = tabletop.Hand.RemoveCardFromHand(card.Id);
        // The card's position is relative to the hand, so the hand's canvas transform converts it
        // to the coordinates used on the HUD layer, letting the flight start where the card was
        // shown.
        Vector2 animationSourcePosition = tabletop.Hand.GetGlobalTransformWithCanvas() * cardToAnimate.Position;

        // Ensure the HUD layer contains all animated cards.
        tabletop.HudLayer.AddChild(cardToAnimate);
        cardToAnimate.Position = animationSourcePosition;
        cardToAnimate.ZIndex = 100;

        Tween? tween = cardToAnimate.CreateTween();
        // With SetParallel, scale, rotation and position all run together over 0.5 s, shrinking
        // and straightening the card as it reaches the icon.
        tween.SetParallel();
        tween.TweenProperty(cardToAnimate, "scale", OtherPlayer.CardScale, 0.5);
        tween.TweenProperty(cardToAnimate, "rotation", 0f, 0.5);
        tween.SetTrans(Tween.TransitionType.Cubic);
        tween.TweenProperty(cardToAnimate, "position", iconPosition, 0.5);

        await tween.ToSignal(tween, Tween.SignalName.Finished);
        
        cardToAnimate.WasAddedToHand();
    }

    private async static Task AnimateSingleCardFromOtherPlayerToSelf(Tabletop tabletop, OtherPlayer otherPlayer,
        Game.Card card, TimeSpan delay)
    {
        if (delay > TimeSpan.Zero)
            await Task.Delay(delay);
        
        // Instantiate a new card node that we can animate.
        Card cardToAnimate = tabletop.InstantiateCard(card.Id);
        // Incoming cards start face down at the panel icon's position and scale.
        cardToAnimate.Face = CardFacing.FaceDown;
        cardToAnimate.ZIndex = 100;
        cardToAnimate.Name = card.Id.ToString();
        cardToAnimate.Position = otherPlayer.GetCardIconGlobalPosition();
        cardToAnimate.Scale = OtherPlayer.CardScale;
        cardToAnimate.OwningPlayerId = null;
        
        Vector2 targetPosition = tabletop.GetPlayerHandAnimationTargetPositionOnHudLayer();
        
        // Ensure the HUD layer contains all animated cards.
        tabletop.HudLayer.AddChild(cardToAnimate);
        
        Tween? tween = cardToAnimate.CreateTween();
        tween.TweenProperty(cardToAnimate, "scale", Vector2.One, 0.5);
        // Parallel makes the position tween run alongside the scale tween; without it they would
        // run one after the other, taking 1 s.
        tween.SetTrans(Tween.TransitionType.Cubic).Parallel();
        tween.TweenProperty(cardToAnimate, "position", targetPosition, 0.5);

        await tween.ToSignal(tween, Tween.SignalName.Finished);

        // The card joins the local hand face down only after its flight has landed.
        tabletop.Hand.AddCard(card.Id, CardFacing.FaceDown);
        cardToAnimate.WasAddedToHand();
    }
    
    /// <summary>
    /// Both ends are panel icons, so only position is tweened and the card keeps icon scale
    /// throughout.
    /// </summary>
    private async static Task AnimateSingleCardFromOtherPlayerToOtherPlayer(Tabletop tabletop, OtherPlayer fromPlayer, OtherPlayer toPlayer,
        Game.Card card, TimeSpan delay)
    {
        if (delay > TimeSpan.Zero)
            await Task.Delay(delay);
        
        // Instantiate a new card node that we can animate.
        Card cardToAnimate = tabletop.InstantiateCard(card.Id);
        cardToAnimate.Face = CardFacing.FaceDown;
        cardToAnimate.ZIndex = 100;
        cardToAnimate.Name = card.Id.ToString();
        cardToAnimate.Position = fromPlayer.GetCardIconGlobalPosition();
        cardToAnimate.Scale = OtherPlayer.CardScale;
        cardToAnimate.OwningPlayerId = null;

        Vector2 targetPosition = toPlayer.GetCardIconGlobalPosition();
        
        // Ensure the HUD layer contains all animated cards.
        tabletop.HudLayer.AddChild(cardToAnimate);
        
        Tween? tween = cardToAnimate.CreateTween();
        tween.SetTrans(Tween.TransitionType.Cubic);
        tween.TweenProperty(cardToAnimate, "position", targetPosition, 0.5);

        await tween.ToSignal(tween, Tween.SignalName.Finished);

        cardToAnimate.WasAddedToHand();
    }
}
