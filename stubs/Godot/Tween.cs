// Stand-in for the Godot engine (not the engine): tweens, finished within the next frame with their final values, written from the calls in src/.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Godot;

public partial class Node
{
    /// <summary>A tween bound to this node: it waits while the node is outside the tree and dies with it.</summary>
    public Tween CreateTween()
    {
        var tween = new Tween(this);
        if ((Tree ?? SceneTree.Current) is { } tree) tree.AddTween(tween);
        else SceneTree.EnqueueOnMainLoop(() => SceneTree.Current!.AddTween(tween));
        return tween;
    }
}

/// <summary>
/// Animates properties. Here a finite tween skips the animation: on the next frame it sets each
/// final value in order, then emits Finished. A tween that loops forever sets nothing and never ends.
/// </summary>
public partial class Tween : GodotObject
{
    public enum TransitionType { Linear, Sine, Quint, Quart, Quad, Expo, Elastic, Cubic, Circ, Bounce, Back, Spring }

    public enum EaseType { In, Out, InOut, OutIn }

    private readonly Node _boundNode;
    private readonly List<PropertyTweener> _tweeners = new();
    private int _loops = 1;
    private bool _dead;

    internal Tween(Node boundNode) => _boundNode = boundNode;

    public new class SignalName : GodotObject.SignalName
    {
        public static readonly StringName Finished = "finished";
    }

    public event Action Finished
    {
        add => Connect(SignalName.Finished, Callable.From(value));
        remove => Disconnect(SignalName.Finished, Callable.From(value));
    }

    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration)
    {
        var tweener = new PropertyTweener(@object, property, finalVal);
        _tweeners.Add(tweener);
        return tweener;
    }

    /// <summary>Tweeners added from now on run together; here order is all that is kept.</summary>
    public Tween SetParallel(bool parallel = true) => this;

    public Tween Parallel() => this;

    /// <summary>Repeats the tween; 0 repeats it forever.</summary>
    public Tween SetLoops(int loops = 0)
    {
        _loops = loops;
        return this;
    }

    public Tween SetTrans(TransitionType trans) => this;

    public Tween SetEase(EaseType ease) => this;

    /// <summary>Stops the tween for good: nothing more is set and Finished is not emitted.</summary>
    public void Kill() => _dead = true;

    /// <summary>Runs the tween for a frame; false once it is over and can be dropped.</summary>
    internal bool Advance()
    {
        if (_dead || !IsInstanceValid(_boundNode)) return false;
        if (!_boundNode.IsInsideTree()) return true;
        if (_tweeners.Count == 0)
        {
            SceneTree.Report(new InvalidOperationException($"A tween bound to {_boundNode.Name} started with no tweeners."));
            return false;
        }
        if (_loops == 0) return true;
        _dead = true;
        foreach (var tweener in _tweeners)
        {
            try
            {
                tweener.Apply();
                tweener.EmitSignal(SignalName.Finished);
            }
            catch (Exception exception)
            {
                SceneTree.Report(exception);
            }
        }
        EmitSignal(SignalName.Finished);
        return false;
    }
}

/// <summary>Moves one property to a final value; property paths are snake_case with an optional ":x"-style component.</summary>
public partial class PropertyTweener : GodotObject
{
    private readonly GodotObject _object;
    private readonly NodePath _property;
    private readonly Variant _finalVal;

    internal PropertyTweener(GodotObject @object, NodePath property, Variant finalVal)
    {
        _object = @object;
        _property = property;
        _finalVal = finalVal;
    }

    /// <summary>Starts from the value the property has when the tweener starts (the stand-in only sets the end).</summary>
    public PropertyTweener FromCurrent() => this;

    /// <summary>Sets the final value, e.g. "position" → Position, "global_position" → GlobalPosition, "scale:x" → Scale.X.</summary>
    internal void Apply()
    {
        var parts = _property.ToString().Split(':');
        var name = string.Concat(parts[0].Split('_').Select(w => w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w[1..]));
        var property = _object.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance)
            ?? throw new InvalidOperationException($"{_object.GetType().Name} has no property '{parts[0]}' to tween.");
        var value = parts.Length == 1
            ? _finalVal.ToType(property.PropertyType)
            : WithComponent(property.GetValue(_object), parts[1], (float)_finalVal.ToType(typeof(float))!);
        property.SetValue(_object, value);
    }

    private static object WithComponent(object? value, string component, float f) => (value, component) switch
    {
        (Vector2 v, "x") => v with { X = f },
        (Vector2 v, "y") => v with { Y = f },
        (Color c, "r") => c with { R = f },
        (Color c, "g") => c with { G = f },
        (Color c, "b") => c with { B = f },
        (Color c, "a") => c with { A = f },
        _ => throw new InvalidOperationException($"Cannot tween component '{component}' of {value?.GetType().Name}."),
    };
}
