using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

/// <summary>
/// Raised when a device's up/down <see cref="DeviceStatus"/> changes.
/// </summary>
public sealed record DeviceStatusChangedEvent(
    int DeviceId,
    string DeviceName,
    string? IpAddress,
    DeviceStatus From,
    DeviceStatus To,
    string? Reason) : INetMonEvent
{
    /// <inheritdoc />
    public DateTime OccurredUtc { get; } = DateTime.UtcNow;
}
