/*
 * Device persistence contract built on IRepository<Device>. It adds device lookups, paged search,
 * per-status counts, dependency lists and the site and tag values found across devices.
 */
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

public interface IDeviceRepository : IRepository<Device>
{
    Task<Device?> GetWithDetailsAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Looks a device up by its IP address string and returns null when no device matches.
    /// </summary>
    Task<Device?> GetByIpAsync(string ipAddress, CancellationToken ct = default);
    Task<IReadOnlyList<Device>> ListMonitoredAsync(CancellationToken ct = default);
    Task<PagedResult<Device>> SearchAsync(DeviceQuery query, CancellationToken ct = default);
    Task<IReadOnlyDictionary<DeviceStatus, int>> CountByStatusAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns the devices that depend on the given device, the reverse of a device's own
    /// dependency set.
    /// </summary>
    Task<IReadOnlyList<Device>> ListDependentsAsync(int deviceId, CancellationToken ct = default);
    /// <summary>
    /// Takes any enumerable of ids and returns the matching devices in a single call.
    /// </summary>
    Task<IReadOnlyList<Device>> ListByIdsAsync(IEnumerable<int> ids, CancellationToken ct = default);

    /// <summary>IP address string to device id, used to resolve ARP/neighbor rows to known devices.</summary>
    Task<IReadOnlyDictionary<string, int>> MapIpToIdAsync(CancellationToken ct = default);

    Task<IReadOnlyList<string>> ListSitesAsync(CancellationToken ct = default);
    Task<IReadOnlyList<string>> ListTagsAsync(CancellationToken ct = default);
}
