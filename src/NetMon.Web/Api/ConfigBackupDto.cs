/*
 * Turns a ConfigBackup entity into an immutable record for listing rows. It copies the entity's
 * identity, timing, size, diff, error and labeling fields one to one.
 */
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Api;

/// <summary>
/// Row-shape for the config-backup inventory listing. Deliberately excludes
/// <c>Content</c> — the full config doesn't belong in a table.
/// </summary>
public sealed record ConfigBackupDto(
    long Id,
    int DeviceId,
    string? DeviceName,
    ConfigKind Kind,
    ConfigBackupMethod Method,
    ConfigBackupStatus Status,
    DateTime StartedUtc,
    DateTime? CompletedUtc,
    long SizeBytes,
    int LineCount,
    string? ContentHash,
    long? PreviousBackupId,
    bool HasChanges,
    int LinesAdded,
    int LinesRemoved,
    string? ChangeSummary,
    string? ErrorMessage,
    int? DurationMs,
    bool IsScheduled,
    long? AlertId,
    string? Label,
    bool IsPinned)
{
    /// <summary>
    /// Arguments are passed by position in the record's parameter order, so any added parameter
    /// needs its entity value inserted at the same place. DeviceName uses the name stored on the
    /// backup, falling back to Device's Name; if both are null, for example when Device wasn't
    /// loaded, the row carries null.
    /// </summary>
    public static ConfigBackupDto From(ConfigBackup backup) => new(
        backup.Id,
        backup.DeviceId,
        backup.DeviceName ?? backup.Device?.Name,
        backup.Kind,
        backup.Method,
        backup.Status,
        backup.StartedUtc,
        backup.CompletedUtc,
        backup.SizeBytes,
        backup.LineCount,
        backup.ContentHash,
        backup.PreviousBackupId,
        backup.HasChanges,
        backup.LinesAdded,
        backup.LinesRemoved,
        backup.ChangeSummary,
        backup.ErrorMessage,
        backup.DurationMs,
        backup.IsScheduled,
        backup.AlertId,
        backup.Label,
        backup.IsPinned);
}
