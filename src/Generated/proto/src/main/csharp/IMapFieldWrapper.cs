using Google.Protobuf;
using System.Collections.Generic;

namespace Google.Play.Games.ProtobufUtils
{

/// <summary>
/// Operations on an underlying map field, expressed in terms of ID keys.
/// </summary>
internal interface IMapFieldWrapper<TId, TValue>
    where TId: IMessage<TId>
{
    /// <summary>
    /// Keys are yielded as ID messages, never as the map's raw key type.
    /// </summary>
    IEnumerable<KeyValuePair<TId, TValue>> Enumerate();

    void Clear();

    int Count { get; }

    bool IsReadOnly { get; }

    bool TryGetValue(TId key, out TValue value);

    void Add(TId key, TValue value);

    bool Remove(TId key);

    bool ContainsKey(TId key);

    TValue this[TId key] { get; set; }

    ICollection<TValue> Values { get; }

    /// <summary>
    /// True only when the key maps to an equal value.
    /// </summary>
    bool Contains(TId key, TValue value);

    bool Remove(TId key, TValue value);
}

}
