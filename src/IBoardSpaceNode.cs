using System.Threading.Tasks;
using Gnostica.Game;

namespace Gnostica.Client;

/// <summary>
/// A node that occupies a board space (a card or a wasteland), named <c>bs_{X}_{Y}</c>; it holds the
/// minions standing on that space.
/// </summary>
public interface IBoardSpaceNode
{
    /// <summary>The board space, read back from the node's name.</summary>
    BoardSpace? BoardSpace { get; }

    /// <summary>Moves the minions on the space to their places.</summary>
    Task UpdateMinionLayout();
}
