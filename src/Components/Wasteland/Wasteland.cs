using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;

namespace Gnostica.Client.Components.Wasteland;

/// <summary>
/// A class to represent a space on the board which has been depopulated by the
/// player (death of minion or surrender).
/// </summary>
public partial class Wasteland : Area2D, ICardDropTarget, IBoardSpaceNode
{
    private static readonly ShaderMaterial _targetedShader = ResourceLoader.Load<ShaderMaterial>("res://scenes/components/drop_target_active_shader_material.tres");

    /// <summary>
    /// This property stores whether or not the player can currently drop something
    /// on this DropTarget. The property is used to change the drop target's
    /// appearance when something can be dropped on it. If it can be dropped on,
    /// then CanDrop is true.
    /// </summary>
    public bool CanDrop { get; set; }

    /// <summary>
    /// This property stores the Node2D of this drop target.
    /// </summary>
    public Node2D Node => this;

    private Sprite2D _image = null!;

    private bool _isTargeted = false;

    private Vector2 _spaceSize;

    public override void _Ready()
    {
        _image = GetNode<Sprite2D>("%ShadedLines");
        AddToGroup(NodeGroupNames.BoardSpaces);
        CollisionShape2D collisionShape = GetNode<CollisionShape2D>("WastelandCollision");
        // Assumes the collision shape is a RectangleShape2D; any other shape makes this cast
        // throw. The rectangle's size is the area the minions are laid out in.
        _spaceSize = ((RectangleShape2D)collisionShape.Shape).Size;
    }

    public void AddMinion(Components.Minion.Minion minion)
    {
        AddChild(minion);
        // Snaps without animation, so a newly added minion and the others appear at their final
        // places straight away.
        SnapMinionLayout();
    }

    private void OnChildExitingTree(Node node)
    {
        // While a minion is leaving it is still a child, so it has to be excluded explicitly from
        // the new layout.
        if (node is Components.Minion.Minion minion)
        {
            UpdateMinionLayoutExcept(minion);
        }
    }

    /// <summary>
    /// async void because it runs from a signal handler that cannot await; nothing observes when
    /// the animation finishes.
    /// </summary>
    private async void UpdateMinionLayoutExcept(Components.Minion.Minion minion)
    {
        List<Components.Minion.Minion> minions = [.. GetChildren().OfType<Components.Minion.Minion>().Where(m => m != minion)];
        await UpdateMinionLayout(minions);
    }

    public void SnapMinionLayout()
    {
        List<Components.Minion.Minion> minions = [.. GetChildren().OfType<Components.Minion.Minion>()];
        // With no minions there is nothing to measure a size from, so the layout is skipped.
        if (minions.Count == 0)
        {
            return;
        }

        // All minions are laid out with the first one's size, so they are taken to be the same
        // size.
        Vector2 minionSize = minions[0].GetSize();
        Dictionary<Components.Minion.Minion, Vector2> positions = MinionLayout.GetMinionPositions(
            minions,
            _spaceSize,
            minionSize.X,
            minionSize.Y
        );

        foreach (KeyValuePair<Components.Minion.Minion, Vector2> kvp in positions)
        {
            Components.Minion.Minion minion = kvp.Key;
            Vector2 position = kvp.Value;
            minion.Position = position;
        }
    }

    private async Task UpdateMinionLayout(List<Components.Minion.Minion> minions)
    {
        if (minions.Count == 0)
        {
            return;
        }

        // An empty list returns before this line, so minions[0] always exists here.
        Vector2 minionSize = minions[0].GetSize();

        Dictionary<Components.Minion.Minion, Vector2> positions = MinionLayout.GetMinionPositions(
            minions,
            _spaceSize,
            minionSize.X,
            minionSize.Y
        );

        // Animate all minions to their new positions
        Tween tween = CreateTween()
            .SetParallel()
            .SetTrans(Tween.TransitionType.Cubic);

        foreach (KeyValuePair<Components.Minion.Minion, Vector2> kvp in positions)
        {
            Components.Minion.Minion minion = kvp.Key;
            Vector2 position = kvp.Value;

            tween.TweenProperty(
                minion,
                PropertyNodePaths.Position,
                position,
                0.2f
            );
        }

        // The returned task completes only when every minion has reached its place.
        await ToSignal(tween, Tween.SignalName.Finished);
    }

    public Task UpdateMinionLayout()
    {
        List<Components.Minion.Minion> minions = [.. GetChildren().OfType<Components.Minion.Minion>()];
        return UpdateMinionLayout(minions);
    }

    /// <summary>
    /// Called when a drag operation moves something off of (or outside) of this drop target. Resets
    /// the visual appearance of this drop target.
    /// </summary>
    public void RemoveTargeted()
    {
        if (_isTargeted)
        {
            // The flag stops the material from being reset or set again when the call is repeated.
            _image.Material = null;
            _isTargeted = false;
        }
    }

    /// <summary>
    /// Called when a drag operation moves something over this drop target. Changes
    /// the visual appearance of this drop target so it is smoothly highlighted
    /// with a shader. A visual cue that something can be dropped on it.
    /// </summary>
    public void SetTargeted()
    {
        if (!_isTargeted)
        {
            _image.Material = _targetedShader;
            _isTargeted = true;
        }
    }

    public Gnostica.Game.BoardSpace? BoardSpace
    {
        get
        {
            // Reads the coordinates from a node name shaped "bs_<x>_<y>", e.g. "bs_3_5" gives X 3,
            // Y 5; any other shape or a non-integer part gives null.
            string[] nameSplit = Name.ToString().Split("_");
            if (nameSplit.Length != 3 || nameSplit[0] != "bs")
            {
                return null;
            }
            if (int.TryParse(nameSplit[1], out int xInt) && int.TryParse(nameSplit[2], out int yInt))
            {
                return new Gnostica.Game.BoardSpace
                {
                    X = xInt,
                    Y = yInt,
                };
            }
            return null;
        }
    }
}
