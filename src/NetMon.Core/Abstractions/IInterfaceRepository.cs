/*
 * Interface persistence contract on IRepository<NetworkInterface>, with per-device listing, lookup
 * by ifIndex, search, utilisation ranking and a count of down interfaces.
 */
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Core.Domain.ValueObjects;

namespace NetMon.Core.Abstractions;

public interface IInterfaceRepository : IRepository<NetworkInterface>
{
    /// <summary>
    /// includeAbsent defaults to false, so by default only interfaces not marked absent are listed.
    /// </summary>
    Task<IReadOnlyList<NetworkInterface>> ListByDeviceAsync(int deviceId, bool includeAbsent = false, CancellationToken ct = default);
    Task<NetworkInterface?> GetByIfIndexAsync(int deviceId, int ifIndex, CancellationToken ct = default);
    Task<PagedResult<NetworkInterface>> SearchAsync(InterfaceQuery query, CancellationToken ct = default);
    /// <summary>
    /// A null instanceId ranks interfaces across all instances.
    /// </summary>
    Task<IReadOnlyList<NetworkInterface>> TopByUtilizationAsync(int count, CancellationToken ct = default, int? instanceId = null);
    Task<int> CountDownAsync(CancellationToken ct = default);
}
