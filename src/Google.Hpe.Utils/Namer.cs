using System;
using System.Linq;

namespace Google.Hpe.Utils {

/// <summary>
/// Readable type names for messages: a generic type shows its arguments,
/// <c>TypedMapField&lt;GameId, Game&gt;</c> rather than <c>TypedMapField`2</c>.
/// </summary>
public static class Namer
{
    public static string Name<T>() => Name(typeof(T));

    /// <summary>
    /// A generic Name ends in a backtick and arity, e.g. "TypedMapField`2", which is cut off.
    /// Arguments are named recursively.
    /// </summary>
    public static string Name(Type type)
        => type.IsGenericType
            ? $"{type.Name.Substring(0, type.Name.IndexOf('`'))}" +
              $"<{string.Join(", ", type.GetGenericArguments().Select(Name))}>"
            : type.Name;
}

}
