using System;

namespace Google.Hpe.Utils {

/// <summary>
/// Guards on state: a failure means the object is not in a state to serve the call.
/// </summary>
public static class Check
{
    /// <summary>
    /// Returns the value so the guard can sit inside an expression.
    /// </summary>
    public static T NotNull<T>(T value, string message)
        => value ?? throw new InvalidOperationException(message);

    /// <summary>
    /// A state failure, so InvalidOperationException rather than ArgumentException.
    /// </summary>
    public static void True(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }
}

}
