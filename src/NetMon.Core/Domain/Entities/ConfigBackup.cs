using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Domain.Entities;

/// <summary>
/// A single downloaded snapshot of a device's configuration. Backups are
/// versioned: each successful capture is compared against the most recent prior
/// successful backup for the same device and <see cref="Kind"/>. The content itself
/// lives on disk (see <see cref="StoragePath"/>); this row is the index over it
/// (what/when/how/whether it changed).
///
/// <see cref="Kind"/> is a per-backup property rather than implied by which device
/// was polled, since some product lines expose both startup and running
/// configuration over the same channel.
/// </summary>
public class ConfigBackup
{
    /// <summary>
    /// Long ids since every capture attempt, including failures, adds a row.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Required, unlike Alert.DeviceId; DeviceName keeps a readable label alongside it.
    /// </summary>
    public int DeviceId { get; set; }
    public Device? Device { get; set; }

    /// <summary>Denormalised device name at backup time.</summary>
    public string? DeviceName { get; set; }

    /// <summary>
    /// Part of the versioning key: a backup is compared only with the prior successful backup of
    /// the same device and Kind.
    /// </summary>
    public ConfigKind Kind { get; set; }
    public ConfigBackupMethod Method { get; set; }
    /// <summary>
    /// Only successful backups are candidates to become a later backup's predecessor.
    /// </summary>
    public ConfigBackupStatus Status { get; set; }

    /// <summary>
    /// Defaults to construction time; CompletedUtc remains null until the run finishes.
    /// </summary>
    public DateTime StartedUtc { get; set; } = DateTime.UtcNow;
    public DateTime? CompletedUtc { get; set; }

    /// <summary>Path (relative to the configured backup root) of the config file itself - null while Pending/on a failed run.</summary>
    public string? StoragePath { get; set; }

    /// <summary>
    /// SizeBytes and LineCount describe the stored file and have meaning only when StoragePath is
    /// set.
    /// </summary>
    public long SizeBytes { get; set; }
    public int LineCount { get; set; }

    /// <summary>Hex-encoded SHA-256 of the captured file's bytes.</summary>
    public string? ContentHash { get; set; }

    /// <summary>The previous successful backup this one was compared against - null for the very first backup of this device+Kind, or after its predecessor was deleted.</summary>
    public long? PreviousBackupId { get; set; }

    /// <summary>
    /// Equal content hashes with the predecessor mean no change; HasChanges and the line counts
    /// describe the diff against PreviousBackupId.
    /// </summary>
    public bool HasChanges { get; set; }
    public int LinesAdded { get; set; }
    public int LinesRemoved { get; set; }

    /// <summary>A short human-readable summary of how this changed from the previous backup ("3 lines added, 1 removed") - null when there was no previous backup or no change.</summary>
    public string? ChangeSummary { get; set; }

    /// <summary>
    /// Set on failed runs; StoragePath is null for those.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>Wall-clock time the capture itself took.</summary>
    public int? DurationMs { get; set; }

    /// <summary>
    /// Scheduled runs leave TriggeredByUserId null.
    /// </summary>
    public bool IsScheduled { get; set; }

    /// <summary>Which user triggered a manual run - null for <see cref="IsScheduled"/> backups and for anything kicked off by the service itself.</summary>
    public int? TriggeredByUserId { get; set; }

    /// <summary>The alert that triggered this backup - null for user/schedule-driven backups.</summary>
    public long? AlertId { get; set; }

    /// <summary>Optional user-supplied label/note for a manual backup ("Before firmware upgrade") - null for scheduled/auto backups.</summary>
    public string? Label { get; set; }

    /// <summary>Exempts this backup from retention pruning - set by an operator who wants a known reference point kept regardless of how many newer backups pile up after it.</summary>
    public bool IsPinned { get; set; }
}
