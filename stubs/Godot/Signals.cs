// Stand-in for the Godot engine (not the engine): signals, their awaiters and Variant conversions, written from the calls in src/.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Godot;

/// <summary>Marks a delegate that declares a signal.</summary>
[AttributeUsage(AttributeTargets.Delegate)]
public partial class SignalAttribute : Attribute { }

public partial class GodotObject
{
    private Dictionary<StringName, List<Callable>>? _connections;
    private Dictionary<StringName, List<SignalAwaiter>>? _awaiters;

    /// <summary>The names of the signals; each class's SignalName derives from its base's.</summary>
    public class SignalName { }

    /// <summary>Calls the connected callables in order, then wakes the awaiters of this signal.</summary>
    public Error EmitSignal(StringName signal, params Variant[] args)
    {
        List<SignalAwaiter>? awaiters = null;
        _awaiters?.Remove(signal, out awaiters);
        if (_connections != null && _connections.TryGetValue(signal, out var callables))
        {
            foreach (var callable in callables.ToList())
            {
                try { callable.Invoke(args); }
                catch (Exception exception) { SceneTree.Report(exception); }
            }
        }
        foreach (var awaiter in awaiters ?? []) awaiter.Complete(args);
        return Error.Ok;
    }

    /// <summary>Sets the field to a new value and emits the signal; a value the field already holds emits nothing.</summary>
    private protected void SetAndEmit<T>(ref T field, T value, StringName signal, params Variant[] args)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        EmitSignal(signal, args);
    }

    public Error Connect(StringName signal, Callable callable)
    {
        _connections ??= new();
        if (!_connections.TryGetValue(signal, out var callables)) _connections[signal] = callables = new();
        if (callables.Contains(callable)) return Error.Failed;
        callables.Add(callable);
        return Error.Ok;
    }

    public void Disconnect(StringName signal, Callable callable)
    {
        if (_connections != null && _connections.TryGetValue(signal, out var callables)) callables.Remove(callable);
    }

    /// <summary>An awaitable that completes, on the main loop, when source next emits signal.</summary>
    public SignalAwaiter ToSignal(GodotObject source, StringName signal)
    {
        var awaiter = new SignalAwaiter();
        source._awaiters ??= new();
        if (!source._awaiters.TryGetValue(signal, out var awaiters)) source._awaiters[signal] = awaiters = new();
        awaiters.Add(awaiter);
        return awaiter;
    }
}


/// <summary>Awaits a signal; the code after the await resumes on the main loop with the signal's arguments.</summary>
public partial class SignalAwaiter : INotifyCompletion
{
    private Action? _continuation;
    private Variant[]? _result;

    public bool IsCompleted => _result != null;

    public SignalAwaiter GetAwaiter() => this;

    public Variant[] GetResult() => _result ?? throw new InvalidOperationException("The signal has not been emitted yet.");

    public void OnCompleted(Action continuation)
    {
        if (_result != null) SceneTree.EnqueueOnMainLoop(continuation);
        else _continuation += continuation;
    }

    internal void Complete(Variant[] args)
    {
        _result = args;
        if (_continuation != null) SceneTree.EnqueueOnMainLoop(_continuation);
        _continuation = null;
    }
}

public readonly partial record struct Variant
{
    public static implicit operator Variant(int value) => new(value);
    public static implicit operator Variant(float value) => new(value);
    public static implicit operator Variant(string value) => new(value);
    public static implicit operator Variant(Vector2 value) => new(value);
    public static implicit operator Variant(byte[] value) => new(value);
    public static implicit operator Variant(bool value) => new(value);
    public static implicit operator Variant(double value) => new(value);
    public static implicit operator Variant(Color value) => new(value);

    public GodotObject AsGodotObject() => (GodotObject)Obj!;

    /// <summary>The value as the given type: as is when it fits, enums from names or numbers, else Convert.ChangeType.</summary>
    internal object? ToType(Type type)
    {
        if (type == typeof(Variant)) return this;
        var target = Nullable.GetUnderlyingType(type) ?? type;
        if (Obj == null) return type.IsValueType && target == type ? Activator.CreateInstance(type) : null;
        if (target.IsInstanceOfType(Obj)) return Obj;
        if (target.IsEnum)
        {
            return Obj is string name ? Enum.Parse(target, name, ignoreCase: true)
                : Enum.ToObject(target, Convert.ChangeType(Obj, Enum.GetUnderlyingType(target), CultureInfo.InvariantCulture));
        }
        return Convert.ChangeType(Obj, target, CultureInfo.InvariantCulture);
    }
}
