using System.Linq;
using System.Threading.Tasks;
using Gnostica.Client.Components;
using Gnostica.Client.Components.Card;
using Gnostica.Client.Components.Minion;
using Gnostica.Game;
using Godot;

using Card = Gnostica.Client.Components.Card.Card;
using Minion = Gnostica.Client.Components.Minion.Minion;

namespace Gnostica.Client.Screens.Tabletop.MinionActivationAnimations;

/// <summary>
/// Flips the top deck card onto a wasteland space and moves the wasteland's minions onto it.
/// </summary>
public class CreateCardFromTopOfDeckAnimation : IMinionActivationAnimation
{
    public async Task Animate(Tabletop tabletop, Gnostica.Game.Player player, Gnostica.Game.MinionActivation activation, Gnostica.Game.Card activatedCard)
    {
        // get the wasteland from the board space
        var wasteland = tabletop.GetBoardSpaceNode(activation.DestinationBoardSpace) as Gnostica.Client.Components.Wasteland.Wasteland;
        // Renaming frees the board space's node name for the new card before the wasteland is
        // freed.
        wasteland.Name = "__discarding";

        // get this card from the top of the deck, and move it to the play area
        Card cardToAnimate = tabletop.Deck.TopCard;

        // if the top card is not the target card, create a new card for the target in the play area
        if (cardToAnimate.CardId != activation.TargetCard.Id)
        {
            var newCard = _cardScene.Instantiate<Card>();
            newCard.CardId = activation.TargetCard.Id;
            tabletop.PlayArea.AddChild(newCard);
            newCard.GlobalPosition = cardToAnimate.GlobalPosition;
            cardToAnimate = newCard;
        }
        else
        {
            // move the top card into the play area
            cardToAnimate.Reparent(tabletop.PlayArea, keepGlobalTransform: true);
        }

        cardToAnimate.Name = $"bs_{activation.DestinationBoardSpace.X}_{activation.DestinationBoardSpace.Y}";
        cardToAnimate.AddToGroup(NodeGroupNames.BoardSpaces);
        cardToAnimate.Face = Card.CardFacing.FaceDown;
        // A ZIndex of 10 draws the card above the deck while it moves; it is set back to 0 at the
        // end.
        cardToAnimate.ZIndex = 10;  // move on top of deck

        // compute target position
        Vector2 targetPosition = Tabletop.ComputeBoardSpacePosition(activation.DestinationBoardSpace);

        // animate card to target position
        var t = tabletop.CreateTween();
        t.SetTrans(Tween.TransitionType.Cubic);
        t.TweenProperty(cardToAnimate, PropertyNodePaths.Position, targetPosition, 0.5f);
        await t.ToSignal(t, Tween.SignalName.Finished);
        cardToAnimate.PlayTableSfx();

        // move minions to the new card
        var children = wasteland.GetChildren(includeInternal: false);
        foreach (var minion in children.OfType<Minion>())
        {
            minion.Reparent(cardToAnimate, keepGlobalTransform: true);
            minion.Position = Components.Minion.DropZone.PositionForOrientation[minion.Orientation];
        }
        wasteland.QueueFree();
        
        // return this card's zindex to normal
        cardToAnimate.ZIndex = 0;
    }

    /// <summary>
    /// Cache mode Reuse shares one loaded scene resource rather than reloading it each time.
    /// </summary>
    private readonly PackedScene _cardScene = ResourceLoader.Load<PackedScene>("res://scenes/components/card/card.tscn", cacheMode: ResourceLoader.CacheMode.Reuse);
}
