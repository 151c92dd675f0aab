using System;

namespace Google.Hpe.Utils {

/// <summary>
/// Guards on a caller's arguments: a failure is the caller's fault.
/// </summary>
public static class Require
{
    /// <summary>
    /// Carries no parameter name.
    /// </summary>
    public static T NotNull<T>(T value)
        => value ?? throw new ArgumentNullException();

    /// <summary>
    /// Null parameter name. The message carries the explanation instead.
    /// </summary>
    public static T NotNull<T>(T value, string message)
        => value ?? throw new ArgumentNullException(null, message);

    public static void True(bool condition, string message)
    {
        if (!condition)
            throw new ArgumentException(message);
    }
}

}
