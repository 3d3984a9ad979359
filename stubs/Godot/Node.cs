// Stand-in for the Godot engine (not the engine): the scene tree's nodes, written from the calls in src/.
using System;
using System.Collections.Generic;
using System.Linq;
using Godot.Collections;

namespace Godot;

/// <summary>Base of every engine object.</summary>
public partial class GodotObject
{
}

/// <summary>A node of the scene tree: a name, a parent and ordered children.</summary>
public partial class Node : GodotObject
{
    private readonly List<Node> _children = new();
    private Node? _parent;
    private bool _ready;

    public StringName Name { get; set; } = "";

    /// <summary>The tree this node is in, or null outside a tree.</summary>
    internal SceneTree? Tree { get; set; }

    public bool IsInsideTree() => Tree != null;

    public bool IsNodeReady() => _ready;

    public Node? GetParent() => _parent;

    public Array<Node> GetChildren(bool includeInternal = false) => new(_children);

    /// <summary>The child at the index; where the (unwritten) scene would have held it, a new T is added there.</summary>
    public T GetChild<T>(int index) where T : Node, new()
    {
        if (index == _children.Count) AddChild(new T());
        return (T)_children[index];
    }

    public T? GetChildOrNull<T>(int index) where T : class
        => index >= 0 && index < _children.Count ? _children[index] as T : null;

    /// <summary>The viewport the node is drawn in: the tree's root.</summary>
    public Viewport GetViewport() => GetTree().Root;

    /// <summary>Moves the node under a new parent, keeping its place in the world.</summary>
    public void Reparent(Node newParent, bool keepGlobalTransform = true)
    {
        var global = (this as Node2D)?.GlobalPosition;
        _parent?.RemoveChild(this);
        newParent.AddChild(this);
        if (keepGlobalTransform && global is { } position) ((Node2D)this).GlobalPosition = position;
    }

    public virtual void _EnterTree() { }
    public virtual void _Ready() { }
    public virtual void _ExitTree() { }

    public enum InternalMode { Disabled, Front, Back }

    /// <summary>Adds a child, named apart from its siblings; inside a tree it enters the tree and becomes ready at once.</summary>
    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        node._parent?.RemoveChild(node);
        node._parent = this;
        if (string.IsNullOrEmpty(node.Name)) node.Name = node.GetType().Name;
        // A name a sibling already has gets the first free number after it: the stand-in's own way to
        // tell them apart (the engine names a clashing child otherwise), so each is reached by its name.
        var name = node.Name.ToString();
        for (var number = 2; _children.Any(c => c.Name == node.Name); number++) node.Name = $"{name}{number}";
        _children.Add(node);
        if (Tree == null) return;
        node.Enter(Tree);
        EmitSignal(SignalName.ChildEnteredTree, new Variant(node));
    }

    public void RemoveChild(Node node)
    {
        if (!_children.Contains(node)) return;
        if (node.Tree != null)
        {
            EmitSignal(SignalName.ChildExitingTree, new Variant(node));
            node.Exit();
        }
        _children.Remove(node);
        node._parent = null;
    }

    public int GetChildCount() => _children.Count;

    /// <summary>The node and everything below it, parents before children.</summary>
    internal IEnumerable<Node> InTreeOrder()
    {
        yield return this;
        foreach (var child in _children.ToList())
        {
            foreach (var below in child.InTreeOrder()) yield return below;
        }
    }

    public Node GetChild(int index) => _children[index];

    private void Enter(SceneTree tree)
    {
        Tree = tree;
        _EnterTree();
        foreach (var child in _children.ToList()) child.Enter(tree);
        if (_ready) return;
        _ready = true;
        _Ready();
    }

    private void Exit()
    {
        foreach (var child in _children.ToList()) child.Exit();
        _ExitTree();
        EmitSignal(SignalName.TreeExiting);
        Tree?.OnNodeExited(this);
        Tree = null;
    }

    /// <summary>
    /// Finds a node by path ("a/b", "..", "%Unique"). Where the (unwritten) scene would have held it
    /// and it is missing, a node of type T is created under that name, handed to the host as a
    /// scene's node (where the host does not place it, it is added under the path's parent).
    /// </summary>
    public T GetNode<T>(NodePath path) where T : Node, new()
    {
        if (GetNodeOrNull<T>(path) is { } found) return found;
        var text = path.ToString();
        var slash = text.LastIndexOf('/');
        var parent = slash < 0 ? this : GetNode<Node>(text[..slash]);
        var node = new T { Name = text[(slash + 1)..].TrimStart('%') };
        PackedScene.MadeFor(this, node);
        if (node.GetParent() == null) parent.AddChild(node);
        return node;
    }

    public T? GetNodeOrNull<T>(NodePath path) where T : class
    {
        Node? node = this;
        foreach (var part in path.ToString().Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            node = part switch
            {
                "." => node,
                ".." => node?._parent,
                _ when part.StartsWith('%') => node?.FindUnique(part[1..]),
                _ => node?._children.FirstOrDefault(c => c.Name == part),
            };
            if (node == null) return null;
        }
        return node as T;
    }

    /// <summary>A unique name (%Name) is looked up among all descendants.</summary>
    private Node? FindUnique(string name)
    {
        foreach (var child in _children)
        {
            if (child.Name == name) return child;
            if (child.FindUnique(name) is { } found) return found;
        }
        return null;
    }
}
