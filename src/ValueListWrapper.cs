/*
 * Copies a sequence into a private list and gives it value equality. Two wrappers are equal when
 * their items match pairwise in order, and the hash folds every item in order with
 * HashCode.Combine, so equal lists hash alike. ToList takes the copy at construction, so later
 * changes to the source do not show through.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Gnostica.Client;

/// <summary>A read-only list that equals another holding equal items in the same order.</summary>
public sealed class ValueListWrapper<T> : IReadOnlyList<T>, IEquatable<ValueListWrapper<T>>
{
    private readonly List<T> _items;

    public ValueListWrapper(IEnumerable<T> items) => _items = items.ToList();

    public T this[int index] => _items[index];

    public int Count => _items.Count;

    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public bool Equals(ValueListWrapper<T>? other) => other is not null && _items.SequenceEqual(other._items);

    public override bool Equals(object? obj) => Equals(obj as ValueListWrapper<T>);

    public override int GetHashCode() => _items.Aggregate(0, (hash, item) => HashCode.Combine(hash, item));
}
