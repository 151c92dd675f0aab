using Google.Hpe.Utils;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Google.Play.Games.ProtobufUtils
{

/// <summary>
/// Concrete implementation of IMapFieldWrapper for a Protobuf typed key/value map
/// usually tucked inside of a Message.
/// </summary>
/// <typeparam name="TId">
/// Type of the key field, which must be a Message. This field is expected to
/// contain a single field named "id", which corresponds directly with the
/// key type of the underlying MapField.
/// </typeparam>
/// <typeparam name="TWeakKey">
/// Weakly-typed key type of the underlying MapField.
/// Must match the type of TId.id if TId.id is a message-like.
/// </typeparam>
/// <typeparam name="TValue">
/// Type used for values stored in the MapField.
/// </typeparam>
internal sealed class MapFieldWrapper<TId, TWeakKey, TValue>
        : IMapFieldWrapper<TId, TValue>
    where TId: class, IMessage<TId>, new()
{
    private readonly IMessage _containerMessage;
    private readonly IFieldAccessor _mapFieldAccessor;
    private readonly IFieldAccessor _idFieldAccessor;

    private MapField<TWeakKey, TValue> _targetMapField;
    /// <summary>
    /// Maps each weak key to one ID instance. Enumeration hands back the same ID object for a key
    /// until that key is removed or the map is cleared.
    /// </summary>
    private readonly ConcurrentDictionary<TWeakKey, TId> _idCache =
            new ConcurrentDictionary<TWeakKey, TId>();
    /// <summary>
    /// Holds the CreateId delegate so GetOrAdd does not allocate a new one on every call.
    /// </summary>
    private Func<TWeakKey, TId> _idCreator;

    /// <summary>
    /// Construct a wrapper from the container message referred to by the
    /// mapFieldAccessor and idFieldAccessor.
    /// </summary>
    /// <param name="containerMessage">
    /// Instance of the <c>containerMessage</c> enclosing the
    /// <c>mapFieldAccessor</c>.
    /// </param>
    public MapFieldWrapper(
        IMessage containerMessage,
        IFieldAccessor mapFieldAccessor,
        IFieldAccessor idFieldAccessor)
    {
        _containerMessage = Require.NotNull(containerMessage);
        _mapFieldAccessor = Require.NotNull(mapFieldAccessor);
        _idFieldAccessor = Require.NotNull(idFieldAccessor);
    }

    // The MapField operated upon by this wrapper.
    // It is acquired on first access and kept for all later accesses.
    private MapField<TWeakKey, TValue> TargetMapField
        => _targetMapField ??=
            // Performed lazily in order to allow racing writers to populate the field
            // before we attempt to acquire the reference.
            Check.NotNull(
                _mapFieldAccessor.GetValue(_containerMessage)
                    as MapField<TWeakKey, TValue>,
                        $"Unable to retrieve {_mapFieldAccessor.Descriptor.MessageType.Name}" +
                        $".{_mapFieldAccessor.Descriptor.Name}");

    private TId CreateId(TWeakKey weakKey)
    {
        var id = new TId();
        _idFieldAccessor.SetValue(id, weakKey);
        return id;
    }

    /// <summary>
    /// Under concurrency the factory may run more than once for a key, but only one ID is stored
    /// and returned.
    /// </summary>
    private TId GetOrCreateId(TWeakKey weakKey)
        => _idCache.GetOrAdd(weakKey, _idCreator ?? (_idCreator = CreateId));

    /// <summary>
    /// The cast only succeeds because Link checks, through IdTypeCheck, that the id field's type
    /// equals TWeakKey.
    /// </summary>
    private TWeakKey GetWeakKey(TId id)
        => (TWeakKey)_idFieldAccessor.GetValue(id);

    /// <summary>
    /// TryAdd keeps whichever ID was cached first, so a later, equal ID from a caller does not
    /// replace it.
    /// </summary>
    private void CacheId(TWeakKey weakKey, TId id)
        => _ = _idCache.TryAdd(weakKey, id);

    private void RemoveCachedId(TWeakKey weakKey)
        => _ = _idCache.TryRemove(weakKey, out var _);

    private void ClearCachedIds()
        => _idCache.Clear();

    /// <summary>
    /// Perform enumeration over the target map field, returning key-value pairs,
    /// with each key converted back into an ID.
    /// </summary>
    /// <returns>
    /// Enumeration of key-value pair, based on the underlying map field,
    /// but leveraging IDs for keys instead of the weakly-typed keys utilized
    /// behind the scenes.
    /// </returns>
    public IEnumerable<KeyValuePair<TId, TValue>> Enumerate()
        => TargetMapField.Select(kvp =>
        {
            var (k, v) = kvp;
            // The map is captured when Enumerate is called, but IDs are looked up lazily as the
            // sequence is walked.
            return new KeyValuePair<TId, TValue>(GetOrCreateId(k), v);
        });

    /// <summary>
    /// Clear the target map field, removing all cached IDs as well.
    /// </summary>
    public void Clear()
    {
        // The map is cleared first, so if that throws, the cache is left intact.
        TargetMapField.Clear();
        ClearCachedIds();
    }

    public int Count => TargetMapField.Count;

    public bool IsReadOnly => TargetMapField.IsReadOnly;

    public bool TryGetValue(TId key, out TValue value)
    {
        var weakKey = GetWeakKey(key);
        if (TargetMapField.TryGetValue(weakKey, out value))
        {
            CacheId(weakKey, key);
            return true;
        }
        // A miss also drops any stale cached ID, which keeps the cache in step with the map.
        RemoveCachedId(weakKey);
        return false;
    }

    public void Add(TId key, TValue value)
    {
        var weakKey = GetWeakKey(key);
        // Add throws on an existing key before anything is cached, leaving the cache unchanged.
        TargetMapField.Add(weakKey, value);
        CacheId(weakKey, key);
    }

    public bool Remove(TId key)
    {
        var weakKey = GetWeakKey(key);
        // The cache entry is dropped even when the key turns out not to be in the map.
        RemoveCachedId(weakKey);
        return TargetMapField.Remove(weakKey);
    }

    public bool ContainsKey(TId key)
    {
        var weakKey = GetWeakKey(key);
        if (TargetMapField.ContainsKey(weakKey))
        {
            CacheId(weakKey, key);
            return true;
        }
        RemoveCachedId(weakKey);
        return false;
    }

    public TValue this[TId key]
    {
        get
        {
            var weakKey = GetWeakKey(key);
            // A missing key throws here, so nothing is cached for it.
            var value = TargetMapField[weakKey];
            CacheId(weakKey, key);
            return value; 
        }
        set
        {
            var weakKey = GetWeakKey(key);
            TargetMapField[weakKey] = value;
            CacheId(weakKey, key);
        }
    }

    public ICollection<TValue> Values => TargetMapField.Values;

    // Check if the weak (underlying) key corresponding the ID is contained in the map,
    // with the expected value.
    // While the weak key is owned by the underlying target map, the ID is owned by the
    // caller of this method, so the ID is cached only when the pair is found.
    public bool Contains(TId key, TValue value)
    {
        var weakKey = GetWeakKey(key);
        // The cast reaches the pair-based Contains, which also compares the value. A key present
        // with a different value returns false without touching the cache.
        if (!((ICollection<KeyValuePair<TWeakKey, TValue>>)TargetMapField)
                .Contains(new KeyValuePair<TWeakKey, TValue>(weakKey, value)))
        {
            return false;
        }
        CacheId(weakKey, key);
        return true;
    }

    public bool Remove(TId key, TValue value)
    {
        var weakKey = GetWeakKey(key);
        if (!((ICollection<KeyValuePair<TWeakKey, TValue>>)TargetMapField)
                .Remove(new KeyValuePair<TWeakKey, TValue>(weakKey, value)))
        {
            return false;
        }
        RemoveCachedId(weakKey);
        return true;
    }
}

}
