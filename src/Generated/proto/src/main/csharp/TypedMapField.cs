/*
 * Exposes a protobuf map keyed by plain strings or integers as a dictionary keyed by ID messages.
 * Every member forwards to an IMapFieldWrapper that is assigned once through the internal MapField
 * property. Until then any access fails its Check.NotNull. Keys, enumeration and CopyTo rebuild
 * pairs from the wrapper's Enumerate, while Values is passed straight through.
 */
using Google.Hpe.Utils;
using Google.Protobuf;
using Google.Protobuf.Collections;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
namespace Google.Play.Games.ProtobufUtils {

/// <summary>
/// Additional properties for the map field type, using ID instead of the
/// weakly-typed key.
/// </summary>
public sealed class TypedMapField<TId, TValue>
        : IDictionary<TId, TValue>
        , IReadOnlyDictionary<TId, TValue>
    where TId: class, IMessage<TId>, new()
{
    // Wrapped MapField to expose. Will be initialized by
    // a companion call to the corresponding message's Link()
    private IMapFieldWrapper<TId, TValue> _mapField;

    internal IMapFieldWrapper<TId, TValue> MapField
    {
        get => Check.NotNull(_mapField, $"{Namer.Name(GetType())} has not been set up");
        set
        {
            // Only one link is allowed; a second assignment fails here, so a linked field can
            // never be pointed at another map.
            Check.True(_mapField == null, $"{Namer.Name(GetType())} has already been linked");
            _mapField = Require.NotNull(value);
        }
    }

    // IEnumerable
    public IEnumerator<KeyValuePair<TId, TValue>> GetEnumerator()
        => MapField.Enumerate().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator()
        => GetEnumerator();

    // ICollection
    public void Clear()
        => MapField.Clear();

    public int Count => MapField.Count;

    public bool IsReadOnly => MapField.IsReadOnly;

    // IDictionary
    public bool TryGetValue(TId key, out TValue value) => MapField.TryGetValue(key, out value);

    public void Add(TId key, TValue value) => MapField.Add(key, value);
    public void Add(IDictionary<TId, TValue> entries)
    {
        _ = Require.NotNull(entries);
        // Entries are added one at a time, so if an Add throws partway, the entries already added
        // stay in the map.
        foreach (var (k, v) in entries)
            this.Add(k, v);
    }

    void ICollection<KeyValuePair<TId, TValue>>.Add(KeyValuePair<TId, TValue> item) => Add(item.Key, item.Value);

    public bool Remove(TId key) => MapField.Remove(key);

    public bool ContainsKey(TId key) => MapField.ContainsKey(key);

    public TValue this[TId key]
    {
        get => MapField[key];
        set => MapField[key] = value;
    }

    /// <summary>
    /// Copies the keys into a new list, so this collection does not follow later map changes and
    /// edits to it never reach the map.
    /// </summary>
    ICollection<TId> IDictionary<TId, TValue>.Keys => Keys.ToList();
    public IEnumerable<TId> Keys => MapField.Enumerate().Select(kvp => kvp.Key);
    
    ICollection<TValue> IDictionary<TId, TValue>.Values => MapField.Values;

    public IEnumerable<TValue> Values => MapField.Values;

    bool ICollection<KeyValuePair<TId, TValue>>.Contains(KeyValuePair<TId, TValue> item) => MapField.Contains(item.Key, item.Value);

    /// <summary>
    /// Builds the whole enumeration into a temporary array first, then copies it into the target
    /// starting at arrayIndex.
    /// </summary>
    void ICollection<KeyValuePair<TId, TValue>>.CopyTo(KeyValuePair<TId, TValue>[] array, int arrayIndex) => MapField.Enumerate().ToArray().CopyTo(array, arrayIndex);

    bool ICollection<KeyValuePair<TId, TValue>>.Remove(KeyValuePair<TId, TValue> item) => MapField.Remove(item.Key, item.Value);
}

}
