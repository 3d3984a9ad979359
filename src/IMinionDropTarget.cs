using Gnostica.Game;
using Godot;

namespace Gnostica.Client;

/// <summary>
/// A place a dragged minion can land (an Area2D). While hovering, the minion turns to the target's
/// <see cref="Orientation"/>; on drop it moves to <see cref="DropPosition"/> under <see cref="Node"/>.
/// </summary>
public interface IMinionDropTarget
{
    /// <summary>Whether a minion may be dropped here now.</summary>
    bool CanDrop { get; }

    /// <summary>The node a dropped minion is reparented under.</summary>
    Node2D Node { get; }

    /// <summary>The orientation a minion dropped here takes.</summary>
    MinionOrientation Orientation { get; }

    /// <summary>The board space this target stands for; null when it is not on the board.</summary>
    BoardSpace? BoardSpace { get; }

    /// <summary>Where a dropped minion comes to rest, relative to <see cref="Node"/>.</summary>
    Vector2 DropPosition { get; }

    /// <summary>Highlights the target while a minion hovers over it.</summary>
    void SetTargeted();

    /// <summary>Removes the highlight.</summary>
    void RemoveTargeted();
}
