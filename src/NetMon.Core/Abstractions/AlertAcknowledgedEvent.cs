namespace NetMon.Core.Abstractions;

/// <summary>
/// Published when an operator acknowledges an open alert from the workbench.
/// </summary>
public sealed record AlertAcknowledgedEvent(
    long AlertId,
    int? DeviceId,
    string Username) : INetMonEvent
{
    /// <summary>UTC instant at which the bus published this event.</summary>
    public DateTime OccurredUtc { get; } = DateTime.UtcNow;
}
