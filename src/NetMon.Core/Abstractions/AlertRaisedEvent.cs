using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

/// <summary>Raised when a new alert is recorded.</summary>
public sealed record AlertRaisedEvent(
    long AlertId,
    int? DeviceId,
    AlertSeverity Severity,
    string Title) : INetMonEvent
{
    /// <inheritdoc />
    public DateTime OccurredUtc { get; } = DateTime.UtcNow;
}
