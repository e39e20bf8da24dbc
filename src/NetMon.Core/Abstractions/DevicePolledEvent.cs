using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

/// <summary>
/// Raised once per device per poll cycle, after the cycle completes, whatever its
/// <see cref="PollOutcome"/>.
/// </summary>
public sealed record DevicePolledEvent(
    int DeviceId,
    PollOutcome Outcome,
    TimeSpan Duration,
    int MetricCount) : INetMonEvent
{
    /// <inheritdoc />
    public DateTime OccurredUtc { get; } = DateTime.UtcNow;
}
