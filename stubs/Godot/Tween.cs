// Stand-in for the Godot engine (not the engine): tweens, played over their duration as frames pass, written from the calls in src/.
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
/// Animates properties over time. The tweeners run in steps, one after another; tweeners added in
/// parallel share a step, which lasts as long as its longest. Each frame moves the tween on by the
/// frame's time: every tweener of the step sets its property part of the way from where it started
/// to its final value. Here every transition is linear. After the last step the tween loops or
/// emits Finished.
/// </summary>
public partial class Tween : GodotObject
{
    public enum TransitionType { Linear, Sine, Quint, Quart, Quad, Expo, Elastic, Cubic, Circ, Bounce, Back, Spring }

    public enum EaseType { In, Out, InOut, OutIn }

    private readonly Node _boundNode;
    private readonly List<List<Tweener>> _steps = new();
    private bool _defaultParallel;
    private bool _parallelNext;
    private int _loops = 1;
    private int _loopsDone;
    private int _step = -1;
    private double _elapsed;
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
        => Append(new PropertyTweener(@object, property, finalVal, duration));

    /// <summary>A pause of the given length.</summary>
    public IntervalTweener TweenInterval(double time) => Append(new IntervalTweener(time));

    private T Append<T>(T tweener) where T : Tweener
    {
        if (!_parallelNext || _steps.Count == 0) _steps.Add(new());
        _steps[^1].Add(tweener);
        _parallelNext = _defaultParallel;
        return tweener;
    }

    /// <summary>Tweeners added from now on run together with the one before them.</summary>
    public Tween SetParallel(bool parallel = true)
    {
        _defaultParallel = _parallelNext = parallel;
        return this;
    }

    /// <summary>The next tweener runs together with the one before it.</summary>
    public Tween Parallel()
    {
        _parallelNext = true;
        return this;
    }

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

    /// <summary>Moves the tween on by delta seconds; false once it is over and can be dropped.</summary>
    internal bool Advance(double delta)
    {
        if (_dead || !IsInstanceValid(_boundNode)) return false;
        if (!_boundNode.IsInsideTree()) return true;
        if (_steps.Count == 0 || (_loops == 0 && _steps.All(s => Length(s) <= 0)))
        {
            SceneTree.Report(new InvalidOperationException($"A tween bound to {_boundNode.Name} has no tweeners, or loops forever in no time."));
            _dead = true;
            return false;
        }
        if (_step < 0) Start(0);
        _elapsed += delta;
        while (true)
        {
            var step = _steps[_step];
            var length = Length(step);
            if (_elapsed < length)
            {
                if (_elapsed > 0) foreach (var tweener in step) Run(() => tweener.Step(_elapsed));
                return true;
            }
            foreach (var tweener in step) Run(() => tweener.Step(length));
            _elapsed -= length;
            if (_step + 1 < _steps.Count) Start(_step + 1);
            else if (_loops == 0 || ++_loopsDone < _loops) Start(0);
            else
            {
                _dead = true;
                EmitSignal(SignalName.Finished);
                return false;
            }
        }
    }

    private void Start(int step)
    {
        _step = step;
        foreach (var tweener in _steps[step]) Run(tweener.Begin);
    }

    private static double Length(List<Tweener> step) => step.Max(t => t.Duration);

    private static void Run(Action action)
    {
        try { action(); }
        catch (Exception exception) { SceneTree.Report(exception); }
    }
}

/// <summary>One part of a tween, lasting its duration; emits finished at its end.</summary>
public abstract partial class Tweener : GodotObject
{
    private bool _ended;

    internal double Duration { get; init; }

    internal void Begin()
    {
        _ended = false;
        Start();
    }

    /// <summary>Plays the tweener <paramref name="elapsed"/> seconds into its step.</summary>
    internal void Step(double elapsed)
    {
        if (_ended) return;
        Apply(elapsed);
        if (elapsed < Duration) return;
        _ended = true;
        EmitSignal(Tween.SignalName.Finished);
    }

    /// <summary>Called as the tweener's step begins.</summary>
    protected virtual void Start() { }

    /// <summary>Sets what the tweener animates as it is <paramref name="elapsed"/> seconds into its step.</summary>
    protected virtual void Apply(double elapsed) { }
}

/// <summary>A pause.</summary>
public partial class IntervalTweener : Tweener
{
    internal IntervalTweener(double time) => Duration = time;
}

/// <summary>Moves one property to a final value; property paths are snake_case with an optional ":x"-style component.</summary>
public partial class PropertyTweener : Tweener
{
    private readonly GodotObject _object;
    private readonly PropertyInfo _property;
    private readonly string? _component;
    private readonly Variant _finalVal;
    private object? _initial;
    private bool _fromCurrent;

    internal PropertyTweener(GodotObject @object, NodePath property, Variant finalVal, double duration)
    {
        _object = @object;
        _finalVal = finalVal;
        Duration = duration;
        var parts = property.ToString().Split(':');
        var name = string.Concat(parts[0].Split('_').Select(w => w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w[1..]));
        _property = @object.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance)
            ?? throw new InvalidOperationException($"{@object.GetType().Name} has no property '{parts[0]}' to tween.");
        _component = parts.Length > 1 ? parts[1] : null;
    }

    /// <summary>Starts from the value the property has now, on every loop, instead of from where each loop finds it.</summary>
    public PropertyTweener FromCurrent()
    {
        _initial = Get();
        _fromCurrent = true;
        return this;
    }

    protected override void Start()
    {
        if (!_fromCurrent) _initial = Get();
    }

    protected override void Apply(double elapsed)
    {
        var weight = Duration <= 0 ? 1f : (float)Math.Min(1, elapsed / Duration);
        var final = _component == null ? _finalVal.ToType(_property.PropertyType) : _finalVal.ToType(typeof(float));
        var value = (_initial, final) switch
        {
            (float from, float to) => from + (to - from) * weight,
            (double from, double to) => from + (to - from) * weight,
            (Vector2 from, Vector2 to) => from.Lerp(to, weight),
            (Color from, Color to) => new Color(from.R + (to.R - from.R) * weight, from.G + (to.G - from.G) * weight,
                from.B + (to.B - from.B) * weight, from.A + (to.A - from.A) * weight),
            _ => weight < 1 ? _initial : final,
        };
        _property.SetValue(_object, _component == null ? value : WithComponent(_property.GetValue(_object), _component, (float)value!));
    }

    /// <summary>The tweened value: the property, or its component.</summary>
    private object? Get()
    {
        var value = _property.GetValue(_object);
        return (value, _component) switch
        {
            (_, null) => value,
            (Vector2 v, "x") => v.X,
            (Vector2 v, "y") => v.Y,
            (Color c, "r") => c.R,
            (Color c, "g") => c.G,
            (Color c, "b") => c.B,
            (Color c, "a") => c.A,
            _ => throw new InvalidOperationException($"Cannot tween component '{_component}' of {value?.GetType().Name}."),
        };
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
