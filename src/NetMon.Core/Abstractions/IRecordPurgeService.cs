using NetMon.Core.Common;

namespace NetMon.Core.Abstractions;

/// <summary>
/// Bulk deletion of stored records older than a cut-off.
/// </summary>
public interface IRecordPurgeService
{
    /// <summary>Deletes rows of the scope older than the cut-off; returns the number removed.</summary>
    Task<Result<int>> PurgeAsync(PurgeScope scope, TimeSpan olderThan, CancellationToken ct = default);

    /// <summary>How many rows the cut-off would free, without deleting anything.</summary>
    Task<PurgePreview> CountAsync(PurgeScope scope, TimeSpan olderThan, CancellationToken ct = default);
}
