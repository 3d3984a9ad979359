using Gnostica.Game;
using Godot;
using System.Linq;
using System.Threading.Tasks;
using Card = Gnostica.Client.Components.Card.Card;
using CardFacing = Gnostica.Client.Components.Card.Card.CardFacing;
using DropZone = Gnostica.Client.Components.Minion.DropZone;
using Minion = Gnostica.Client.Components.Minion;
using Wasteland = Gnostica.Client.Components.Wasteland;

namespace Gnostica.Client.Screens.Tabletop.MinionActivationAnimations;

/// <summary>
/// Animates a replacement card flying from the discard pile onto a wasteland, which the real board
/// card then replaces.
/// </summary>
public class MoveCardFromDiscardAnimation : IMinionActivationAnimation
{
    public async Task Animate(Tabletop tabletop, Player player, MinionActivation activation, Game.Card activatedCard)
    {
        // Get a reference to the wasteland at the destination board space.
        Wasteland.Wasteland? wasteland = tabletop.GetBoardSpaceNode(activation.DestinationBoardSpace) as Wasteland.Wasteland;
        // Frees this wasteland's name for the new card; a destination that is not a wasteland
        // throws here.
        wasteland!.Name = "__discarding";

        // Create a node to animate.
        Card cardToAnimate = tabletop.InstantiateCard(activation.ReplacementCard!.Id);
        // Built from the destination coordinates; space (2, 3) gives "bs_2_3".
        cardToAnimate.Name = $"bs_{activation.DestinationBoardSpace.X}_{activation.DestinationBoardSpace.Y}";
        cardToAnimate.Face = CardFacing.FaceUp;
        // The discard origin and the wasteland position are both canvas coordinates, matching the
        // HUD layer the card is added to.
        cardToAnimate.Position = tabletop.Discard.GetGlobalTransformWithCanvas().Origin;
        // Multiplying by Vector2.Zero yields the transform's origin, i.e. the wasteland's position
        // on the canvas.
        Vector2 globalWastelandPosition = wasteland.GetGlobalTransformWithCanvas() * Vector2.Zero;
        
        // The animation must take place on the HUD layer.
        tabletop.HudLayer.AddChild(cardToAnimate);
        
        // Animate the card to the wasteland position.
        Tween? tween = tabletop.CreateTween().SetTrans(Tween.TransitionType.Cubic);
        tween.TweenProperty(cardToAnimate, "position", globalWastelandPosition, 0.5);
        await tween.ToSignal(tween, Tween.SignalName.Finished);
        
        // Only after the animation is complete, place it on the board.
        // Wasteland -> Card
        cardToAnimate.WasPlayedToTable();
        // The flying node is only a visual; the board gets its own card node from
        // PlaceCardOnBoard.
        Card landingCard = tabletop.PlaceCardOnBoard(activation.DestinationBoardSpace, activation.ReplacementCard);

        // Move any minions currently on the wasteland to the new Card.
        foreach (Minion.Minion sourceMinion in wasteland.GetChildren(false).OfType<Minion.Minion>())
        {
            // Minions move from the wasteland to the new card before the wasteland is freed, so
            // they are not freed with it.
            sourceMinion.Reparent(landingCard, true);
            sourceMinion.Position = DropZone.PositionForOrientation[sourceMinion.Orientation];
        }
        
        // Finally, clear the wasteland from the board.
        wasteland.QueueFree();
    }
}
