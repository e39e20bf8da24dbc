namespace NetMon.Core.Domain.ValueObjects;

/// <summary>
/// Echo probing parameters. Fields map to ICMP echo request options and the outer wait timeout.
/// </summary>
public sealed record PingOptions
{
    /// <summary>
    /// A sensible default: 4 probes, 1s timeout per probe, 32-byte payload, 100ms interval.
    /// </summary>
    public static PingOptions Default { get; } = new();
    /// <summary>Number of echo probes to send before aggregating the result.</summary>
    public int Count { get; init; } = 4;
    /// <summary>Per-probe ICMP echo wait, milliseconds.</summary>
    public int TimeoutMs { get; init; } = 1000;
    /// <summary>Size of the echo payload, in bytes.</summary>
    public int PayloadBytes { get; init; } = 32;
    /// <summary>Time-to-live on every probe packet.</summary>
    public int Ttl { get; init; } = 128;
    /// <summary>Whether to set the Don't-Fragment flag on the echo packets.</summary>
    public bool DontFragment { get; init; } = false;
    /// <summary>Delay between consecutive probes, milliseconds.</summary>
    public int IntervalMs { get; init; } = 100;

    /// <summary>
    /// A single quick probe with the given timeout; no inter-probe delay.
    /// </summary>
    public static PingOptions Quick(int timeoutMs) => new()
    {
        Count = 1,
        TimeoutMs = timeoutMs,
        IntervalMs = 0,
    };
}
