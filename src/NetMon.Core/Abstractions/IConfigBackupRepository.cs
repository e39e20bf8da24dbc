using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

/// <summary>
/// Storage for configuration backups, read by id, by device, or through paged search.
/// </summary>
public interface IConfigBackupRepository
{
    /// <summary>
    /// Null when no backup has that id.
    /// </summary>
    Task<ConfigBackup?> GetAsync(long id, CancellationToken ct = default);

    /// <summary>Most recent Success backup of a device for a surface.</summary>
    Task<ConfigBackup?> LatestSuccessfulAsync(int deviceId, ConfigKind kind, CancellationToken ct = default);

    /// <summary>Newest backups of one device first.</summary>
    Task<IReadOnlyList<ConfigBackup>> ListByDeviceAsync(int deviceId, int count, CancellationToken ct = default);

    /// <summary>
    /// A null deviceId, status or instanceId leaves that field unrestricted.
    /// </summary>
    Task<PagedResult<ConfigBackup>> SearchAsync(PagedRequest request, int? deviceId, ConfigBackupStatus? status,
        int? instanceId = null, CancellationToken ct = default);

    Task AddAsync(ConfigBackup backup, CancellationToken ct = default);
    void Update(ConfigBackup backup);

    /// <summary>
    /// Retention candidates older than <paramref name="olderThanUtc"/>, keeping the newest
    /// <paramref name="keepPerDevice"/> per device.
    /// </summary>
    Task<IReadOnlyList<ConfigBackup>> ListExpiredAsync(DateTime olderThanUtc, int keepPerDevice, CancellationToken ct = default);

    void Remove(ConfigBackup backup);
}
