using Microsoft.EntityFrameworkCore;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;

namespace NetMon.Infrastructure.Data;

/// <summary>
/// Monitor-log lines. Reads are not tracked (the lines are never edited); the append and the
/// deletes run at once, without the unit of work.
/// </summary>
public sealed class MonitorLogRepository(NetMonDbContext db) : IMonitorLogRepository
{
    /// <summary>
    /// Saves the lines at once. They are no longer tracked afterwards, saved or not, so a failed
    /// append does not stay pending in the scope's context.
    /// </summary>
    public async Task AppendAsync(IReadOnlyList<MonitorLogEntry> entries, CancellationToken ct = default)
    {
        if (entries.Count == 0) return;
        db.MonitorLogEntries.AddRange(entries);
        try
        {
            await db.SaveChangesAsync(ct);
        }
        finally
        {
            foreach (var entry in entries) db.Entry(entry).State = EntityState.Detached;
        }
    }

    public Task<PagedResult<MonitorLogEntry>> SearchAsync(MonitorLogQuery query, CancellationToken ct = default) =>
        Paging.PageAsync(Sort(Filter(query), query), query, ct);

    public async Task<IReadOnlyList<MonitorLogEntry>> ExportAsync(MonitorLogQuery query, int maxRows, CancellationToken ct = default) =>
        await Sort(Filter(query), query).Take(maxRows).ToListAsync(ct);

    /// <summary>Deletes lines stamped before the cut, only the profile's when one is given, none of the excepted profiles'.</summary>
    public Task<int> DeleteOlderThanAsync(DateTime olderThanUtc, int? profileId = null, CancellationToken ct = default,
        IReadOnlyCollection<int>? exceptProfileIds = null)
    {
        var rows = OlderThan(olderThanUtc);
        if (profileId is { } profile) rows = rows.Where(e => e.ProfileId == profile);
        if (exceptProfileIds != null) rows = rows.Where(e => e.ProfileId == null || !exceptProfileIds.Contains(e.ProfileId.Value));
        return rows.ExecuteDeleteAsync(ct);
    }

    public Task<int> CountAsync(CancellationToken ct = default) => db.MonitorLogEntries.CountAsync(ct);

    public Task<int> CountOlderThanAsync(DateTime olderThanUtc, CancellationToken ct = default) =>
        OlderThan(olderThanUtc).CountAsync(ct);

    private IQueryable<MonitorLogEntry> OlderThan(DateTime olderThanUtc)
    {
        olderThanUtc = NetMonDbContext.ToUtc(olderThanUtc);
        return db.MonitorLogEntries.Where(e => e.TimestampUtc < olderThanUtc);
    }

    /// <summary>
    /// Both time bounds are inclusive. The instance filter goes through the line's device, so
    /// lines whose device is gone drop out of it. Search matches device name, address, message
    /// and status text.
    /// </summary>
    private IQueryable<MonitorLogEntry> Filter(MonitorLogQuery query)
    {
        var rows = db.MonitorLogEntries.AsNoTracking();
        if (query.InstanceId is { } instanceId)
            rows = rows.Where(e => db.Devices.Any(d => d.Id == e.DeviceId && d.InstanceId == instanceId));
        if (query.DeviceId is { } deviceId) rows = rows.Where(e => e.DeviceId == deviceId);
        if (query.ProfileId is { } profileId) rows = rows.Where(e => e.ProfileId == profileId);
        if (query.EntryType is { } entryType) rows = rows.Where(e => e.EntryType == entryType);
        if (query.Success is { } success) rows = rows.Where(e => e.Success == success);
        if (query.FromUtc is { } from) rows = rows.Where(e => e.TimestampUtc >= from);
        if (query.ToUtc is { } to) rows = rows.Where(e => e.TimestampUtc <= to);
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var pattern = Paging.ContainsPattern(query.Search.Trim());
            rows = rows.Where(e => EF.Functions.ILike(e.DeviceName, pattern, Paging.Escape)
                || EF.Functions.ILike(e.IpAddress, pattern, Paging.Escape)
                || (e.Message != null && EF.Functions.ILike(e.Message, pattern, Paging.Escape))
                || (e.StatusText != null && EF.Functions.ILike(e.StatusText, pattern, Paging.Escape)));
        }
        return rows;
    }

    /// <summary>The columns SortBy may name.</summary>
    private static readonly string[] SortColumns =
    [
        nameof(MonitorLogEntry.TimestampUtc), nameof(MonitorLogEntry.DeviceName), nameof(MonitorLogEntry.IpAddress),
        nameof(MonitorLogEntry.EntryType), nameof(MonitorLogEntry.Success), nameof(MonitorLogEntry.RttMs),
        nameof(MonitorLogEntry.PacketLossPercent),
    ];

    /// <summary>Newest first unless SortBy names a known column (case-insensitive).</summary>
    private static IQueryable<MonitorLogEntry> Sort(IQueryable<MonitorLogEntry> rows, PagedRequest request) =>
        Paging.OrderByColumn(rows, request, SortColumns, nameof(MonitorLogEntry.TimestampUtc), e => e.Id);
}
