using Godot;

namespace Gnostica.Client;

/// <summary>
/// A place a dragged card can land (an Area2D). The card highlights the target it hovers over and,
/// when dropped, reparents under <see cref="Node"/>.
/// </summary>
public interface ICardDropTarget
{
    /// <summary>Whether a card may be dropped here now.</summary>
    bool CanDrop { get; set; }

    /// <summary>The node a dropped card is reparented under.</summary>
    Node2D Node { get; }

    /// <summary>The board space this target stands for; null when it is not on the board.</summary>
    Gnostica.Game.BoardSpace? BoardSpace { get; }

    /// <summary>Highlights the target while a card hovers over it.</summary>
    void SetTargeted();

    /// <summary>Removes the highlight.</summary>
    void RemoveTargeted();
}
