/*
 * Trace has an empty body, and Conditional("DEBUG") drops its calls from non-DEBUG builds.
 */
using System.Diagnostics;

internal sealed class DebugTrace
{
    [Conditional("DEBUG")]
    public static void Trace(string message)
    {
    }
}
