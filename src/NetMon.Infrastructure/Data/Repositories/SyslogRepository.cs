using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Infrastructure.Data;

/// <summary>
/// Received syslog messages, timed by <see cref="SyslogEntry.ReceivedUtc"/>. Reads are not
/// tracked and carry the matched device; the append and the delete run at once, without the unit
/// of work.
/// </summary>
public sealed class SyslogRepository(NetMonDbContext db) : ISyslogRepository
{
    /// <summary>
    /// Saves the messages at once. They are no longer tracked afterwards, saved or not, so a failed
    /// append does not stay pending in the scope's context.
    /// </summary>
    public async Task AppendAsync(IReadOnlyList<SyslogEntry> entries, CancellationToken ct = default)
    {
        if (entries.Count == 0) return;
        db.SyslogEntries.AddRange(entries);
        try
        {
            await db.SaveChangesAsync(ct);
        }
        finally
        {
            foreach (var entry in entries) db.Entry(entry).State = EntityState.Detached;
        }
    }

    public Task<PagedResult<SyslogEntry>> SearchAsync(SyslogQuery query, CancellationToken ct = default) =>
        Paging.PageAsync(Sort(Filter(query).Include(e => e.Device), query), query, ct);

    public async Task<IReadOnlyList<SyslogEntry>> ExportAsync(SyslogQuery query, int maxRows, CancellationToken ct = default) =>
        await Sort(Filter(query).Include(e => e.Device), query).Take(maxRows).ToListAsync(ct);

    /// <summary>Only severities that occur are in the result.</summary>
    public async Task<IReadOnlyDictionary<SyslogSeverity, int>> CountBySeverityAsync(
        DateTime sinceUtc, int? instanceId = null, CancellationToken ct = default) =>
        await Since(sinceUtc, instanceId)
            .GroupBy(e => e.Severity)
            .Select(g => new { Severity = g.Key, Count = g.Count() })
            .ToDictionaryAsync(g => g.Severity, g => g.Count, ct);

    /// <summary>Sources are grouped by device and address; the busiest come first.</summary>
    public async Task<IReadOnlyList<(int? DeviceId, string SourceIp, int Count)>> TopSourcesAsync(
        DateTime sinceUtc, int count, int? instanceId = null, DateTime? untilUtc = null, CancellationToken ct = default)
    {
        var sources = await Since(sinceUtc, instanceId)
            .Where(e => untilUtc == null || e.ReceivedUtc <= untilUtc)
            .GroupBy(e => new { e.DeviceId, e.SourceIp })
            .Select(g => new { g.Key.DeviceId, g.Key.SourceIp, Count = g.Count() })
            .OrderByDescending(s => s.Count).ThenBy(s => s.SourceIp)
            .Take(count)
            .ToListAsync(ct);
        return sources.Select(s => (s.DeviceId, s.SourceIp, s.Count)).ToList();
    }

    public Task<int> DeleteOlderThanAsync(DateTime olderThanUtc, CancellationToken ct = default) =>
        OlderThan(olderThanUtc).ExecuteDeleteAsync(ct);

    public Task<int> CountAsync(CancellationToken ct = default) => db.SyslogEntries.CountAsync(ct);

    public Task<int> CountOlderThanAsync(DateTime olderThanUtc, CancellationToken ct = default) =>
        OlderThan(olderThanUtc).CountAsync(ct);

    public async Task<IReadOnlyList<SyslogEntry>> RecentAsync(int count, int? deviceId = null, CancellationToken ct = default)
    {
        var rows = db.SyslogEntries.AsNoTracking().Include(e => e.Device).AsQueryable();
        if (deviceId is { } device) rows = rows.Where(e => e.DeviceId == device);
        return await rows.OrderByDescending(e => e.ReceivedUtc).ThenByDescending(e => e.Id).Take(count).ToListAsync(ct);
    }

    private IQueryable<SyslogEntry> OlderThan(DateTime olderThanUtc)
    {
        olderThanUtc = NetMonDbContext.ToUtc(olderThanUtc);
        return db.SyslogEntries.Where(e => e.ReceivedUtc < olderThanUtc);
    }

    private IQueryable<SyslogEntry> Since(DateTime sinceUtc, int? instanceId)
    {
        sinceUtc = NetMonDbContext.ToUtc(sinceUtc);
        var rows = db.SyslogEntries.AsNoTracking().Where(e => e.ReceivedUtc >= sinceUtc);
        return instanceId is { } instance ? rows.Where(e => e.Device!.InstanceId == instance) : rows;
    }

