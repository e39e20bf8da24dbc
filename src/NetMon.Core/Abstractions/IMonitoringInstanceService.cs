/*
 * Service contract for monitoring instances. It covers CRUD, runtime state, choosing the default,
 * moving and assigning devices between instances, and refreshing counters and summaries.
 */
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

public interface IMonitoringInstanceService
{
    Task<IReadOnlyList<MonitoringInstance>> ListAsync(bool includeDisabled = true, CancellationToken ct = default);
    Task<MonitoringInstance?> GetAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Unlike GetAsync, this returns a non-nullable instance, so callers always get a default back
    /// rather than null.
    /// </summary>
    Task<MonitoringInstance> GetDefaultAsync(CancellationToken ct = default);

    /// <summary>
    /// Creation returns a Result wrapping the stored instance.
    /// </summary>
    Task<Result<MonitoringInstance>> CreateAsync(MonitoringInstance instance, CancellationToken ct = default);

    /// <summary>Updates editable instance settings. Runtime state changes use SetStateAsync.</summary>
    Task<Result<MonitoringInstance>> UpdateAsync(MonitoringInstance instance, CancellationToken ct = default);

    /// <summary>
    /// Deletes an instance, reassigning its devices first.
    /// </summary>
    Task<Result> DeleteAsync(int id, int? reassignDevicesToInstanceId = null, CancellationToken ct = default);

    /// <summary>
    /// Changes runtime state separately from UpdateAsync. The reason is optional and may be null.
    /// </summary>
    Task<Result> SetStateAsync(int id, InstanceState state, string? reason = null, CancellationToken ct = default);
    /// <summary>
    /// Takes device ids and then the target instance, and the Result carries a count.
    /// </summary>
    Task<Result<int>> MoveDevicesAsync(IReadOnlyCollection<int> deviceIds, int targetInstanceId, CancellationToken ct = default);
    /// <summary>
    /// Makes the given instance the default one that GetDefaultAsync returns.
    /// </summary>
    Task<Result> SetDefaultAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Parameter order is the reverse of MoveDevicesAsync: instance first, then device ids.
    /// </summary>
    Task<Result<int>> AssignDevicesAsync(int instanceId, IReadOnlyList<int> deviceIds, CancellationToken ct = default);

    Task RefreshCountersAsync(CancellationToken ct = default);
    /// <summary>A null instance id summarises every instance's devices together, as "All instances".</summary>
    Task<InstanceSummary> GetSummaryAsync(int? instanceId, CancellationToken ct = default);
}
