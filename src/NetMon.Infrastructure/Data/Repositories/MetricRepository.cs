using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Infrastructure.Data;

namespace NetMon.Infrastructure.Metrics;

/// <summary>
/// Metric history in one table, each row tagged with its <see cref="RollupInterval"/>. Roll-up
/// moves rows one level coarser (raw to 5 minutes, 5 minutes to 1 hour, 1 hour to 1 day) and
/// deletes the rows it consumed, so every stretch of time is held by exactly one level: recent
/// time by raw rows, older time by ever coarser rows. Queries therefore read all levels at once.
/// </summary>
/// <remarks>
/// A null interfaceId or key means "no filter" throughout (the instance-wide charts and the
/// no-data watchdog rely on that). A rolled-up row carries the average of its samples in
/// <see cref="MetricSample.Value"/> and their count in <see cref="MetricSample.SampleCount"/>;
/// averages over several rows are weighted by that count.
/// </remarks>
public sealed class MetricRepository(NetMonDbContext db) : IMetricRepository
{
    /// <summary>The grid roll-up buckets are aligned to, so 5-minute buckets start at :00, :05,
    /// ... and daily buckets at midnight UTC.</summary>
    private static readonly DateTime Origin = DateTime.UnixEpoch;

    /// <summary>
    /// Saves the samples at once. They are no longer tracked afterwards, saved or not, so a failed
    /// append does not stay pending in the scope's context.
    /// </summary>
    public async Task AppendAsync(IReadOnlyList<MetricSample> samples, CancellationToken ct = default)
    {
        if (samples.Count == 0) return;
        db.MetricSamples.AddRange(samples);
        try
        {
            await db.SaveChangesAsync(ct);
        }
        finally
        {
            foreach (var sample in samples) db.Entry(sample).State = EntityState.Detached;
        }
    }

    /// <summary>
    /// Points of the series within [fromUtc, toUtc], oldest first.
    /// <list type="bullet">
    /// <item>A null or Raw rollup returns the stored rows as they are.</item>
    /// <item>A coarser rollup averages the rows into buckets of that width, whichever levels the
    /// rows are stored at, so a chart gets its resolution even for time not rolled up yet. Each
    /// point carries its bucket's start.</item>
    /// <item>maxPoints widens the buckets (in whole multiples of the rollup width) until no more
    /// than maxPoints remain; without a coarser rollup the rows are bucketed only when there are
    /// more than maxPoints of them.</item>
    /// </list>
    /// </summary>
    public async Task<IReadOnlyList<MetricPoint>> QueryAsync(
        int deviceId,
        MetricKind kind,
        DateTime fromUtc,
        DateTime toUtc,
        int? interfaceId = null,
        string? key = null,
        RollupInterval? rollup = null,
        int? maxPoints = null,
        CancellationToken ct = default)
    {
        fromUtc = NetMonDbContext.ToUtc(fromUtc);
        toUtc = NetMonDbContext.ToUtc(toUtc);
        // An inverted range holds no rows (and would give the bucket width below no meaning).
        if (toUtc < fromUtc) return [];
        var rows = Series(deviceId, kind, interfaceId, key)
            .Where(m => m.TimestampUtc >= fromUtc && m.TimestampUtc <= toUtc);

        var rollupSeconds = rollup is { } level ? (int)level * 60L : 0;
        var cap = maxPoints is > 0 ? maxPoints.Value : (int?)null;
        if (rollupSeconds == 0 && (cap is null || await rows.CountAsync(ct) <= cap))
        {
            return await rows
                .OrderBy(m => m.TimestampUtc).ThenBy(m => m.Id)
                .Select(m => new MetricPoint(m.TimestampUtc, m.Value))
                .ToListAsync(ct);
        }

        // Buckets are counted from the rollup grid line at or before fromUtc. The width is the
        // smallest multiple of the unit that leaves at most cap buckets between there and toUtc
        // (both ends included).
        var unit = Math.Max(1, rollupSeconds);
        var start = Floor(fromUtc, TimeSpan.FromSeconds(unit));
        var spanSeconds = (toUtc - start).TotalSeconds;
        var width = (double)unit * (cap is { } c ? (long)Math.Floor(spanSeconds / ((double)unit * c)) + 1 : 1);

        var buckets = await rows
            .GroupBy(m => Math.Floor((m.TimestampUtc - start).TotalSeconds / width))
            .Select(g => new
            {
                Index = g.Key,
                Weighted = g.Sum(m => m.Value * m.SampleCount),
                Samples = g.Sum(m => m.SampleCount),
            })
            .OrderBy(b => b.Index)
            .ToListAsync(ct);

        return buckets
            .Select(b => new MetricPoint(start.AddSeconds(b.Index * width), b.Weighted / b.Samples))
            .ToList();
    }

