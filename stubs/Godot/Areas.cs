// Stand-in for the Godot engine (not the engine): areas, shapes and the point queries of 2D physics, written from the calls in src/.
using System.Collections.Generic;
using System.Linq;
using Godot.Collections;

namespace Godot;

/// <summary>A 2D region that detects the pointer and other areas through its rectangle shapes.</summary>
public partial class Area2D : Node2D
{
    public uint CollisionLayer { get; set; } = 1;
    public uint CollisionMask { get; set; } = 1;
    public bool InputPickable { get; set; } = true;

    private static int _frame;
    private int _seenFrame = -1;
    private Transform2D _seenTransform;

    /// <summary>
    /// Whether a point in the world falls inside one of the area's enabled rectangles, where the
    /// physics world sees the area (see <see cref="FlushTransforms"/>). An area whose (unwritten)
    /// scene would have given it its shape has the default rectangle.
    /// </summary>
    public bool ContainsGlobalPoint(Vector2 point)
    {
        if (_seenFrame != _frame) (_seenTransform, _seenFrame) = (GetGlobalTransform(), _frame);
        var local = _seenTransform.AffineInverse() * point;
        var shapes = GetChildren().OfType<CollisionShape2D>().ToList();
        if (shapes.Count == 0) return Holds(local, new RectangleShape2D());
        return shapes.Any(c => !c.Disabled && c.Shape is RectangleShape2D rect && Holds(c.LocalTransform.AffineInverse() * local, rect));
    }

    /// <summary>
    /// Called at each frame's start and end. As in the engine, a move reaches the physics world
    /// only with the frame's transform updates: within a frame, queries see each area where the
    /// frame's first query found it, not where handlers of that query have since moved it.
    /// </summary>
    internal static void FlushTransforms() => _frame++;

    private static bool Holds(Vector2 local, RectangleShape2D rect)
        => System.Math.Abs(local.X) <= rect.Size.X / 2 && System.Math.Abs(local.Y) <= rect.Size.Y / 2;

    /// <summary>The other areas, in the tree, on the layers this area watches, whose shapes hold this area's position.</summary>
    public Array<Area2D> GetOverlappingAreas()
        => new(World2D.AreasIn(this).Where(a => a != this && (a.CollisionLayer & CollisionMask) != 0 && a.ContainsGlobalPoint(GlobalPosition)));
}

public partial class Shape2D : Resource { }

public partial class RectangleShape2D : Shape2D
{
    public Vector2 Size { get; set; } = new(20, 20);
}

public partial class CollisionShape2D : Node2D
{
    public Shape2D? Shape { get; set; } = new RectangleShape2D();
    public bool Disabled { get; set; }
}

/// <summary>The world of a tree's 2D nodes.</summary>
public partial class World2D : Resource
{
    private readonly Node _root;

    internal World2D(Node root)
    {
        _root = root;
        DirectSpaceState = new PhysicsDirectSpaceState2D(this);
    }

    public PhysicsDirectSpaceState2D DirectSpaceState { get; }

    internal IEnumerable<Area2D> Areas => AreasIn(_root);

    /// <summary>The areas of the node's tree, the one drawn on top first: higher z index, then later in the tree.</summary>
    internal static IEnumerable<Area2D> AreasIn(Node node)
    {
        var root = node;
        while (root.GetParent() is { } parent) root = parent;
        return root.InTreeOrder().OfType<Area2D>().Reverse().OrderByDescending(a => a.ZIndex);
    }
}

public partial class PhysicsPointQueryParameters2D : GodotObject
{
    public Vector2 Position { get; set; }
    public bool CollideWithAreas { get; set; }
    public uint CollisionMask { get; set; } = uint.MaxValue;
}

/// <summary>Answers point queries against the areas of a world.</summary>
public partial class PhysicsDirectSpaceState2D : GodotObject
{
    private readonly World2D _world;

    internal PhysicsDirectSpaceState2D(World2D world) => _world = world;

    /// <summary>The areas on the query's layers whose shapes hold the point, the one on top first, each as a dictionary with "collider".</summary>
    public Array<Dictionary> IntersectPoint(PhysicsPointQueryParameters2D parameters, int maxResults = 32)
        => new(_world.Areas
            .Where(a => parameters.CollideWithAreas && (a.CollisionLayer & parameters.CollisionMask) != 0 && a.ContainsGlobalPoint(parameters.Position))
            .Take(maxResults)
            .Select(a => new Dictionary { ["collider"] = new Variant(a) }));
}
