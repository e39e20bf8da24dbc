/*
 * Serves device data from the NetMonDbContext: paged device lists with optional geo-map placement
 * and monitoring-instance counts, group and status tallies, dropdown lists, and adding or removing
 * the GeoMap rows that mark a device as mapped or unmapped. The paged queries build one IQueryable
 * step by step, count it, return early on zero, then fetch one page ordered by Id. A device counts
 * as mapped when a GeoMap row with its DeviceId exists, so both map-status methods insert or
 * delete those rows and then save. Status is reported as ACTIVE for the value 1 and UNKNOWN for
 * any other value.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain;
using NetMon.Core.Dto;
using NetMon.Core.Response;
using NetMon.Infrastructure;

namespace NetMon.Services;

/// <summary>
/// The primary constructor captures db and log for the instance's lifetime, which the container
/// registers as scoped.
/// </summary>
public class DeviceService(NetMonDbContext db, ILogger<DeviceService> log) : IDeviceService
{
    public async Task<PaginatedResponse<GeoMapDto>> GetDevicesWithGeoMapAsync(DeviceQueryDto query)
    {
        // This is a left join. A device appears once for each matching GeoMap row, and a device
        // with no GeoMap row appears once with geoMap null, which the later filters and the
        // null-coalescing projection depend on.
        var devices = (from device in db.Devices
            join geo in db.GeoMaps on device.Id equals geo.DeviceId into dg
            from geo in dg.DefaultIfEmpty()
            select new { device, geoMap = geo });

        // Only the exact string "unmapped" narrows the result. Any other value, including null,
        // keeps mapped and unmapped devices together.
        if (query.GeoMapData == "unmapped")
            devices = devices.Where(x => x.geoMap == null);

        // A non-empty GroupNames list takes precedence and matches a device in any listed group.
        // GroupName is used only when that list is null or empty.
        if (query.GroupNames != null && query.GroupNames.Count > 0)
            devices = devices.Where(x => x.device.GroupNames.Any(g => query.GroupNames.Contains(g)));
        else if (!string.IsNullOrEmpty(query.GroupName))
            devices = devices.Where(x => x.device.GroupNames.Contains(query.GroupName));

        if (query.IpAddresses != null && query.IpAddresses.Length > 0)
            devices = devices.Where(x => x.device.IpAddresses.Any(ip => query.IpAddresses.Contains(ip)));

        // Unlike GroupName above, an empty Search string is not skipped here and still adds the
        // filter.
        if (query.Search != null)
        {
            var s = query.Search.ToLower();
            // Lowering both sides makes the match case-insensitive. Address fields are checked
            // only when a GeoMap row exists, so an unmapped device can match on DeviceName alone.
            devices = devices.Where(x =>
                x.device.DeviceName.ToLower().Contains(s) ||
                x.geoMap != null && x.geoMap.LocationName.ToLower().Contains(s) ||
                x.geoMap != null && x.geoMap.PrimaryAddress.ToLower().Contains(s) ||
                x.geoMap != null && x.geoMap.SecondaryAddress.ToLower().Contains(s) ||
                x.geoMap != null && x.geoMap.City.ToLower().Contains(s) ||
                x.geoMap != null && x.geoMap.State.ToLower().Contains(s) ||
                x.geoMap != null && x.geoMap.Country.ToLower().Contains(s) ||
                x.geoMap != null && x.geoMap.Pincode.ToLower().Contains(s));
        }

        // The count is taken before paging, so TotalCount covers all matches rather than just one
        // page.
        var count = await devices.CountAsync();
        var response = new PaginatedResponse<GeoMapDto>
        {
            TotalCount = count,
            PageNumber = query.PageNumber,
            PageSize = query.PageSize
        };
        // With no matches, the page query is skipped and Data stays at whatever PaginatedResponse
        // initializes it to.
        if (count == 0)
            return response;

        // PageNumber is 1-based. Page 3 with PageSize 20 skips 40 rows and takes rows 41 to 60 in
        // Id order.
        var page = await devices
            .OrderBy(x => x.device.Id)
            .Skip((query.PageNumber - 1) * query.PageSize)
            .Take(query.PageSize)
            .ToListAsync();

        // One grouped query, limited to this page's ids, fetches all instance counts instead of
        // querying per device.
        var deviceIds = page.Select(x => x.device.Id).ToList();
        var instanceCounts = await db.MonitoringInstances
            .Where(mi => deviceIds.Contains(mi.DeviceId))
            .GroupBy(mi => mi.DeviceId)
            .Select(g => new { DeviceId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.DeviceId, x => x.Count);

        // This projection runs in memory on the loaded page. A device without a GeoMap gets zeros,
        // empty strings, GroupName "UNASSIGNED" and its DeviceName as LocationName. A device
        // absent from instanceCounts gets 0 from GetValueOrDefault.
        response.Data = page.Select(x => new GeoMapDto
        {
            Latitude = x.geoMap?.Latitude ?? 0,
            Longitude = x.geoMap?.Longitude ?? 0,
            Scale = x.geoMap?.Scale ?? 0,
            GroupName = x.geoMap?.GroupName ?? "UNASSIGNED",
            Width = x.geoMap?.Width ?? 0,
            Height = x.geoMap?.Height ?? 0,
            RotationAngle = x.geoMap?.RotationAngle ?? 0,
            TextColor = x.geoMap?.TextColor ?? "",
            BackgroundColor = x.geoMap?.BackgroundColor ?? "",
            LocationName = x.geoMap?.LocationName ?? x.device.DeviceName,
            PrimaryAddress = x.geoMap?.PrimaryAddress ?? "",
            SecondaryAddress = x.geoMap?.SecondaryAddress ?? "",
            City = x.geoMap?.City ?? "",
            State = x.geoMap?.State ?? "",
            Country = x.geoMap?.Country ?? "",
            Pincode = x.geoMap?.Pincode ?? "",
            DeviceId = x.device.Id,
            DeviceName = x.device.DeviceName,
            Description = x.device.Description,
            DeviceType = x.device.DeviceTypeName,
            Status = x.device.Status == 1 ? "ACTIVE" : "UNKNOWN",
            IpAddresses = x.device.IpAddresses,
            MonitoringInstanceCount = instanceCounts.GetValueOrDefault(x.device.Id),
            GroupNames = x.device.GroupNames,
        }).ToList();
        return response;
    }

    public async Task<DeviceCountMapDto> GetDeviceCountsGroupByGroupName()
    {
        // Each device's GroupNames are flattened, so a device in several groups is counted once
        // per group: devices {A,B} and {A} give A=2 and B=1. Groups with equal counts are ordered
        // by name.
        var deviceCounts = await db.Devices
            .SelectMany(d => d.GroupNames)
            .Where(x => x != null)
            .GroupBy(groupName => groupName)
            .Select(g => new { Search = g.Key, Count = g.Count() })
            .OrderByDescending(g => g.Count)
            .ThenBy(g => g.Search)
            .ToListAsync();

        // TotalDeviceCount sums group memberships, so the example above gives 3 for two devices. A
        // device with no group names adds nothing.
        return new DeviceCountMapDto()
        {
            DeviceCountsForSearchOptions = deviceCounts.Select(dc => new DeviceCountsForSearchOptionsDto()
            {
                DeviceCount = dc.Count,
                SearchOption = dc.Search
            }).ToList(),
            TotalDeviceCount = deviceCounts.Sum(dc => dc.Count)
        };
    }

    public async Task<TotalDevicesCountDto> GetTotalDevicesCountAsync()
    {
        var devices = db.Devices.AsQueryable();

        // Distinct device Ids are counted per raw Status value. Each raw value other than 1
        // produces its own entry labelled UNKNOWN.
        var result = await devices
            .GroupBy(x => x.Status)
            .Select(x => new
            {
                DeviceStatusType = x.Key,
                Count = x.Select(a => a.Id).Distinct().Count()
            })
            .ToListAsync();

        // With no devices, only TotalDevicesCount is set and the per-status list stays at its
        // default.
        if (result.Count == 0)
            return new TotalDevicesCountDto()
            {
                TotalDevicesCount = 0
            };

        var finalResult = new TotalDevicesCountDto()
        {
            DevicesCountForSpecificStatus = result.Select(r => new TotalDevicesCountDto.DevicesCountForSpecificStatusDto()
            {
                Count = r.Count,
                DeviceStatusType = r.DeviceStatusType == 1 ? "ACTIVE" : "UNKNOWN"
            }).ToList(),

            TotalDevicesCount = result.Sum(r => r.Count)
        };
        return finalResult;
    }

    public async Task<List<DropdownDtoWithId>> GetDeviceDropdown()
    {
        // Only name and Id are loaded. No OrderBy is applied, so the order is whatever the
        // database returns.
        var result = from device in db.Devices
            select new DropdownDtoWithId
            {
                Name = device.DeviceName,
                Id = device.Id
            };
        return await result.ToListAsync();
    }

    public async Task UpdateMapStatusAsync(int deviceId, bool mapped)
    {
        // Mapping is idempotent: an existing GeoMap row is left untouched, so its coordinates
        // survive repeated calls.
        if (mapped)
        {
            // If a GeoMap entry doesn't exist yet, create a placeholder
            var exists = await db.GeoMaps.AnyAsync(gm => gm.DeviceId == deviceId);
            if (!exists)
            {
                // The placeholder sits at latitude and longitude 0, the same zeros GeoMapDto shows
                // for devices without a row.
                db.GeoMaps.Add(new GeoMap
                {
                    DeviceId = deviceId,
                    Latitude = 0,
                    Longitude = 0,
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow
                });
            }
        }
        else
        {
            // Remove geo map position (mark as unmapped)
            var geo = await db.GeoMaps.FirstOrDefaultAsync(gm => gm.DeviceId == deviceId);
            // Unmapping a device that has no GeoMap row stages nothing, but SaveChangesAsync is
            // still called.
            if (geo != null)
                db.GeoMaps.Remove(geo);
        }

        // Both branches only stage changes on the context. Nothing is written until this call.
        await db.SaveChangesAsync();
    }

    public async Task<int> BulkUpdateMapStatusAsync(List<int>? deviceIds, bool mapped)
    {
        // A null or empty list returns 0 without touching the database.
        if (deviceIds is null or { Count: 0 })
            return 0;

        int affected;
        if (mapped)
        {
            // One query fetches the ids that already have a GeoMap row. Except drops those ids and
            // any duplicates, so ids [1,2,3,3] with a row for 2 add exactly one row each for 1 and
            // 3.
            var existing = await db.GeoMaps.Where(gm => deviceIds.Contains(gm.DeviceId)).Select(gm => gm.DeviceId).ToListAsync();
            var missing = deviceIds.Except(existing);
            foreach (var id in missing)
            {
                db.GeoMaps.Add(new GeoMap { DeviceId = id, Latitude = 0, Longitude = 0, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow });
            }
            // The result is the number of ids passed in, duplicates included, not the number of
            // rows added, so [1,2,3,3] returns 4.
            affected = deviceIds.Count;
        }
        else
        {
            var toRemove = await db.GeoMaps.Where(gm => deviceIds.Contains(gm.DeviceId)).ToListAsync();
            db.GeoMaps.RemoveRange(toRemove);
            // In this branch the result is the number of rows actually removed, so ids without a
            // GeoMap row are not counted.
            affected = toRemove.Count;
        }

        await db.SaveChangesAsync();
        return affected;
    }

    public async Task<PaginatedResponse<DeviceListDto>> GetAllDevicesAsync(DeviceQueryDto deviceQueryDto)
    {
        // Where(d => true) yields an IQueryable that the optional filters below can reassign.
        var devices = db.Devices.Where(d => true);
        if (deviceQueryDto.GroupName != null)
        {
            devices = devices.Where(d => d.GroupNames.Contains(deviceQueryDto.GroupName));
        }
        // Unlike GetDevicesWithGeoMapAsync, both filters apply when both are set. A device must
        // then be in GroupName and also in at least one of GroupNames.
        if (deviceQueryDto.GroupNames != null && deviceQueryDto.GroupNames.Any())
        {
            devices = devices.Where(d => d.GroupNames.Any(group => deviceQueryDto.GroupNames.Contains(group)));
        }
        var count = await devices.CountAsync();
        var paginatedResponse = new PaginatedResponse<DeviceListDto>
        {
            TotalCount = count,
            PageNumber = deviceQueryDto.PageNumber,
            PageSize = deviceQueryDto.PageSize
        };
        if (count == 0)
        {
            return paginatedResponse;
        }

        // Ordering by Id gives a stable order for Skip/Take, so rows do not shift between pages.
        paginatedResponse.Data = await devices
            .OrderBy(d => d.Id)
            .Skip((deviceQueryDto.PageNumber - 1) * deviceQueryDto.PageSize)
            .Take(deviceQueryDto.PageSize)
            .Select(d => new DeviceListDto
            {
                Id = d.Id,
                DeviceName = d.DeviceName,
                DeviceType = d.DeviceTypeName,
                Status = d.Status == 1 ? "ACTIVE" : "UNKNOWN",
                GroupNames = d.GroupNames,
                FirstDiscoveredAt = d.FirstDiscoveredAt,
                LastSeenAt = d.LastSeenAt,
            }).ToListAsync();
        return paginatedResponse;
    }

    public async Task<List<DeviceIpDropdownDto>> GetDeviceIpDropdownAsync()
    {
        // Id, name and IP array are loaded for devices whose array is non-null, then flattened in
        // memory into one entry per non-blank address. A device with three addresses yields three
        // entries.
        var rows = await db.Devices
            .Where(d => d.IpAddresses != null)
            .Select(d => new { d.Id, d.DeviceName, d.IpAddresses })
            .ToListAsync();

        return (from d in rows
                from ip in (d.IpAddresses ?? [])
                where !string.IsNullOrWhiteSpace(ip)
                select new DeviceIpDropdownDto { DeviceId = d.Id, IpAddress = ip, DeviceName = d.DeviceName }
        ).ToList();
    }

    public Task<List<string?>> GetCommonIpPrefixesAsync()
    {
        // A new fixed list is built on each call and wrapped in a completed Task, with no database
        // access.
        var list = new List<string?>
        {
            "10.10",
            "10.32",
            "10.100",
            "172.27",
            "192.168",
            "Other"
        };
        return Task.FromResult(list);
    }
}