    /// <summary>The newest stored row of the series, at whichever level it is stored.</summary>
    public Task<MetricSample?> LatestAsync(int deviceId, MetricKind kind, int? interfaceId = null, string? key = null,
        CancellationToken ct = default) =>
        Series(deviceId, kind, interfaceId, key)
            .OrderByDescending(m => m.TimestampUtc).ThenByDescending(m => m.Id)
            .FirstOrDefaultAsync(ct);

    /// <summary>For each device with samples of the kind, its newest row (any interface or key).</summary>
    public async Task<IReadOnlyList<MetricSample>> LatestPerDeviceAsync(MetricKind kind, CancellationToken ct = default) =>
        await db.MetricSamples.AsNoTracking()
            .Where(m => m.Kind == kind)
            .GroupBy(m => m.DeviceId)
            .Select(g => g.OrderByDescending(m => m.TimestampUtc).ThenByDescending(m => m.Id).First())
            .ToListAsync(ct);

    /// <summary>
    /// Ranks each series (device, interface, key) of the kind by its average since sinceUtc.
    /// A null key is returned as an empty string.
    /// </summary>
    public async Task<IReadOnlyList<(int DeviceId, int? InterfaceId, string Key, double Value)>> TopAsync(
        MetricKind kind, int count, DateTime sinceUtc, bool descending = true, CancellationToken ct = default)
    {
        sinceUtc = NetMonDbContext.ToUtc(sinceUtc);
        var series = db.MetricSamples.AsNoTracking()
            .Where(m => m.Kind == kind && m.TimestampUtc >= sinceUtc)
            .GroupBy(m => new { m.DeviceId, m.InterfaceId, m.Key })
            .Select(g => new
            {
                g.Key.DeviceId,
                g.Key.InterfaceId,
                g.Key.Key,
                Value = g.Sum(m => m.Value * m.SampleCount) / g.Sum(m => m.SampleCount),
            });
        var ranked = descending
            ? series.OrderByDescending(s => s.Value).ThenBy(s => s.DeviceId)
            : series.OrderBy(s => s.Value).ThenBy(s => s.DeviceId);
        var top = await ranked.Take(count).ToListAsync(ct);
        return top.Select(s => (s.DeviceId, s.InterfaceId, s.Key ?? string.Empty, s.Value)).ToList();
    }

    /// <summary>The sample-weighted average over [fromUtc, toUtc]; null when there is no row.</summary>
    public async Task<double?> AverageAsync(int deviceId, MetricKind kind, DateTime fromUtc, DateTime toUtc,
        int? interfaceId = null, CancellationToken ct = default)
    {
        fromUtc = NetMonDbContext.ToUtc(fromUtc);
        toUtc = NetMonDbContext.ToUtc(toUtc);
        var totals = await Series(deviceId, kind, interfaceId, null)
            .Where(m => m.TimestampUtc >= fromUtc && m.TimestampUtc <= toUtc)
            .GroupBy(m => 1)
            .Select(g => new { Weighted = g.Sum(m => m.Value * m.SampleCount), Samples = g.Sum(m => m.SampleCount) })
            .FirstOrDefaultAsync(ct);
        return totals is null || totals.Samples == 0 ? null : totals.Weighted / totals.Samples;
    }

