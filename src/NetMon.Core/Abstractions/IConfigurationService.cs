using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

/// <summary>
/// One CLI line whose presence differs between two backups of the same device.
/// </summary>
public readonly record struct ConfigDiffLine(ConfigDiffKind Kind, string Line);

/// <summary>
/// Device management, discovery execution, interface assignment and
/// device-type handling.
/// </summary>
public interface IConfigurationService
{
    // ----- Devices -----
    Task<PagedResult<Device>> SearchDevicesAsync(DeviceQuery query, CancellationToken ct = default);
    /// <summary>
    /// maxRows caps an export; the default of 100,000 bounds the result when a caller passes no
    /// limit.
    /// </summary>
    Task<IReadOnlyList<Device>> ExportDevicesAsync(DeviceQuery query, int maxRows = 100_000, CancellationToken ct = default);
    /// <summary>
    /// Returns null when no device has this identity.
    /// </summary>
    Task<Device?> GetDeviceAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Devices eligible for monitoring, as opposed to every catalogued device.
    /// </summary>
    Task<IReadOnlyList<Device>> GetMonitorableDevicesAsync(CancellationToken ct = default);
    /// <summary>
    /// The optional user names the actor for auditing; null leaves it unattributed.
    /// </summary>
    Task<Result<Device>> CreateDeviceAsync(Device device, string? user = null, CancellationToken ct = default);
    /// <summary>
    /// Failures come back as a Result rather than an exception, so callers must check it.
    /// </summary>
    Task<Result> UpdateDeviceAsync(Device device, string? user = null, CancellationToken ct = default);
    /// <summary>
    /// Children of a device can be found with GetChildrenOfAsync before deleting a parent.
    /// </summary>
    Task<Result> DeleteDeviceAsync(int id, string? user = null, CancellationToken ct = default);

    /// <summary>Stores a trimmed external identifier and writes a Changed audit row, or clears it.</summary>
    Task<Result> SetExternalCodeAsync(int id, string? externalCode, string? user = null, CancellationToken ct = default);
    /// <summary>
    /// Direct children of a parent device, matching CountChildrenOfAsync.
    /// </summary>
    Task<IReadOnlyList<Device>> GetChildrenOfAsync(int parentId, CancellationToken ct = default);
    Task<int> CountChildrenOfAsync(int parentId, CancellationToken ct = default);
    /// <summary>
    /// Enables or disables monitoring of a device without deleting it.
    /// </summary>
    Task<Result> SetEnabledAsync(int deviceId, bool enabled, CancellationToken ct = default);

    /// <summary>Accepts a previously "new" host into the catalogue.</summary>
    Task<Result> AcceptNewDeviceAsync(int deviceId, CancellationToken ct = default);

    // ----- Discovery executions -----
    Task<PagedResult<DiscoveryExecution>> SearchExecutionsAsync(ExecutionQuery query, CancellationToken ct = default);

    /// <summary>Most recent execution of a job, for activity indicators.</summary>
    Task<DiscoveryExecution?> GetLatestExecutionAsync(int jobId, CancellationToken ct = default);

    /// <summary>
    /// The trigger records what started the run, such as a manual start or a schedule.
    /// </summary>
    Task<Result<DiscoveryExecution>> RunDiscoveryJobAsync(int jobId, ExecutionTrigger trigger, CancellationToken ct = default);

    /// <summary>Runs an ad-hoc network scan.</summary>
    Task<Result<DiscoveryExecution>> RunAdHocScanAsync(string cidr, bool createEntries,
        CancellationToken ct = default);

    /// <summary>Runs a NetBIOS name query against a single host.</summary>
    Task<(bool Success, string? Name, string? Error)> QueryNetBiosNameAsync(string ipAddress,
        CancellationToken ct = default);

    /// <summary>Runs an mDNS reverse lookup against a single host.</summary>
    Task<(bool Success, string? Name, string? Error)> QueryMdnsNameAsync(string ipAddress,
        CancellationToken ct = default);

    /// <summary>Runs an LLMNR reverse lookup against a single host.</summary>
    Task<(bool Success, string? Name, string? Error)> QueryLlmnrNameAsync(string ipAddress,
        CancellationToken ct = default);

    /// <summary>Re-runs discovery against one monitored device to test its connectivity.</summary>
    Task<Result<DiscoveryExecution>> TestDeviceConnectionAsync(int deviceId,
        CancellationToken ct = default);

    /// <summary>Converts a scan result row into a monitored device.</summary>
    Task<Result<Device>> CreateDeviceFromResultAsync(long executionId, long resultId,
        CreateDeviceFromResultRequest request, CancellationToken ct = default);

    /// <summary>Converts every (unconverted) "new" scan result of an execution into a
    /// monitored device. Already-converted rows are ignored.</summary>
    Task<BulkCreateResult> CreateDevicesFromAllResultsAsync(
        long executionId, DeviceType deviceType, CancellationToken ct = default);

