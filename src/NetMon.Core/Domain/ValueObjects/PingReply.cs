namespace NetMon.Core.Domain.ValueObjects;

/// <summary>
/// Outcome of a single ICMP echo attempt.
/// </summary>
public readonly record struct PingReply(
    bool Success,
    double RoundTripMs,
    int? Ttl,
    string Status);