    /// <summary>
    /// Both time bounds are inclusive; MaxSeverity keeps that severity and the more severe ones
    /// (lower numbers). The instance filter goes through the matched device, so messages from
    /// unknown sources drop out of it. Search matches message, host name, application, source
    /// address, device name and mnemonic: as a case-insensitive substring, or with UseRegex as a
    /// case-insensitive PostgreSQL regular expression.
    /// </summary>
    private IQueryable<SyslogEntry> Filter(SyslogQuery query)
    {
        var rows = db.SyslogEntries.AsNoTracking();
        if (query.InstanceId is { } instanceId) rows = rows.Where(e => e.Device!.InstanceId == instanceId);
        if (query.DeviceId is { } deviceId) rows = rows.Where(e => e.DeviceId == deviceId);
        if (!string.IsNullOrWhiteSpace(query.SourceIp))
        {
            var sourceIp = query.SourceIp.Trim();
            rows = rows.Where(e => e.SourceIp == sourceIp);
        }
        if (query.MaxSeverity is { } maxSeverity) rows = rows.Where(e => e.Severity <= maxSeverity);
        if (query.Facility is { } facility) rows = rows.Where(e => e.Facility == facility);
        if (query.FromUtc is { } from) rows = rows.Where(e => e.ReceivedUtc >= from);
        if (query.ToUtc is { } to) rows = rows.Where(e => e.ReceivedUtc <= to);
        if (!string.IsNullOrWhiteSpace(query.Mnemonic))
        {
            var mnemonic = query.Mnemonic.Trim().ToLower();
            rows = rows.Where(e => e.Mnemonic != null && e.Mnemonic.ToLower() == mnemonic);
        }
        if (!string.IsNullOrWhiteSpace(query.Category))
        {
            var category = query.Category.Trim().ToLower();
            rows = rows.Where(e => e.Category != null && e.Category.ToLower() == category);
        }
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var search = query.Search.Trim();
            if (query.UseRegex)
            {
                rows = rows.Where(e => Regex.IsMatch(e.Message, search, RegexOptions.IgnoreCase)
                    || (e.Hostname != null && Regex.IsMatch(e.Hostname, search, RegexOptions.IgnoreCase))
                    || (e.AppName != null && Regex.IsMatch(e.AppName, search, RegexOptions.IgnoreCase))
                    || Regex.IsMatch(e.SourceIp, search, RegexOptions.IgnoreCase)
                    || (e.DeviceName != null && Regex.IsMatch(e.DeviceName, search, RegexOptions.IgnoreCase))
                    || (e.Mnemonic != null && Regex.IsMatch(e.Mnemonic, search, RegexOptions.IgnoreCase)));
            }
            else
            {
                var pattern = Paging.ContainsPattern(search);
                rows = rows.Where(e => EF.Functions.ILike(e.Message, pattern, Paging.Escape)
                    || (e.Hostname != null && EF.Functions.ILike(e.Hostname, pattern, Paging.Escape))
                    || (e.AppName != null && EF.Functions.ILike(e.AppName, pattern, Paging.Escape))
                    || EF.Functions.ILike(e.SourceIp, pattern, Paging.Escape)
                    || (e.DeviceName != null && EF.Functions.ILike(e.DeviceName, pattern, Paging.Escape))
                    || (e.Mnemonic != null && EF.Functions.ILike(e.Mnemonic, pattern, Paging.Escape)));
            }
        }
        return rows;
    }

    /// <summary>The columns SortBy may name.</summary>
    private static readonly string[] SortColumns =
    [
        nameof(SyslogEntry.ReceivedUtc), nameof(SyslogEntry.DeviceTimestampUtc), nameof(SyslogEntry.Severity),
        nameof(SyslogEntry.Facility), nameof(SyslogEntry.SourceIp), nameof(SyslogEntry.DeviceName),
        nameof(SyslogEntry.Hostname), nameof(SyslogEntry.AppName), nameof(SyslogEntry.Mnemonic),
    ];

    /// <summary>Newest first unless SortBy names a known column (case-insensitive).</summary>
    private static IQueryable<SyslogEntry> Sort(IQueryable<SyslogEntry> rows, PagedRequest request) =>
        Paging.OrderByColumn(rows, request, SortColumns, nameof(SyslogEntry.ReceivedUtc), e => e.Id);
}