    /// <summary>
    /// Rolls the level below <paramref name="target"/> into <paramref name="target"/>-wide
    /// buckets: raw rows into 5-minute rows, 5-minute rows into hourly rows, hourly rows into
    /// daily rows. The cut is moved back to a bucket boundary, so a bucket is only rolled up once
    /// all of it is older than the cut. The consumed rows are deleted in the same statement;
    /// returns their number. Runs at once, without the unit of work.
    /// </summary>
    public async Task<int> RollupAsync(RollupInterval target, DateTime olderThanUtc, CancellationToken ct = default)
    {
        var source = target switch
        {
            RollupInterval.FiveMinutes => RollupInterval.Raw,
            RollupInterval.OneHour => RollupInterval.FiveMinutes,
            RollupInterval.OneDay => RollupInterval.OneHour,
            _ => throw new ArgumentOutOfRangeException(nameof(target), target, "Raw is not a roll-up target."),
        };
        var width = TimeSpan.FromMinutes((int)target);
        var cut = Floor(NetMonDbContext.ToUtc(olderThanUtc), width);

        var t = SampleTable.Of(db);
        // The INSERT reads the rows the DELETE returns, so a row is either rolled up and removed
        // or left alone, even while collectors keep appending.
        var sql = $$"""
            WITH moved AS (
                DELETE FROM {{t.Table}}
                WHERE {{t.Rollup}} = {0} AND {{t.Timestamp}} < {1}
                RETURNING {{t.DeviceId}}, {{t.InterfaceId}}, {{t.Kind}}, {{t.Key}}, {{t.Value}}, {{t.Timestamp}},
                          {{t.MinValue}}, {{t.MaxValue}}, {{t.SampleCount}}
            ), rolled AS (
                INSERT INTO {{t.Table}} ({{t.DeviceId}}, {{t.InterfaceId}}, {{t.Kind}}, {{t.Key}}, {{t.Timestamp}}, {{t.Rollup}},
                                         {{t.Value}}, {{t.MinValue}}, {{t.MaxValue}}, {{t.SampleCount}})
                SELECT {{t.DeviceId}}, {{t.InterfaceId}}, {{t.Kind}}, {{t.Key}}, date_bin({2}, {{t.Timestamp}}, {3}), {4},
                       sum({{t.Value}} * {{t.SampleCount}}) / sum({{t.SampleCount}}),
                       min(coalesce({{t.MinValue}}, {{t.Value}})),
                       max(coalesce({{t.MaxValue}}, {{t.Value}})),
                       sum({{t.SampleCount}})
                FROM moved
                GROUP BY {{t.DeviceId}}, {{t.InterfaceId}}, {{t.Kind}}, {{t.Key}}, date_bin({2}, {{t.Timestamp}}, {3})
            )
            SELECT count(*)::int AS "Value" FROM moved
            """;
        var moved = await db.Database
            .SqlQueryRaw<int>(sql, (int)source, cut, width, Origin, (int)target)
            .ToListAsync(ct);
        return moved.Single();
    }

    /// <summary>
    /// Deletes the rows of one level stored before the cut; returns their number. Runs at once,
    /// without the unit of work.
    /// </summary>
    public Task<int> DeleteOlderThanAsync(RollupInterval rollup, DateTime olderThanUtc, CancellationToken ct = default)
    {
        olderThanUtc = NetMonDbContext.ToUtc(olderThanUtc);
        return db.MetricSamples
            .Where(m => m.Rollup == rollup && m.TimestampUtc < olderThanUtc)
            .ExecuteDeleteAsync(ct);
    }

    /// <summary>Deletes every row of the device at every level, at once.</summary>
    public Task<int> DeleteByDeviceAsync(int deviceId, CancellationToken ct = default) =>
        db.MetricSamples.Where(m => m.DeviceId == deviceId).ExecuteDeleteAsync(ct);

    private IQueryable<MetricSample> Series(int deviceId, MetricKind kind, int? interfaceId, string? key)
    {
        var rows = db.MetricSamples.AsNoTracking().Where(m => m.DeviceId == deviceId && m.Kind == kind);
        if (interfaceId is { } interfaceFilter) rows = rows.Where(m => m.InterfaceId == interfaceFilter);
        if (!string.IsNullOrEmpty(key)) rows = rows.Where(m => m.Key == key);
        return rows;
    }

    /// <summary>
    /// Rounds down to a multiple of the width counted from 0001-01-01. Every width used here
    /// divides a day, so that is the same grid as the one from <see cref="Origin"/>.
    /// </summary>
    private static DateTime Floor(DateTime utc, TimeSpan width) =>
        new(utc.Ticks - utc.Ticks % width.Ticks, DateTimeKind.Utc);

    /// <summary>The delimited table and column names of <see cref="MetricSample"/> in the model.</summary>
    private sealed record SampleTable(
        string Table, string DeviceId, string InterfaceId, string Kind, string Key, string Value,
        string Timestamp, string Rollup, string MinValue, string MaxValue, string SampleCount)
    {
        public static SampleTable Of(NetMonDbContext db)
        {
            var sql = db.GetService<ISqlGenerationHelper>();
            var entity = db.Model.FindEntityType(typeof(MetricSample))!;
            var table = StoreObjectIdentifier.Table(entity.GetTableName()!, entity.GetSchema());
            string Column(string property) => sql.DelimitIdentifier(entity.FindProperty(property)!.GetColumnName(table)!);

            return new SampleTable(
                sql.DelimitIdentifier(table.Name, table.Schema),
                Column(nameof(MetricSample.DeviceId)),
                Column(nameof(MetricSample.InterfaceId)),
                Column(nameof(MetricSample.Kind)),
                Column(nameof(MetricSample.Key)),
                Column(nameof(MetricSample.Value)),
                Column(nameof(MetricSample.TimestampUtc)),
                Column(nameof(MetricSample.Rollup)),
                Column(nameof(MetricSample.MinValue)),
                Column(nameof(MetricSample.MaxValue)),
                Column(nameof(MetricSample.SampleCount)));
        }
    }
}
