/*
 * Flies a card from another player's card icon onto a wasteland board space, then puts a real
 * board card in the wasteland's place. The replacement card is used when present, else the target
 * card. The flying copy lives on the HUD layer while it moves. After the tween, PlaceCardOnBoard
 * creates the board card, each minion on the wasteland moves onto it at the drop-zone slot for its
 * orientation, and the wasteland is freed.
 */
using System.Linq;
using System.Threading.Tasks;
using Gnostica.Client;
using Gnostica.Client.Components;
using Gnostica.Client.Components.Card;
using Gnostica.Client.Components.Minion;
using Gnostica.Game;
using Godot;

using Card = Gnostica.Client.Components.Card.Card;
using Minion = Gnostica.Client.Components.Minion.Minion;

namespace Gnostica.Client.Screens.Tabletop.MinionActivationAnimations;

public class CreateCardAnimation : IMinionActivationAnimation
{
    public async Task Animate(Tabletop tabletop, Gnostica.Game.Player player, Gnostica.Game.MinionActivation activation, Gnostica.Game.Card activatedCard)
    {
        // choose card to animate (either a replacement card, or the target card if there is no replacement)
        Gnostica.Game.Card cardModelToAnimate = activation.ReplacementCard ?? activation.TargetCard;

        // get the wasteland from the board space
        var wasteland = tabletop.GetBoardSpaceNode(activation.DestinationBoardSpace) as Gnostica.Client.Components.Wasteland.Wasteland;
        // Precondition: the destination space must hold a Wasteland node; otherwise the as-cast
        // gives null and this rename throws.
        wasteland.Name = "__discarding";

        // create card from activation data
        Card cardToAnimate = tabletop.InstantiateCard(cardModelToAnimate.Id);
        cardToAnimate.Name = $"bs_{activation.DestinationBoardSpace.X}_{activation.DestinationBoardSpace.Y}";
        cardToAnimate.Face = Card.CardFacing.FaceUp;

        // position card at owner's icon
        cardToAnimate.Position = tabletop.OtherPlayers.GetNode<OtherPlayer>(player.Id).GetCardIconGlobalPosition();
        // The card starts at the panel's card scale and grows to Vector2.One during the tween.
        cardToAnimate.Scale = OtherPlayer.CardScale;

        // animate card to wasteland position
        Vector2 wastelandPosition = wasteland.GetGlobalTransformWithCanvas() * Vector2.Zero;
        tabletop.HudLayer.AddChild(cardToAnimate);
        var t = tabletop.CreateTween().SetParallel();
        t.TweenProperty(cardToAnimate, PropertyNodePaths.Scale, Vector2.One, 0.5f);        
        // Tween.SetTrans sets the transition only for tweeners added after it, so the scale tween
        // above keeps the default transition and only the position tween is cubic.
        t.SetTrans(Tween.TransitionType.Cubic);
        t.TweenProperty(cardToAnimate, PropertyNodePaths.Position, wastelandPosition, 0.5f);
        await t.ToSignal(t, Tween.SignalName.Finished);

        cardToAnimate.WasPlayedToTable();

        // remove wasteland, replace with card
        var newCard = tabletop.PlaceCardOnBoard(activation.DestinationBoardSpace, activation.ReplacementCard ?? activation.TargetCard);
        var children = wasteland.GetChildren(includeInternal: false);
        foreach (var minion in children.OfType<Minion>())
        {
            minion.Reparent(newCard, keepGlobalTransform: true);
            // The keepGlobalTransform position is replaced at once by the drop-zone offset for the
            // minion's orientation, local to the new card.
            minion.Position = Components.Minion.DropZone.PositionForOrientation[minion.Orientation];
        }
        // QueueFree runs after the minions were reparented, so they are not freed with the
        // wasteland.
        wasteland.QueueFree();
    }
}
