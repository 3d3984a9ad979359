// Stand-in for the Godot engine (not the engine): its collections, written from the calls in src/.
using System.Collections.Generic;

namespace Godot.Collections;

/// <summary>A dictionary of engine values.</summary>
public class Dictionary : Dictionary<Variant, Variant>
{
    public Variant this[string key]
    {
        get => this[new Variant(key)];
        set => this[new Variant(key)] = value;
    }
}

/// <summary>A typed array of engine values.</summary>
public class Array<T> : List<T>
{
    public Array() { }

    public Array(IEnumerable<T> items) : base(items) { }
}
