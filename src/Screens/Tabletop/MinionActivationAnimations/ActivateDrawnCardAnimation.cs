/*
 * Moves a card that a minion activation drew from the deck into the card play zone and flips it
 * face up there. It returns early when the activation names no card, when the card's id is
 * Unspecified, or when the play zone already holds a node for that card, so a second call adds no
 * second copy. During the tween the card sits on the HUD layer above the table. It is then
 * reparented into the play zone, laid out, and made activatable for the acting player's colour.
 */
using System.Linq;
using System.Threading.Tasks;
using Gnostica.Client.Components;
using Gnostica.Client.Components.Card;
using Gnostica.Game;
using Godot;

using Card = Gnostica.Client.Components.Card.Card;

namespace Gnostica.Client.Screens.Tabletop.MinionActivationAnimations;

public class ActivateDrawnCardAnimation : IMinionActivationAnimation
{
    public async Task Animate(Tabletop tabletop, Gnostica.Game.Player player, Gnostica.Game.MinionActivation activation, Gnostica.Game.Card activatedCard)
    {
        // InnerAction or InnerCard may be absent; the null-conditional chain then yields null,
        // which the next check turns into an early return.
        var cardToPlay = activation.InnerAction?.InnerCard?.Card;
        if (cardToPlay is null || cardToPlay.Id == CardIdentifier.Unspecified)
            return;

        // skip if the card play zone already holds this card
        if (tabletop.CardPlayZone.GetCardNode(cardToPlay.Id) is not null)
            return;

        // First throws if the acting player's id is not in GameState.Players.
        PlayerColor playerColor = tabletop.GameState.Players.First(p => player.Id.Equals(p.Id)).Color;

        Card cardToAnimate = tabletop.InstantiateCard(cardToPlay.Id);
        cardToAnimate.Name = cardToPlay.Id.ToString();
        cardToAnimate.Face = Card.CardFacing.FaceDown;
        cardToAnimate.ZIndex = 100;

        cardToAnimate.Position = tabletop.Deck.GetGlobalTransformWithCanvas().Origin;

        // animate card out of deck and into the play zone
        tabletop.HudLayer.AddChild(cardToAnimate);
        Vector2 cardPlayZonePosition = tabletop.CardPlayZone.GetGlobalTransformWithCanvas().Origin;
        // SetParallel runs the scale and position tweens together; both last 0.5s, so Finished
        // fires after about 0.5s.
        var t = tabletop.CreateTween().SetParallel();
        t.SetTrans(Tween.TransitionType.Cubic);
        t.TweenProperty(cardToAnimate, PropertyNodePaths.Scale, Vector2.One, 0.5f);
        t.TweenProperty(cardToAnimate, PropertyNodePaths.Position, cardPlayZonePosition, 0.5f);
        await t.ToSignal(t, Tween.SignalName.Finished);
        await cardToAnimate.AnimateFaceUp();

        cardToAnimate.PlayTableSfx();
        cardToAnimate.SetPermittedInteractions(InteractionFlags.Activated, playerColor);
        cardToAnimate.Reparent(tabletop.CardPlayZone);
        // Local position is reset so that LayoutCards sets the final place; ZIndex drops back to 0
        // only after layout.
        cardToAnimate.Position = Vector2.Zero;
        tabletop.CardPlayZone.LayoutCards();
        cardToAnimate.ZIndex = 0;
    }
}
