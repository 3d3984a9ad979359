/*
 * For each card that an activation took from the discard, flies a new face-up copy to the acting
 * player's card icon, one card at a time. A copy starts at the card play zone when that zone shows
 * the card, and at the discard pile otherwise. Any play-zone node for the card is freed. After
 * each flight the panel's Player is refreshed from the game state and the copy's WasAddedToHand is
 * called.
 */
using System.Linq;
using System.Threading.Tasks;
using Gnostica.Client;
using Gnostica.Client.Components;
using Gnostica.Client.Components.Card;
using Gnostica.Game;
using Godot;

using Card = Gnostica.Client.Components.Card.Card;

namespace Gnostica.Client.Screens.Tabletop.MinionActivationAnimations;

public class DrawFromDiscardAnimation : IMinionActivationAnimation
{
    public async Task Animate(Tabletop tabletop, Gnostica.Game.Player player, Gnostica.Game.MinionActivation activation, Gnostica.Game.Card activatedCard)
    {
        var otherPlayer = tabletop.OtherPlayers.GetNode<OtherPlayer>(player.Id);

        foreach (Gnostica.Game.Card c in activation.DrawFromDiscard.Cards)
        {
            Card cardToAnimate = tabletop.InstantiateCard(c.Id);
            cardToAnimate.Face = Card.CardFacing.FaceUp;
            cardToAnimate.ZIndex = 100;
            cardToAnimate.Name = c.Id.ToString();

            // if the card returned from the discard is the card that just played, get it from the card play zone,
            // otherwise get it from the discard
            bool isPlayZoneCard = tabletop.CardPlayZone.GetCardNode(c.Id) is not null;
            cardToAnimate.Position = isPlayZoneCard
                ? tabletop.CardPlayZone.GetGlobalTransformWithCanvas().Origin
                : tabletop.Discard.GetGlobalTransformWithCanvas().Origin;

            cardToAnimate.OwningPlayerId = player.Id;
            var globalPosition = otherPlayer.GetCardIconGlobalPosition();
            
            tabletop.HudLayer.AddChild(cardToAnimate);

            var cardNode = tabletop.CardPlayZone.GetCardNode(c.Id);
            if (cardNode is not null)
            {
                // remove the card left in the card play zone
                cardNode.QueueFree();
            }

            Tween t = tabletop.CreateTween();
            t.TweenProperty(cardToAnimate, PropertyNodePaths.Scale, OtherPlayer.CardScale, 0.5f);
            // Parallel makes the position tween run alongside the scale tween. Cubic applies only
            // to the position tween, because SetTrans comes after the scale tween was added.
            t.SetTrans(Tween.TransitionType.Cubic).Parallel();
            t.TweenProperty(cardToAnimate, PropertyNodePaths.Position, globalPosition, 0.5f);
            await t.ToSignal(t, Tween.SignalName.Finished);

            // Refreshed after every card lands, so the panel is updated card by card as the copies
            // arrive.
            otherPlayer.Player = tabletop.GameState.Players.First(p => p.Id.Equals(player.Id));
            cardToAnimate.WasAddedToHand();
        }
    }
}
