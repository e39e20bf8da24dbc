using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

/// <summary>
/// Persistence contract for the Alerts feature. All time parameters are UTC.
/// </summary>
public interface IAlertRepository
{
    // --- Reads ---

    /// <summary>Returns a single row by identity, including device and rule.</summary>
    Task<Alert?> GetAsync(long id, CancellationToken ct = default);

    /// <summary>Finds the currently-open alert for a condition, if any.</summary>
    Task<Alert?> FindOpenByFingerprintAsync(string fingerprint, CancellationToken ct = default);

    /// <summary>Returns all open alerts, optionally scoped to a device.</summary>
    Task<IReadOnlyList<Alert>> ListOpenAsync(int? deviceId = null, CancellationToken ct = default);

    /// <summary>Returns the open rows for a rule.</summary>
    Task<IReadOnlyList<Alert>> ListOpenByRuleAsync(int ruleId, CancellationToken ct = default);

    /// <summary>Returns a page of rows matching the filter, including device and rule.</summary>
    Task<PagedResult<Alert>> SearchAsync(AlertQuery query, CancellationToken ct = default);

    /// <summary>Returns all rows matching the filter up to a safety cap (export).</summary>
    Task<IReadOnlyList<Alert>> ExportAsync(AlertQuery query, int maxRows, CancellationToken ct = default);

    /// <summary>Counts open alerts grouped by severity.</summary>
    Task<IReadOnlyDictionary<AlertSeverity, int>> CountOpenBySeverityAsync(CancellationToken ct = default);

    /// <summary>Returns the most recent rows, including device and rule.</summary>
    Task<IReadOnlyList<Alert>> RecentAsync(int count, CancellationToken ct = default);

    // --- Writes ---

    /// <summary>Adds a new row.</summary>
    Task AddAsync(Alert alert, CancellationToken ct = default);

    /// <summary>Marks a row entity as modified.</summary>
    void Update(Alert alert);

    /// <summary>Deletes rows raised before the supplied cutoff. Returns rows removed.</summary>
    Task<int> DeleteOlderThanAsync(DateTime olderThanUtc, CancellationToken ct = default);

    /// <summary>Counts rows matching the filter.</summary>
    Task<int> CountAsync(AlertQuery query, CancellationToken ct = default);

    /// <summary>Counts all rows.</summary>
    Task<int> CountAsync(CancellationToken ct = default);

    /// <summary>Counts rows raised before the supplied cutoff (purge estimate).</summary>
    Task<int> CountOlderThanAsync(DateTime olderThanUtc, CancellationToken ct = default);

    /// <summary>Counts open rows.</summary>
    Task<int> CountOpenAsync(CancellationToken ct = default);
}
