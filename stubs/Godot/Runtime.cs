// Stand-in for the Godot engine (not the engine): the main loop's part of objects and nodes, written from the calls in src/.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Godot;

public partial class GodotObject : IDisposable
{
    private const BindingFlags AnyMember =
        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

    private bool _freed;

    /// <summary>False once the object has been freed (Free, or QueueFree at the end of a frame).</summary>
    public static bool IsInstanceValid(GodotObject? instance) => instance is { _freed: false };

    /// <summary>
    /// Frees the object at once: a node first leaves its parent and its children are freed too;
    /// then the object is disposed.
    /// </summary>
    public void Free()
    {
        if (_freed) return;
        if (this is Node node)
        {
            node.GetParent()?.RemoveChild(node);
            foreach (var child in Enumerable.Range(0, node.GetChildCount()).Select(node.GetChild).ToList()) child.Free();
        }
        _freed = true;
        Dispose();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>Releases what the object holds; runs when it is freed.</summary>
    protected virtual void Dispose(bool disposing) { }

    /// <summary>
    /// Calls a method of this object by name (public or not), converting the arguments to its
    /// parameters. This is how a signal that an unwritten scene would connect gets delivered.
    /// </summary>
    public Variant Call(StringName method, params Variant[] args)
    {
        for (var type = GetType(); type != null; type = type.BaseType)
        {
            var found = type.GetMethods(AnyMember).FirstOrDefault(m => m.Name == method.Value && Accepts(m, args.Length));
            if (found != null) return new Variant(Invoke(found, found.IsStatic ? null : this, args));
        }
        throw new MissingMethodException(GetType().FullName, method.Value);
    }

    /// <summary>Invokes a method with Variant arguments converted to its parameter types.</summary>
    internal static object? Invoke(MethodInfo method, object? target, Variant[] args)
    {
        var parameters = method.GetParameters();
        if (!Accepts(method, args.Length))
            throw new ArgumentException($"{method.Name} takes {parameters.Length} arguments, not {args.Length}.");
        var values = parameters.Select((p, i) => i < args.Length ? args[i].ToType(p.ParameterType) : p.DefaultValue).ToArray();
        return method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, values, null);
    }

    private static bool Accepts(MethodInfo method, int argCount)
    {
        var parameters = method.GetParameters();
        return argCount <= parameters.Length && parameters.Skip(argCount).All(p => p.HasDefaultValue);
    }
}

public partial class Node
{
    private static readonly ConcurrentDictionary<(Type Type, string Method), bool> _overrides = new();

    private readonly HashSet<StringName> _groups = new();
    private bool _queuedForDeletion;
    private bool? _physicsProcess;
    private bool? _processInput;

    public virtual void _Process(double delta) { }
    public virtual void _PhysicsProcess(double delta) { }
    public virtual void _Input(InputEvent @event) { }
    public virtual void _UnhandledInput(InputEvent @event) { }

    /// <summary>The tree this node is in.</summary>
    public SceneTree GetTree() => Tree ?? throw new InvalidOperationException($"{Name} is not inside a tree.");

    /// <summary>
    /// Frees the node at the end of the frame (at once when it is not inside a tree); until then
    /// IsQueuedForDeletion is true.
    /// </summary>
    public void QueueFree()
    {
        if (_queuedForDeletion) return;
        _queuedForDeletion = true;
        if (Tree != null) Tree.QueueFree(this);
        else Free();
    }

    public bool IsQueuedForDeletion() => _queuedForDeletion;

    /// <summary>_PhysicsProcess runs each frame for a node that overrides it, unless turned off here.</summary>
    public void SetPhysicsProcess(bool enable) => _physicsProcess = enable;

    /// <summary>_Input reaches a node that overrides it, unless turned off here.</summary>
    public void SetProcessInput(bool enable) => _processInput = enable;

    internal bool IsPhysicsProcessing() => _physicsProcess ?? Overrides(GetType(), nameof(_PhysicsProcess));

    /// <summary>Whether _Input should be delivered to this node (for whoever delivers input).</summary>
    internal bool IsProcessingInput() => _processInput ?? Overrides(GetType(), nameof(_Input));

    public void AddToGroup(StringName group) => _groups.Add(group);

    public void RemoveFromGroup(StringName group) => _groups.Remove(group);

    public bool IsInGroup(StringName group) => _groups.Contains(group);

    /// <summary>Whether the node's class overrides one of the main loop's virtual methods.</summary>
    internal static bool Overrides(Type type, string method) =>
        _overrides.GetOrAdd((type, method), key => key.Type.GetMethod(key.Method)?.DeclaringType != typeof(Node));
}

/// <summary>A delegate the engine can call, now or later on the main loop.</summary>
public readonly partial record struct Callable
{
    private readonly Delegate _delegate;

    private Callable(Delegate @delegate) => _delegate = @delegate;

    public static Callable From(Action action) => new(action);

    public static Callable From<T0>(Action<T0> action) => new(action);

    /// <summary>Calls the delegate on the main loop during the next frame; from any thread.</summary>
    public void CallDeferred(params Variant[] args)
    {
        var self = this;
        SceneTree.EnqueueOnMainLoop(() => self.Invoke(args));
    }

    internal void Invoke(Variant[] args) => GodotObject.Invoke(_delegate.Method, _delegate.Target, args);
}
