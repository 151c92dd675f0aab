using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Google.Play.Games.Logging {

/// <summary>
/// A logger named after a type; each call writes one line to standard error.
/// </summary>
public sealed class Logger
{
    private readonly string _name;

    /// <summary>
    /// Built only by ForEnclosingType. Frame 1 there is its caller, and NoInlining stops that frame
    /// from being merged away. The name is the simple type name, without a namespace.
    /// </summary>
    private Logger(string name) => _name = name;

    /// <summary>
    /// A logger named after the type whose static field initializer calls this.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Logger ForEnclosingType()
        => new Logger(new StackFrame(1).GetMethod().DeclaringType.Name);

    public void Info(string message) => Write("INFO", message);

    public void Error(string message) => Write("ERROR", message);

    /// <summary>
    /// One line per call, e.g. "ERROR Catalog: ...".
    /// </summary>
    private void Write(string level, string message)
        => Console.Error.WriteLine($"{level} {_name}: {message}");
}

}
