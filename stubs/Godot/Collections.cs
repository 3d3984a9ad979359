// Stand-in for the Godot engine (not the engine): the engine's collections, written from the calls in src/.
using System.Collections;
using System.Collections.Generic;

namespace Godot.Collections;

/// <summary>An untyped engine array; src/ only names it.</summary>
public partial class Array { }

/// <summary>A typed engine array; here a read-only list.</summary>
public partial class Array<T> : IReadOnlyList<T>
{
    private readonly List<T> _items;

    public Array(IEnumerable<T> collection) => _items = new List<T>(collection);

    public int Count => _items.Count;

    public T this[int index] => _items[index];

    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A dictionary of engine values.</summary>
public partial class Dictionary : Dictionary<Variant, Variant>
{
    public Variant this[string key]
    {
        get => this[new Variant(key)];
        set => this[new Variant(key)] = value;
    }
}
