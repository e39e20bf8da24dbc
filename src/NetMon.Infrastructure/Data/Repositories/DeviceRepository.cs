using Microsoft.EntityFrameworkCore;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Infrastructure.Data;

/// <summary>
/// Devices. There is no global filter on <see cref="Device.IsDeleted"/>: the generic members return
/// soft-deleted rows too (callers filter them), while the device-specific lists, counts and
/// lookups below leave them out, and <see cref="SearchAsync"/> does so unless
/// <see cref="DeviceQuery.IncludeDeleted"/> is set.
/// </summary>
public sealed class DeviceRepository(NetMonDbContext db) : Repository<Device>(db), IDeviceRepository
{
    /// <summary>With the three credential rows, which callers such as the connectivity test read.</summary>
    public override Task<Device?> GetByIdAsync(int id, CancellationToken ct = default) =>
        WithCredentials(Set).FirstOrDefaultAsync(d => d.Id == id, ct);

    /// <summary>
    /// With credentials, template, instance and the device's own dependency edges (each with the
    /// device it depends on).
    /// </summary>
    public Task<Device?> GetWithDetailsAsync(int id, CancellationToken ct = default) =>
        WithCredentials(Set)
            .Include(d => d.Template)
            .Include(d => d.Instance)
            .Include(d => d.Dependencies).ThenInclude(x => x.DependsOnDevice)
            .FirstOrDefaultAsync(d => d.Id == id, ct);

    /// <summary>Soft-deleted devices, which drop out of the IP uniqueness checks, are not matched.</summary>
    public Task<Device?> GetByIpAsync(string ipAddress, CancellationToken ct = default)
    {
        var ip = ipAddress.Trim();
        return Set.Where(d => !d.IsDeleted && d.IpAddress == ip).OrderBy(d => d.Id).FirstOrDefaultAsync(ct);
    }

    /// <summary>Devices with monitoring switched on that are not deleted.</summary>
    public async Task<IReadOnlyList<Device>> ListMonitoredAsync(CancellationToken ct = default) =>
        await Set.Where(d => d.IsMonitoringEnabled && !d.IsDeleted).OrderBy(d => d.Id).ToListAsync(ct);

    /// <summary>
    /// Filters, free-text search (name, addresses, host and system names, serial, model, site,
    /// location, tags; case-insensitive), sort and paging all run in SQL. SortBy is any mapped
    /// <see cref="Device"/> property name in any case (Name when empty or unknown); empty values
    /// sort last either way and Id breaks ties, so pages do not overlap. Page and PageSize below 1
    /// count as 1. Rows come with instance, template and credentials for their names.
    /// </summary>
    public async Task<PagedResult<Device>> SearchAsync(DeviceQuery query, CancellationToken ct = default)
    {
        var rows = Set.AsQueryable();
        if (!query.IncludeDeleted) rows = rows.Where(d => !d.IsDeleted);
        if (query.Status is { } status) rows = rows.Where(d => d.Status == status);
        if (query.Vendor is { } vendor) rows = rows.Where(d => d.Vendor == vendor);
        if (query.Category is { } category) rows = rows.Where(d => d.Category == category);
        if (query.TemplateId is { } templateId) rows = rows.Where(d => d.TemplateId == templateId);
        if (query.InstanceId is { } instanceId) rows = rows.Where(d => d.InstanceId == instanceId);
        if (query.MonitoringEnabled is { } monitored) rows = rows.Where(d => d.IsMonitoringEnabled == monitored);
        // Ping-only is derived (ICMP on, SNMP off; see Device.MonitoringMode), so it is filtered on the flags.
        if (query.PingOnly is { } pingOnly) rows = rows.Where(d => (d.IsIcmpEnabled && !d.IsSnmpEnabled) == pingOnly);

        if (!string.IsNullOrWhiteSpace(query.Site))
        {
            var site = query.Site.Trim().ToLower();
            rows = rows.Where(d => d.Site!.ToLower() == site);
        }

        if (!string.IsNullOrWhiteSpace(query.Tag))
        {
            // Tags is a comma separated list whose entries are trimmed when read (Device.TagList),
            // so the tag must be a whole entry, with any spaces around it.
            var entry = $@"(^|,)\s*{System.Text.RegularExpressions.Regex.Escape(query.Tag.Trim())}\s*(,|$)";
            rows = rows.Where(d => System.Text.RegularExpressions.Regex.IsMatch(d.Tags!, entry,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase));
        }

        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var like = Paging.ContainsPattern(query.Search.Trim());
            rows = rows.Where(d =>
                EF.Functions.ILike(d.Name, like, Paging.Escape) || EF.Functions.ILike(d.IpAddress, like, Paging.Escape) ||
                EF.Functions.ILike(d.Hostname!, like, Paging.Escape) || EF.Functions.ILike(d.SysName!, like, Paging.Escape) ||
                EF.Functions.ILike(d.MacAddress!, like, Paging.Escape) || EF.Functions.ILike(d.SerialNumber!, like, Paging.Escape) ||
                EF.Functions.ILike(d.Model!, like, Paging.Escape) || EF.Functions.ILike(d.Site!, like, Paging.Escape) ||
                EF.Functions.ILike(d.Location!, like, Paging.Escape) || EF.Functions.ILike(d.Tags!, like, Paging.Escape));
        }

