using Gnostica.Client.Components.Minion;
using Gnostica.Game;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Card = Gnostica.Client.Components.Card.Card;
using Minion = Gnostica.Client.Components.Minion.Minion;
using Wasteland = Gnostica.Client.Components.Wasteland.Wasteland;

namespace Gnostica.Client.Screens.Tabletop.MinionActivationAnimations;

/// <summary>
/// Wastelands with no card directly left, right, above or below lose their minions and are then
/// freed.
/// </summary>
public class ReturnMinionsOnDestroyedWastelandsAnimation : IMinionActivationAnimation
{
    /// <summary>
    /// Returns minions that are on Wastelands with no cardinal neighboring cards to their owners,
    /// then removes those Wastelands from the board.
    /// </summary>
    public async Task Animate(Tabletop tabletop, Player player, MinionActivation activation, Game.Card activatedCard)
    {
        // Collects every return animation so they all run at once and are awaited together.
        List<Task> animationTasks = [];
        
        // Collect and index all card positions on the board.
        Godot.Collections.Array<Godot.Node> nodesInBoardSpaceGroup = tabletop.GetTree()
            .GetNodesInGroup(NodeGroupNames.BoardSpaces);
        
        // Collect all of the cards; those are the ones we care about.
        HashSet<Tuple<int, int>> cardPositions = nodesInBoardSpaceGroup.OfType<Card>()
            .Select(c =>
            {
                // Assumes every card in the board-space group has a board space; a null one throws
                // here.
                BoardSpace bs = c.BoardSpace!;
                return new Tuple<int, int>(bs.X, bs.Y);
            }).ToHashSet();

        // Collect all the wastelands on the board.
        IEnumerable<Wasteland> wastelandsOnBoard = nodesInBoardSpaceGroup.OfType<Wasteland>();
        
        // Determine which wastelands have no neighboring cards. Their minions are returned,
        // and the wastelands are removed from the board afterwards.
        List<Wasteland> wastelandsToDestroy = [];
        foreach (Wasteland wasteland in wastelandsOnBoard)
        {
            BoardSpace? bs = wasteland.BoardSpace;
            // Wastelands without a board space are neither checked nor removed.
            if (bs == null) continue;
            
            Tuple<int, int> wastelandPosition = new Tuple<int, int>(bs.X, bs.Y);
            // Only the four sides count; diagonal cards do not keep a wasteland. For (2, 3) the
            // checks are (1, 3), (3, 3), (2, 2) and (2, 4).
            Tuple<int, int>[] cardinalNeighbors =
            [
                Tuple.Create(wastelandPosition.Item1 - 1, wastelandPosition.Item2),
                Tuple.Create(wastelandPosition.Item1 + 1, wastelandPosition.Item2),
                Tuple.Create(wastelandPosition.Item1, wastelandPosition.Item2 - 1),
                Tuple.Create(wastelandPosition.Item1, wastelandPosition.Item2 + 1)
            ];

            if (!cardinalNeighbors.Any(cardPositions.Contains))
            {
                wastelandsToDestroy.Add(wasteland);
                
                foreach (Minion minion in wasteland.GetChildren(false).OfType<Minion>())
                {
                    // The local player's minions go back to the stash; other players' minions use
                    // the discard animation for their owner.
                    if (minion.OwnerId.Equals(tabletop.Self.Id))
                    {
                        animationTasks.Add(ReturnMinionToStashAnimation.Animate(tabletop, minion));
                    }
                    else
                    {
                        // Throws if the minion's owner is not in the game state.
                        Player minionOwner = tabletop.GameState.Players.First(
                            p => p.Id.Equals(minion.OwnerId)
                        );
                        animationTasks.Add(DiscardOtherPlayerMinionAnimation.Animate(tabletop, minionOwner, minion));
                    }
                }
            }
        }
        
        // Wait for ALL the return animations to complete.
        if (animationTasks.Count > 0)
            await Task.WhenAll(animationTasks);

        // Finally, remove all the wastelands.
        foreach (Wasteland wasteland in wastelandsToDestroy)
        {
            // Freed only after every return animation ends, since the minions are still children
            // of these wastelands until then.
            wasteland.QueueFree();
        }
    }
}
