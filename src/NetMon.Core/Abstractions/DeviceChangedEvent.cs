namespace NetMon.Core.Abstractions;

/// <summary>
/// Published whenever a device row is created, updated, or otherwise mutated.
/// Event-driven refresh subscribers react only when their interests
/// overlap, so the bus stays quiet when nothing relevant changes.
/// </summary>
/// <param name="DeviceId">Identifier of the mutated device row.</param>
/// <param name="ChangeKind">Free-form descriptor such as <c>created</c>, <c>updated</c>, <c>deleted</c>.</param>
public sealed record DeviceChangedEvent(
    int DeviceId,
    string ChangeKind) : INetMonEvent
{
    /// <summary>UTC instant at which the bus published this event.</summary>
    public DateTime OccurredUtc { get; } = DateTime.UtcNow;
}