        var sorted = Paging.SortByProperty(rows, query, Db.Model, d => d.Id)
            ?? (query.SortDescending ? rows.OrderByDescending(d => d.Name) : rows.OrderBy(d => d.Name)).ThenBy(d => d.Id);
        return await Paging.PageAsync(WithCredentials(sorted).Include(d => d.Template).Include(d => d.Instance), query, ct);
    }

    /// <summary>Only statuses that occur are present; deleted devices are not counted.</summary>
    public async Task<IReadOnlyDictionary<DeviceStatus, int>> CountByStatusAsync(CancellationToken ct = default) =>
        await Set.Where(d => !d.IsDeleted)
            .GroupBy(d => d.Status)
            .Select(g => new { Status = g.Key, Count = g.Count() })
            .ToDictionaryAsync(g => g.Status, g => g.Count, ct);

    /// <summary>Every edge counts, enabled or not; deleted dependents are left out. Ordered by name.</summary>
    public async Task<IReadOnlyList<Device>> ListDependentsAsync(int deviceId, CancellationToken ct = default) =>
        await Set.Where(d => !d.IsDeleted && d.Dependencies.Any(x => x.DependsOnDeviceId == deviceId))
            .OrderBy(d => d.Name).ThenBy(d => d.Id)
            .ToListAsync(ct);

    /// <summary>The devices with these ids, deleted or not (unknown ids are skipped), ordered by name.</summary>
    public async Task<IReadOnlyList<Device>> ListByIdsAsync(IEnumerable<int> ids, CancellationToken ct = default)
    {
        var wanted = ids.Distinct().ToList();
        if (wanted.Count == 0) return [];
        return await Set.Where(d => wanted.Contains(d.Id)).OrderBy(d => d.Name).ThenBy(d => d.Id).ToListAsync(ct);
    }

    /// <summary>
    /// Devices that are not deleted, keyed by their address as stored. Should two share an address,
    /// the older device (lower id) wins.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, int>> MapIpToIdAsync(CancellationToken ct = default)
    {
        var pairs = await Set.Where(d => !d.IsDeleted)
            .OrderBy(d => d.Id)
            .Select(d => new { d.IpAddress, d.Id })
            .ToListAsync(ct);
        var map = new Dictionary<string, int>(pairs.Count);
        foreach (var pair in pairs) map.TryAdd(pair.IpAddress, pair.Id);
        return map;
    }

    /// <summary>Distinct non-blank sites of devices that are not deleted, sorted.</summary>
    public async Task<IReadOnlyList<string>> ListSitesAsync(CancellationToken ct = default) =>
        await Set.Where(d => !d.IsDeleted && d.Site != null && d.Site.Trim() != "")
            .Select(d => d.Site!)
            .Distinct()
            .OrderBy(s => s)
            .ToListAsync(ct);

    /// <summary>
    /// Distinct tags of devices that are not deleted, sorted; tags differing only in case count as
    /// one. Only the distinct tag strings are read; they are split here, as the column is a comma
    /// separated list.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListTagsAsync(CancellationToken ct = default)
    {
        var lists = await Set.Where(d => !d.IsDeleted && d.Tags != null && d.Tags != "")
            .Select(d => d.Tags!)
            .Distinct()
            .ToListAsync(ct);
        return lists
            .SelectMany(t => t.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static IQueryable<Device> WithCredentials(IQueryable<Device> query) =>
        query.Include(d => d.SnmpCredential).Include(d => d.CliCredential).Include(d => d.ApiCredential);
}
