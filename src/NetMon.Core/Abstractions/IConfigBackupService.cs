using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;

namespace NetMon.Core.Abstractions;

/// <summary>
/// Captures, stores and compares device configuration snapshots.
/// </summary>
public interface IConfigBackupService
{
    /// <summary>Detect + capture + store one backup now.</summary>
    Task<Result<ConfigBackup>> BackupNowAsync(int deviceId, string? label = null, CancellationToken ct = default);

    /// <summary>Full captured text of one backup.</summary>
    Task<string> ReadContentAsync(long backupId, CancellationToken ct = default);

    /// <summary>Line diff of two backups.</summary>
    Task<Result<ConfigDiff>> CompareAsync(long leftBackupId, long rightBackupId, CancellationToken ct = default);

    /// <summary>Delete one backup.</summary>
    Task<Result> DeleteAsync(long backupId, CancellationToken ct = default);

    /// <summary>Pin / unpin a backup.</summary>
    Task<Result> PinAsync(long backupId, bool pinned, CancellationToken ct = default);

    /// <summary>One scheduler pass. Returns how many captures were written.</summary>
    Task<int> RunScheduledAsync(CancellationToken ct = default);

    /// <summary>Prune old backups. Returns how many backups were deleted.</summary>
    Task<int> ApplyRetentionAsync(CancellationToken ct = default);
}
