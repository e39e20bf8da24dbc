using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

/// <summary>
/// Discovery progress tick, published by the discovery worker. Subscribers render
/// live status in the operator workbench without polling.
/// </summary>
public sealed record DiscoveryProgressEvent(
    int JobId,
    DiscoveryStatus Status,
    int Scanned,
    int Total,
    int Found,
    string CurrentAddress) : INetMonEvent
{
    /// <summary>UTC instant at which the bus published this event.</summary>
    public DateTime OccurredUtc { get; } = DateTime.UtcNow;
}
