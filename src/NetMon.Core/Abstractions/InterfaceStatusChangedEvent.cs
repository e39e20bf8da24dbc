using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

/// <summary>
/// Raised when an interface's operational status changes between polls. Carries enough for
/// subscribers to react without re-querying the database.
/// </summary>
public sealed record InterfaceStatusChangedEvent(
    int DeviceId,
    int InterfaceId,
    string? InterfaceName,
    InterfaceOperStatus From,
    InterfaceOperStatus To) : INetMonEvent
{
    /// <inheritdoc />
    public DateTime OccurredUtc { get; } = DateTime.UtcNow;
}
