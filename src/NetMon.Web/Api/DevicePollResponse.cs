using NetMon.Core.Domain.Enums;
using NetMon.Core.Domain.ValueObjects;

namespace NetMon.Web.Api;

/// <summary>
/// Compact shape of a single device poll. Mirrors the parts of
/// <see cref="DeviceCollectionResult"/> that the UI cares about — outcome kind, the ICMP/SNMP
/// signals, and how many metrics and interfaces were collected — so callers
/// don't have to know about the collector's internal shapes.
/// </summary>
public sealed record DevicePollResponse(
    int DeviceId,
    PollOutcome Outcome,
    string? ErrorMessage,
    double DurationMs,
    DateTime StartedUtc,
    DateTime CompletedUtc,
    bool SnmpReachable,
    bool IcmpReachable,
    double? RoundTripMs,
    double? PacketLossPercent,
    double? JitterMs,
    int? Ttl,
    int MetricCount,
    int InterfaceCount,
    bool InterfacesCollected,
    IReadOnlyDictionary<string, string> CollectorNotes)
{
    /// <summary>
    /// Rounds duration to one decimal using Math.Round's default round-half-to-even rule, so 12.345
    /// ms gives 12.3 and 12.25 ms gives 12.2. A null Ping makes IcmpReachable false and leaves all
    /// four ping figures null. Metrics and Interfaces must be non-null because their Count is read
    /// without a check.
    /// </summary>
    public static DevicePollResponse From(DeviceCollectionResult result) =>
        new(DeviceId: result.DeviceId,
            Outcome: result.Outcome,
            ErrorMessage: result.ErrorMessage,
            DurationMs: Math.Round(result.Duration.TotalMilliseconds, 1),
            StartedUtc: result.StartedUtc,
            CompletedUtc: result.CompletedUtc,
            SnmpReachable: result.SnmpReachable,
            IcmpReachable: result.Ping?.IsReachable ?? false,
            RoundTripMs: result.Ping?.AvgRttMs,
            PacketLossPercent: result.Ping?.PacketLossPercent,
            JitterMs: result.Ping?.JitterMs,
            Ttl: result.Ping?.Ttl,
            MetricCount: result.Metrics.Count,
            InterfaceCount: result.Interfaces.Count,
            InterfacesCollected: result.InterfacesCollected,
            CollectorNotes: result.CollectorNotes);
}
