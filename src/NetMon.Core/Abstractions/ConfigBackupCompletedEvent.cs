using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

/// <summary>
/// Published once per device after the scheduler has run a config backup and
/// persisted the resulting <c>config_backup</c> row. Subscribers (alerting
/// composer) use it to drive change-detected timeline nodes for
/// composite rules.
/// </summary>
/// <param name="BackupId">Identifier of the persisted <c>config_backup</c> row.</param>
/// <param name="DeviceId">Device whose configuration was captured.</param>
/// <param name="Status">Terminal status of the run.</param>
/// <param name="HasChanges">True when the new hash differs from the previous backup.</param>
public sealed record ConfigBackupCompletedEvent(
    long BackupId,
    int DeviceId,
    ConfigBackupStatus Status,
    bool HasChanges) : INetMonEvent
{
    /// <summary>UTC instant at which the bus published this event.</summary>
    public DateTime OccurredUtc { get; } = DateTime.UtcNow;
}
