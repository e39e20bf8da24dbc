/*
 * Terminal dimensions with a 120 by 32 default and clamping, plus a connect-failure exception.
 */
namespace NetMon.Core.Abstractions;

public readonly record struct TerminalSize(int Columns, int Rows)
{
    public static TerminalSize Default => new(120, 32);

    /// <summary>
    /// Returns a new value, so (10, 300) becomes (20, 200).
    /// </summary>
    public TerminalSize Clamp() => new(
        Math.Clamp(Columns, 20, 500),
        Math.Clamp(Rows, 5, 200));
}

public sealed class SshTerminalConnectException : Exception
{
    public SshTerminalConnectException(string message, Exception? inner = null) : base(message, inner) { }
}
