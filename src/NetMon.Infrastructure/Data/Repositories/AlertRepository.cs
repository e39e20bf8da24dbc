using Microsoft.EntityFrameworkCore;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Infrastructure.Data;

/// <summary>
/// Alerts. The reads the alert engine changes and saves (<see cref="GetAsync"/>,
/// <see cref="FindOpenByFingerprintAsync"/>, the open lists) are tracked; the search, export and
/// recent lists are for display and are not. Saving is left to the unit of work, except for the
/// delete, which runs at once.
/// </summary>
public sealed class AlertRepository(NetMonDbContext db) : IAlertRepository
{
    /// <summary>The states in which an alert is open (<see cref="Alert.IsOpen"/>).</summary>
    private static readonly AlertState[] OpenStates = [AlertState.Active, AlertState.Acknowledged, AlertState.Suppressed];

    /// <summary>Tracked, with device, rule and interface.</summary>
    public Task<Alert?> GetAsync(long id, CancellationToken ct = default) =>
        WithDetails(db.Alerts).FirstOrDefaultAsync(a => a.Id == id, ct);

    /// <summary>Tracked, with device, rule and interface; the newest if several are open.</summary>
    public Task<Alert?> FindOpenByFingerprintAsync(string fingerprint, CancellationToken ct = default) =>
        WithDetails(db.Alerts)
            .Where(a => a.Fingerprint == fingerprint && OpenStates.Contains(a.State))
            .OrderByDescending(a => a.RaisedUtc).ThenByDescending(a => a.Id)
            .FirstOrDefaultAsync(ct);

    /// <summary>Tracked, without navigations, newest first.</summary>
    public async Task<IReadOnlyList<Alert>> ListOpenAsync(int? deviceId = null, CancellationToken ct = default)
    {
        var rows = db.Alerts.Where(a => OpenStates.Contains(a.State));
        if (deviceId is { } device) rows = rows.Where(a => a.DeviceId == device);
        return await rows.OrderByDescending(a => a.RaisedUtc).ThenByDescending(a => a.Id).ToListAsync(ct);
    }

    /// <summary>Tracked, without navigations, newest first.</summary>
    public async Task<IReadOnlyList<Alert>> ListOpenByRuleAsync(int ruleId, CancellationToken ct = default) =>
        await db.Alerts
            .Where(a => a.RuleId == ruleId && OpenStates.Contains(a.State))
            .OrderByDescending(a => a.RaisedUtc).ThenByDescending(a => a.Id)
            .ToListAsync(ct);

    public Task<PagedResult<Alert>> SearchAsync(AlertQuery query, CancellationToken ct = default) =>
        Paging.PageAsync(Sort(WithDetails(Filter(query)), query), query, ct);

    public async Task<IReadOnlyList<Alert>> ExportAsync(AlertQuery query, int maxRows, CancellationToken ct = default) =>
        await Sort(WithDetails(Filter(query)), query).Take(maxRows).ToListAsync(ct);

    /// <summary>Only severities that occur are in the result.</summary>
    public async Task<IReadOnlyDictionary<AlertSeverity, int>> CountOpenBySeverityAsync(CancellationToken ct = default) =>
        await db.Alerts
            .Where(a => OpenStates.Contains(a.State))
            .GroupBy(a => a.Severity)
            .Select(g => new { Severity = g.Key, Count = g.Count() })
            .ToDictionaryAsync(g => g.Severity, g => g.Count, ct);

    /// <summary>Newest raised first, with device, rule and interface.</summary>
    public async Task<IReadOnlyList<Alert>> RecentAsync(int count, CancellationToken ct = default) =>
        await WithDetails(db.Alerts.AsNoTracking())
            .OrderByDescending(a => a.RaisedUtc).ThenByDescending(a => a.Id)
            .Take(count)
            .ToListAsync(ct);

    public async Task AddAsync(Alert alert, CancellationToken ct = default) => await db.Alerts.AddAsync(alert, ct);

    /// <summary>
    /// A tracked alert needs nothing (its changes are detected on save); a detached one is
    /// attached as modified on its own, so loaded navigations such as its device are not written
    /// back.
    /// </summary>
    public void Update(Alert alert)
    {
        var entry = db.Entry(alert);
        if (entry.State == EntityState.Detached) entry.State = EntityState.Modified;
    }

