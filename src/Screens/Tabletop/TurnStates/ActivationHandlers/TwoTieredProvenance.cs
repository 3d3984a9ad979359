using System.Collections.Generic;

namespace Gnostica.Client.Screens.Tabletop.TurnStates.ActivationHandlers;

/// <summary>
/// Remembers where each candidate came from, under two keys: the first tier groups the entries, the
/// second names each one. Appending under keys already used replaces the value.
/// </summary>
internal class TwoTieredProvenance<TKey1, TKey2, TValue>
    where TKey1 : notnull
    where TKey2 : notnull
{
    private readonly Dictionary<TKey1, Dictionary<TKey2, TValue>> _entries = new();

    public IEnumerable<TKey1> FirstTier => _entries.Keys;

    public void Append(TKey1 key1, TKey2 key2, TValue value)
    {
        if (!_entries.TryGetValue(key1, out var entries)) _entries[key1] = entries = new();
        entries[key2] = value;
    }

    /// <summary>The entries under the first-tier key; empty when it has none.</summary>
    public IReadOnlyDictionary<TKey2, TValue> GetEntries(TKey1 key1)
        => _entries.TryGetValue(key1, out var entries) ? entries : new Dictionary<TKey2, TValue>();
}
