using NetMon.Core.Domain.Entities;

namespace NetMon.Core.Abstractions;

public interface IMonitoringInstanceRepository : IRepository<MonitoringInstance>
{
    /// <summary>
    /// Nullable here, unlike the service's GetDefaultAsync, so check for null.
    /// </summary>
    Task<MonitoringInstance?> GetDefaultAsync(CancellationToken ct = default);
    /// <summary>
    /// Null when no instance has this name.
    /// </summary>
    Task<MonitoringInstance?> GetByNameAsync(string name, CancellationToken ct = default);

    /// <summary>Sorted for display.</summary>
    Task<IReadOnlyList<MonitoringInstance>> ListOrderedAsync(bool includeDisabled = true, CancellationToken ct = default);

    /// <summary>Ids of instances whose state currently lets them be polled.</summary>
    Task<IReadOnlyList<int>> ListPollingActiveIdsAsync(CancellationToken ct = default);

    /// <summary>Recounts the per-instance counters.</summary>
    Task RefreshCountersAsync(CancellationToken ct = default);

    /// <summary>Moves every device of one instance to another (used before deleting an instance).</summary>
    Task<int> ReassignDevicesAsync(int fromInstanceId, int toInstanceId, CancellationToken ct = default);

    /// <summary>Moves the given devices to an instance.</summary>
    Task<int> MoveDevicesAsync(IReadOnlyCollection<int> deviceIds, int toInstanceId, CancellationToken ct = default);
}