    /// <summary>Hard-deletes a scan result row.</summary>
    Task<Result> DeleteScanResultAsync(long executionId, long resultId, CancellationToken ct = default);
    /// <summary>
    /// Removes old discovery executions and returns how many were deleted.
    /// </summary>
    Task<int> PruneExecutionsAsync(CancellationToken ct = default);
    /// <summary>
    /// When timestampUtc is null the sample has no caller-supplied time; device and job are
    /// optional scopes.
    /// </summary>
    Task RecordPerformanceAsync(string metric, double elapsedMs, long? deviceId = null,
        int? jobId = null, DateTime? timestampUtc = null, CancellationToken ct = default);

    // ----- Device types -----
    Task<IReadOnlyList<DeviceType>> ListDeviceTypesAsync(CancellationToken ct = default);

    /// <summary>
    /// Device types that sit directly under the root of the type hierarchy.
    /// </summary>
    Task<IReadOnlyList<DeviceType>> GetRootChildTypesAsync(CancellationToken ct = default);
    /// <summary>
    /// Saves a new or existing type; the returned type carries the stored state.
    /// </summary>
    Task<Result<DeviceType>> SaveDeviceTypeAsync(DeviceType type, CancellationToken ct = default);
    /// <summary>
    /// Failures are reported through the Result rather than thrown.
    /// </summary>
    Task<Result> DeleteDeviceTypeAsync(int id, CancellationToken ct = default);

    // ----- Lookup, backup & resource browsing -----
    Task<Result<BackupResult>> RunBackupAsync(int deviceId, BackupKind kind, CancellationToken ct = default);
    /// <summary>
    /// Error is set instead of Backup when the text cannot be returned.
    /// </summary>
    Task<(ConfigBackup? Backup, string? Error)> GetConfigTextAsync(int backupId, CancellationToken ct = default);

    /// <summary>
    /// Compares a device's newest backup with the one before it. Unchanged lines appear alongside
    /// Added and Removed ones so the full listing can be shown in order. Error is set when no pair
    /// can be compared.
    /// </summary>
    Task<(IReadOnlyList<ConfigDiffLine> Lines, ConfigBackup? New, ConfigBackup? Previous, string? Error)> DiffConfigBackupsAsync(
        int deviceId, CancellationToken ct = default);

    /// <summary>
    /// Pages through stored configuration backups matching the filter.
    /// </summary>
    Task<PagedResult<ConfigBackup>> SearchConfigBackupsAsync(ConfigBackupQuery query, CancellationToken ct = default);
    /// <summary>
    /// Deletes one stored backup by identity.
    /// </summary>
    Task<Result> DeleteConfigBackupAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Resolves information about one IP address given as a string.
    /// </summary>
    Task<Result<LookupResult>> LookupAsync(string ipAddress, CancellationToken ct = default);
    /// <summary>
    /// Traces the route to one IP address given as a string.
    /// </summary>
    Task<Result<TracerouteResult>> TracerouteAsync(string ipAddress, CancellationToken ct = default);

    /// <summary>
    /// Reads the ARP table live from the device; Error explains an empty result.
    /// </summary>
    Task<(IReadOnlyList<ArpEntry> Entries, string? Error)> GetArpTableAsync(int deviceId,
        CancellationToken ct = default);

    /// <summary>
    /// Reads the MAC address table live from the device; Error explains an empty result.
    /// </summary>
    Task<(IReadOnlyList<MacTableEntry> Entries, string? Error)> GetMacTableAsync(int deviceId,
        CancellationToken ct = default);

    /// <summary>
    /// Lists cluster members of the device; Error explains an empty result.
    /// </summary>
    Task<(IReadOnlyList<MemberRelation> Members, string? Error)> GetClusterStatusAsync(int deviceId,
        CancellationToken ct = default);

    // ----- Map -----

    /// <summary>Devices that have coordinates — the points of the geographic map.</summary>
    Task<IReadOnlyList<Device>> GetLocatedDevicesAsync(CancellationToken ct = default);

    /// <summary>Sets or clears a device type's default coordinates.</summary>
    Task<Result> SetDeviceTypeLocationAsync(int id, double? latitude, double? longitude,
        CancellationToken ct = default);

    /// <summary>Persists a device's map position (drag and pin).</summary>
    Task<Result> SetDevicePositionAsync(int id, double latitude, double longitude,
        CancellationToken ct = default);

    // ----- Subnets -----

    /// <summary>All device addresses as IPv4 integers, including children. The worker's
    /// per-execution index for suppression and cluster claiming.</summary>
    Task<IReadOnlySet<uint>> GetAllHostAddressesAsync(CancellationToken ct = default);

    /// <summary>Hosts per subnet — monitored devices plus "new" scan results.</summary>
    Task<IReadOnlyDictionary<int, int>> GetHostCountsBySubnetAsync(CancellationToken ct = default);
}
