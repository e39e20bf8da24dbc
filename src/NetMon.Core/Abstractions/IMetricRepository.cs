/*
 * Time-series storage contract for metric samples. Raw samples are appended, then queried as raw
 * or rolled-up points, reduced to latest, top-N or average values, rolled up into coarser
 * intervals and deleted by age or by device.
 */
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

public interface IMetricRepository
{
    /// <summary>
    /// Appends one batch of samples as a single call.
    /// </summary>
    Task AppendAsync(IReadOnlyList<MetricSample> samples, CancellationToken ct = default);

    /// <summary>
    /// Queries raw or rolled-up history, optionally capped at <paramref name="maxPoints"/>.
    /// </summary>
    Task<IReadOnlyList<MetricPoint>> QueryAsync(
        int deviceId,
        MetricKind kind,
        DateTime fromUtc,
        DateTime toUtc,
        int? interfaceId = null,
        string? key = null,
        RollupInterval? rollup = null,
        int? maxPoints = null,
        CancellationToken ct = default);

    /// <summary>
    /// Returns the newest sample for the device and kind, narrowed by interface and key when given,
    /// or null when none exists.
    /// </summary>
    Task<MetricSample?> LatestAsync(int deviceId, MetricKind kind, int? interfaceId = null, string key = null, CancellationToken ct = default);

    /// <summary>
    /// Returns one latest sample for each device that has samples of the kind.
    /// </summary>
    Task<IReadOnlyList<MetricSample>> LatestPerDeviceAsync(MetricKind kind, CancellationToken ct = default);

    /// <summary>
    /// Considers only samples since sinceUtc. descending defaults to true, so by default the
    /// highest values come first.
    /// </summary>
    Task<IReadOnlyList<(int DeviceId, int? InterfaceId, string Key, double Value)>> TopAsync(
        MetricKind kind, int count, DateTime sinceUtc, bool descending = true, CancellationToken ct = default);

    /// <summary>
    /// The nullable result lets a range with no matching samples yield no average rather than a
    /// number.
    /// </summary>
    Task<double?> AverageAsync(int deviceId, MetricKind kind, DateTime fromUtc, DateTime toUtc, int? interfaceId = null, CancellationToken ct = default);

    /// <summary>Aggregates raw samples older than the cut into rollup rows.</summary>
    Task<int> RollupAsync(RollupInterval target, DateTime olderThanUtc, CancellationToken ct = default);

    /// <summary>
    /// Cleanup runs per rollup level, so each interval can keep its own retention.
    /// </summary>
    Task<int> DeleteOlderThanAsync(RollupInterval rollup, DateTime olderThanUtc, CancellationToken ct = default);
    Task<int> DeleteByDeviceAsync(int deviceId, CancellationToken ct = default);
}