    /// <summary>Deletes alerts raised before the cut, open or not, at once.</summary>
    public Task<int> DeleteOlderThanAsync(DateTime olderThanUtc, CancellationToken ct = default) =>
        RaisedBefore(olderThanUtc).ExecuteDeleteAsync(ct);

    public Task<int> CountAsync(AlertQuery query, CancellationToken ct = default) => Filter(query).CountAsync(ct);

    public Task<int> CountAsync(CancellationToken ct = default) => db.Alerts.CountAsync(ct);

    public Task<int> CountOlderThanAsync(DateTime olderThanUtc, CancellationToken ct = default) =>
        RaisedBefore(olderThanUtc).CountAsync(ct);

    public Task<int> CountOpenAsync(CancellationToken ct = default) =>
        db.Alerts.CountAsync(a => OpenStates.Contains(a.State), ct);

    private static IQueryable<Alert> WithDetails(IQueryable<Alert> alerts) =>
        alerts.Include(a => a.Device).Include(a => a.Rule).Include(a => a.Interface);

    private IQueryable<Alert> RaisedBefore(DateTime olderThanUtc)
    {
        olderThanUtc = NetMonDbContext.ToUtc(olderThanUtc);
        return db.Alerts.Where(a => a.RaisedUtc < olderThanUtc);
    }

    /// <summary>
    /// Both time bounds apply to RaisedUtc and are inclusive; MinSeverity keeps that severity and
    /// the worse ones. The instance filter goes through the alert's device, so alerts without one
    /// drop out of it. Search matches title, message, device name and address as a
    /// case-insensitive substring.
    /// </summary>
    private IQueryable<Alert> Filter(AlertQuery query)
    {
        var rows = db.Alerts.AsNoTracking();
        if (query.InstanceId is { } instanceId) rows = rows.Where(a => a.Device!.InstanceId == instanceId);
        if (query.State is { } state) rows = rows.Where(a => a.State == state);
        if (query.OpenOnly) rows = rows.Where(a => OpenStates.Contains(a.State));
        if (query.MinSeverity is { } minSeverity) rows = rows.Where(a => a.Severity >= minSeverity);
        if (query.DeviceId is { } deviceId) rows = rows.Where(a => a.DeviceId == deviceId);
        if (query.InterfaceId is { } interfaceId) rows = rows.Where(a => a.InterfaceId == interfaceId);
        if (query.RuleId is { } ruleId) rows = rows.Where(a => a.RuleId == ruleId);
        if (query.FromUtc is { } from) rows = rows.Where(a => a.RaisedUtc >= from);
        if (query.ToUtc is { } to) rows = rows.Where(a => a.RaisedUtc <= to);
        if (query.ConditionType is { } conditionType) rows = rows.Where(a => a.ConditionType == conditionType);
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var pattern = Paging.ContainsPattern(query.Search.Trim());
            rows = rows.Where(a => EF.Functions.ILike(a.Title, pattern, Paging.Escape)
                || EF.Functions.ILike(a.Message, pattern, Paging.Escape)
                || (a.DeviceName != null && EF.Functions.ILike(a.DeviceName, pattern, Paging.Escape))
                || (a.IpAddress != null && EF.Functions.ILike(a.IpAddress, pattern, Paging.Escape)));
        }
        return rows;
    }

    /// <summary>The columns SortBy may name.</summary>
    private static readonly string[] SortColumns =
    [
        nameof(Alert.RaisedUtc), nameof(Alert.LastOccurredUtc), nameof(Alert.ResolvedUtc), nameof(Alert.Severity),
        nameof(Alert.State), nameof(Alert.Title), nameof(Alert.DeviceName), nameof(Alert.OccurrenceCount),
    ];

    /// <summary>
    /// Newest raised first unless SortBy names a known column (case-insensitive); "Severity"
    /// with SortDescending puts the worst first.
    /// </summary>
    private static IQueryable<Alert> Sort(IQueryable<Alert> rows, PagedRequest request) =>
        Paging.OrderByColumn(rows, request, SortColumns, nameof(Alert.RaisedUtc), a => a.Id);
}
