namespace NetMon.Core.Abstractions;

/// <summary>Raised when an alert is resolved.</summary>
public sealed record AlertResolvedEvent(
    long AlertId,
    int? DeviceId,
    string Title) : INetMonEvent
{
    /// <inheritdoc />
    public DateTime OccurredUtc { get; } = DateTime.UtcNow;
}
