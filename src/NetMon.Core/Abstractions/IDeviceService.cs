using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;

namespace NetMon.Core.Abstractions;

/// <summary>
/// Device write operations; each reports failure through its Result, such as a violated IP
/// uniqueness rule on create.
/// </summary>
public interface IDeviceService
{
    /// <summary>Adds a device: normalizes it, enforces IP uniqueness and primes its monitoring state.</summary>
    Task<Result<Device>> CreateAsync(Device device, CancellationToken ct = default);

    /// <summary>Updates editable, non-computed device properties while preserving identity, history and state.</summary>
    Task<Result<Device>> UpdateAsync(Device device, CancellationToken ct = default);

    /// <summary>Deletes a device, optionally purging all of its monitoring history first.</summary>
    Task<Result> DeleteAsync(int deviceId, bool purgeHistory, CancellationToken ct = default);

    /// <summary>
    /// Bulk form of DeleteAsync; purgeHistory applies to every id, and the Result carries a count
    /// rather than per-id outcomes.
    /// </summary>
    Task<Result<int>> DeleteManyAsync(IReadOnlyCollection<int> deviceIds, bool purgeHistory, CancellationToken ct = default);

    /// <summary>
    /// Switches monitoring of one device on or off; the outcome must be read from the returned
    /// Result.
    /// </summary>
    Task<Result> SetMonitoringAsync(int deviceId, bool enabled, CancellationToken ct = default);

    /// <summary>Upserts devices from an operator CSV with a header row.</summary>
    Task<Result<int>> ImportCsvAsync(Stream csv, int? defaultCredentialId, CancellationToken ct = default);

    /// <summary>Replaces the set of devices this device depends on (up/down precedence).</summary>
    Task<Result> SetDependenciesAsync(int deviceId, IReadOnlyList<int> dependsOnDeviceIds, CancellationToken ct = default);

    /// <summary>On-demand single-device probe used by the UI's test-connection.</summary>
    Task<Result<Device>> TestConnectivityAsync(int deviceId, CancellationToken ct = default);
}
