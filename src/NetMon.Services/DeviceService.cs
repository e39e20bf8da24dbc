/*
 * Manages device records: it creates and updates devices, deletes them either softly or together
 * with their metrics, switches monitoring on and off, bulk-imports devices from CSV, sets manual
 * dependency edges with a cycle check, and probes a device by ICMP and SNMP. Each method that
 * changes data follows the same order: it loads or validates, changes entities through the
 * repositories, saves once through the unit of work, writes an audit record, and then publishes a
 * change event. Validate, EnsureInstanceAsync, Snapshot, ParseCsvLine and ResolveCredential are
 * shared helpers that hold the rules the public methods reuse.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Services;

public sealed class DeviceService : IDeviceService
{
    private readonly IDeviceRepository _devices;
    private readonly IRepository<DeviceDependency> _dependencies;
    private readonly IRepository<DeviceCredential> _credentials;
    private readonly IMonitoringInstanceRepository _instances;
    private readonly IMetricRepository _metrics;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuditService _audit;
    private readonly ICurrentUser _currentUser;
    private readonly IEventBus _events;
    private readonly IPingService _ping;
    private readonly ISnmpClient _snmp;
    private readonly ICredentialResolver _credentialResolver;
    private readonly ITemplateMatcher _templates;
    private readonly ILogger<DeviceService> _logger;

    public DeviceService(
        IDeviceRepository devices,
        IRepository<DeviceDependency> dependencies,
        IRepository<DeviceCredential> credentials,
        IMonitoringInstanceRepository instances,
        IMetricRepository metrics,
        IUnitOfWork unitOfWork,
        IAuditService audit,
        ICurrentUser currentUser,
        IEventBus events,
        IPingService ping,
        ISnmpClient snmp,
        ICredentialResolver credentialResolver,
        ITemplateMatcher templates,
        ILogger<DeviceService> logger)
    {
        _devices = devices;
        _dependencies = dependencies;
        _credentials = credentials;
        _instances = instances;
        _metrics = metrics;
        _unitOfWork = unitOfWork;
        _audit = audit;
        _currentUser = currentUser;
        _events = events;
        _ping = ping;
        _snmp = snmp;
        _credentialResolver = credentialResolver;
        _templates = templates;
        _logger = logger;
    }

    /// <summary>
    /// Leaves a device alone when it already has a positive InstanceId; otherwise it assigns the
    /// default instance. CreateAsync and ImportCsvAsync call it after the other fields are set, so
    /// a missing default instance stops the operation as a validation failure before anything is
    /// added.
    /// </summary>
    private async Task<Result> EnsureInstanceAsync(Device device, CancellationToken ct)
    {
        if (device.InstanceId > 0) return Result.Success();
        var instance = await _instances.GetDefaultAsync(ct);
        if (instance is null)
            return Result.Failure("There is no monitoring instance to put this device in. Create one on the Instances page and try again.", ResultErrorKind.Validation);
        device.InstanceId = instance.Id;
        return Result.Success();
    }

    public async Task<Result<Device>> CreateAsync(Device device, CancellationToken ct = default)
    {
        var validation = Validate(device);
        if (validation.IsFailure) return Result<Device>.Failure(validation.Error!, ResultErrorKind.Validation);

        device.IpAddress = device.IpAddress.Trim();
        // Soft-deleted devices are ignored, so an address that belongs only to a device with
        // IsDeleted set can be reused by a new device.
        if (await _devices.AnyAsync(d => d.IpAddress == device.IpAddress && !d.IsDeleted, ct))
        {
            return Result<Device>.Conflict($"A device with IP address {device.IpAddress} already exists.");
        }

        if (string.IsNullOrWhiteSpace(device.Name)) device.Name = device.IpAddress;

        // Default to the generic template when not specified.
        device.TemplateId ??= (await _templates.GetGenericAsync(ct)) is { Id: > 0 } generic ? generic.Id : null;

        // Runs after the template default so that a failure here returns without adding, saving,
        // auditing or publishing anything.
        var instanceResult = await EnsureInstanceAsync(device, ct);
        if (instanceResult.IsFailure) return Result<Device>.Failure(instanceResult.Error!, ResultErrorKind.Validation);

        // Incoming Status and CreatedByUserId are overwritten, so callers cannot set them; the
        // status starts as Unknown.
        device.Status = DeviceStatus.Unknown;
        device.CreatedByUserId = _currentUser.UserId;
        // Only Api is kept as given; any other caller-supplied source, including Import, is
        // recorded as Manual.
        device.Source = device.Source == DeviceSource.Api ? device.Source : DeviceSource.Manual;

        // Auditing and publishing come after SaveChangesAsync, so the Id in the audit record and
        // in the event belongs to a device that has been saved.
        await _devices.AddAsync(device, ct);
        await _unitOfWork.SaveChangesAsync(ct);
        await _audit.RecordAsync(AuditAction.Create, $"Created device {device.Name} ({device.IpAddress})", "Device", device.Id.ToString(), device.Name, null, Snapshot(device), ct: ct);
        _events.Publish(new DeviceChangedEvent(device.Id, "created"));
        return Result<Device>.Success(device);
    }

    public async Task<Result<Device>> UpdateAsync(Device device, CancellationToken ct = default)
    {
        // The existence check comes before validation, so an unknown Id returns NotFound even when
        // the incoming data is also invalid.
        var existing = await _devices.GetByIdAsync(device.Id, ct);
        if (existing is null) return Result<Device>.NotFound("Device");

        var validation = Validate(device);
        if (validation.IsFailure) return Result<Device>.Failure(validation.Error!, ResultErrorKind.Validation);

        device.IpAddress = device.IpAddress.Trim();
        // The conflict query runs only when the address actually changed, and it excludes the
        // device itself and any soft-deleted devices.
        if (device.IpAddress != existing.IpAddress &&
            await _devices.AnyAsync(d => d.IpAddress == device.IpAddress && !d.IsDeleted && d.Id != device.Id, ct))
        {
            return Result<Device>.Conflict($"A device with IP address {device.IpAddress} already exists.");
        }

        // As on create, a blank name falls back to the address.
        if (string.IsNullOrWhiteSpace(device.Name)) device.Name = device.IpAddress;

        // Taken before any field is copied, so the audit record can hold the old values next to
        // the new snapshot.
        var before = Snapshot(existing);

        // Fields are copied one by one onto the tracked entity. Status, InstanceId, Source,
        // AllowConfigurationChanges, creation data and delete flags are not copied, so callers
        // cannot change them through an update.
        existing.Name = device.Name;
        existing.IpAddress = device.IpAddress;
        existing.Hostname = device.Hostname;
        existing.MacAddress = device.MacAddress;
        existing.SerialNumber = device.SerialNumber;
        existing.Model = device.Model;
        existing.Vendor = device.Vendor;
        existing.VendorName = device.VendorName;
        existing.Category = device.Category;
        existing.Location = device.Location;
        existing.Site = device.Site;
        existing.Rack = device.Rack;
        existing.Notes = device.Notes;
        existing.Tags = device.Tags;
        existing.IsMonitoringEnabled = device.IsMonitoringEnabled;
        existing.IsIcmpEnabled = device.IsIcmpEnabled;
        existing.IsSnmpEnabled = device.IsSnmpEnabled;
        existing.IsInterfaceMonitoringEnabled = device.IsInterfaceMonitoringEnabled;
        existing.IsConfigBackupEnabled = device.IsConfigBackupEnabled;
        existing.IsFlowSourceEnabled = device.IsFlowSourceEnabled;
        existing.SnmpPort = device.SnmpPort;
        existing.SshPort = device.SshPort;
        existing.ApiPort = device.ApiPort;
        existing.UseApiTls = device.UseApiTls;
        existing.PollIntervalSeconds = device.PollIntervalSeconds;
        existing.PingIntervalSeconds = device.PingIntervalSeconds;
        existing.SnmpTimeoutMs = device.SnmpTimeoutMs;
        existing.DownAfterFailures = device.DownAfterFailures;
        existing.SnmpCredentialId = device.SnmpCredentialId;
        existing.CliCredentialId = device.CliCredentialId;
        existing.ApiCredentialId = device.ApiCredentialId;
        existing.TemplateId = device.TemplateId;
        existing.UpdatedByUserId = _currentUser.UserId;

        // The status follows the monitoring flag. Turning monitoring off saves the current status
        // in PreviousStatus and sets Disabled. Turning it back on from Disabled sets Unknown
        // rather than restoring PreviousStatus, and any other status is left as it is.
        if (!existing.IsMonitoringEnabled && existing.Status != DeviceStatus.Disabled)
        {
            existing.PreviousStatus = existing.Status;
            existing.Status = DeviceStatus.Disabled;
        }
        else if (existing.IsMonitoringEnabled && existing.Status == DeviceStatus.Disabled)
        {
            existing.Status = DeviceStatus.Unknown;
        }

        _devices.Update(existing);
        await _unitOfWork.SaveChangesAsync(ct);
        await _audit.RecordAsync(AuditAction.Update, $"Updated device {existing.Name} ({existing.IpAddress})", "Device", existing.Id.ToString(), existing.Name, before, Snapshot(existing), ct: ct);
        _events.Publish(new DeviceChangedEvent(existing.Id, "updated"));
        return Result<Device>.Success(existing);
    }

    public async Task<Result> DeleteAsync(int deviceId, bool purgeHistory, CancellationToken ct = default)
    {
        var device = await _devices.GetByIdAsync(deviceId, ct);
        if (device is null) return Result.NotFound("Device");

        // With purgeHistory the metrics are deleted and the entity is removed. Without it the row
        // stays, marked deleted with a UTC time, with monitoring off and the status Disabled,
        // which CreateAsync's duplicate check then ignores.
        if (purgeHistory)
        {
            await _metrics.DeleteByDeviceAsync(deviceId, ct);
            _devices.Remove(device);
        }
        else
        {
            device.IsDeleted = true;
            device.DeletedUtc = DateTime.UtcNow;
            device.IsMonitoringEnabled = false;
            device.Status = DeviceStatus.Disabled;
            _devices.Update(device);
        }

        await _unitOfWork.SaveChangesAsync(ct);
        // The audit text adds " and purged history" only for a hard delete; no before or after
        // snapshot is passed.
        await _audit.RecordAsync(AuditAction.Delete, $"Deleted device {device.Name} ({device.IpAddress})" + (purgeHistory ? " and purged history" : string.Empty), "Device", deviceId.ToString(), device.Name, ct: ct);
        _events.Publish(new DeviceChangedEvent(deviceId, "deleted"));
        return Result.Success();
    }

    public async Task<Result<int>> DeleteManyAsync(IReadOnlyCollection<int> deviceIds, bool purgeHistory, CancellationToken ct = default)
    {
        // An empty list returns 0 straight away, without saving, auditing or publishing.
        if (deviceIds.Count == 0) return Result<int>.Success(0);

        var removed = 0;
        var names = new List<string>();
        // Distinct makes a repeated id count once, and ids with no device are skipped without an
        // error, so [5, 5, 9] with only 5 existing returns 1.
        foreach (var deviceId in deviceIds.Distinct())
        {
            var device = await _devices.GetByIdAsync(deviceId, ct);
            if (device is null) continue;

            if (purgeHistory)
            {
                await _metrics.DeleteByDeviceAsync(deviceId, ct);
                _devices.Remove(device);
            }
            else
            {
                device.IsDeleted = true;
                device.DeletedUtc = DateTime.UtcNow;
                device.IsMonitoringEnabled = false;
                device.Status = DeviceStatus.Disabled;
                _devices.Update(device);
            }

            names.Add(device.Name + " (" + device.IpAddress + ")");
            removed++;
        }

        // When no id matched a device, nothing is saved, audited or published.
        if (removed == 0) return Result<int>.Success(0);

        // One SaveChangesAsync covers every removal and soft delete made in the loop above.
        await _unitOfWork.SaveChangesAsync(ct);
        var namesPreview = string.Join(", ", names.Take(20));
        // The audit text names at most 20 devices; with 25 it lists the first 20 and then "and 5
        // more".
        var preview = names.Count > 20 ? $"{namesPreview} and {names.Count - 20} more" : namesPreview;
        await _audit.RecordAsync(AuditAction.Delete, $"Deleted {removed} device(s){(purgeHistory ? " and purged their history" : string.Empty)}: {preview}", "Device", ct: ct);
        // Events are published for every distinct id passed in, after the audit record is written.
        foreach (var deviceId in deviceIds.Distinct())
        {
            _events.Publish(new DeviceChangedEvent(deviceId, "deleted"));
        }
        return Result<int>.Success(removed);
    }

    public async Task<Result> SetMonitoringAsync(int deviceId, bool enabled, CancellationToken ct = default)
    {
        var device = await _devices.GetByIdAsync(deviceId, ct);
        if (device is null) return Result.NotFound("Device");

        // Unlike UpdateAsync, this sets the status directly from the flag (Unknown or Disabled),
        // does not fill PreviousStatus, and clears ConsecutiveFailures in both directions.
        device.IsMonitoringEnabled = enabled;
        device.Status = enabled ? DeviceStatus.Unknown : DeviceStatus.Disabled;
        device.ConsecutiveFailures = 0;
        _devices.Update(device);
        await _unitOfWork.SaveChangesAsync(ct);
        await _audit.RecordAsync(AuditAction.Update, $"{(enabled ? "Enabled" : "Disabled")} monitoring for {device.Name}", "Device", deviceId.ToString(), device.Name, ct: ct);
        _events.Publish(new DeviceChangedEvent(deviceId, enabled ? "enabled" : "disabled"));
        return Result.Success();
    }

    public async Task<Result<int>> ImportCsvAsync(Stream csv, int? defaultCredentialId, CancellationToken ct = default)
    {
        // A byte order mark, if present, overrides the UTF-8 default.
        using var reader = new StreamReader(csv, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        var headerLine = await reader.ReadLineAsync(ct);
        if (headerLine is null) return Result<int>.Failure("The file is empty.", ResultErrorKind.Validation);

        // Header names are normalised before they are matched: "IP Address" and "ip_address" both
        // become "ipaddress", and "SNMP Port" becomes "snmpport".
        var headers = ParseCsvLine(headerLine).Select(h => h.Trim().ToLowerInvariant().Replace(" ", string.Empty).Replace("_", string.Empty)).ToList();
        // The address column is required, and the first header equal to "ip", "ipaddress" or
        // "address" is used.
        var ipIndex = headers.FindIndex(h => h is "ip" or "ipaddress" or "address");
        if (ipIndex < 0) return Result<int>.Failure("The CSV must have an 'ip' column.", ResultErrorKind.Validation);

        // Resolve credentials by name or id when provided.
        var credentials = await _credentials.ListAsync(ct);
        // Imported devices use the generic template by default.
        var genericTemplate = await _templates.GetGenericAsync(ct);
        // Existing addresses are loaded once before the loop; rows whose address is already known
        // are skipped.
        var existingIps = await _devices.MapIpToIdAsync(ct);

        var created = 0;
        // Starts at 1 for the header and counts every line, blank ones included, so error messages
        // give the line number in the file.
        var line = 1;
        var errors = new List<string>();
        string? csvLine;
        while ((csvLine = await reader.ReadLineAsync(ct)) is not null)
        {
            line++;
            if (string.IsNullOrWhiteSpace(csvLine)) continue;
            var cells = ParseCsvLine(csvLine);

            // Tries the names in order and stops at the first header that exists in the row, even
            // if that cell is empty. With a "name" column that is blank on a row, it returns null
            // without trying "hostname", so the device name falls back to the IP.
            string? Get(params string[] names)
            {
                foreach (var name in names)
                {
                    var idx = headers.IndexOf(name);
                    if (idx >= 0 && idx < cells.Count)
                    {
                        var value = cells[idx].Trim();
                        return value.Length == 0 ? null : value;
                    }
                }
                return null;
            }

            // A row shorter than the address column yields null, which is reported as an invalid
            // IP together with the line number.
            var ip = cells.Count > ipIndex ? cells[ipIndex].Trim() : null;
            if (string.IsNullOrWhiteSpace(ip) || !IPAddress.TryParse(ip, out _))
            {
                errors.Add($"Line {line}: invalid IP '{ip}'.");
                continue;
            }
            // Rows whose address is already known are not counted as errors, so a file made only
            // of known addresses returns success with a count of 0.
            if (existingIps.ContainsKey(ip)) continue; // Duplicate; skip silently.

            // Unparseable optional cells fall back to defaults: vendor Unknown, category Other,
            // SNMP port 161 and SSH port 22. Config backup is on only when the cell parses as a
            // true boolean, such as "true" or "TRUE".
            var device = new Device
            {
                Name = Get("name", "devicename", "hostname") ?? ip,
                IpAddress = ip,
                Hostname = Get("hostname", "fqdn", "dns"),
                Site = Get("site"),
                Location = Get("location"),
                Rack = Get("rack"),
                Tags = Get("tags", "tag"),
                Notes = Get("notes", "note", "description"),
                Vendor = Enum.TryParse<DeviceVendor>(Get("vendor") ?? string.Empty, true, out var vendor) ? vendor : DeviceVendor.Unknown,
                Category = Enum.TryParse<DeviceCategory>(Get("category", "type") ?? string.Empty, true, out var category) ? category : DeviceCategory.Other,
                SnmpPort = int.TryParse(Get("snmpport"), out var snmpPort) ? snmpPort : 161,
                SshPort = int.TryParse(Get("sshport"), out var sshPort) ? sshPort : 22,
                IsConfigBackupEnabled = bool.TryParse(Get("backup", "configbackup"), out var backup) && backup,
                Source = DeviceSource.Import,
                Status = DeviceStatus.Unknown,
                CreatedByUserId = _currentUser.UserId,
                TemplateId = genericTemplate.Id > 0 ? genericTemplate.Id : null,
                SnmpCredentialId = ResolveCredential(credentials, Get("snmpcredential", "snmp", "community"), CredentialType.SnmpV1V2c, CredentialType.SnmpV3) ?? defaultCredentialId,
                CliCredentialId = ResolveCredential(credentials, Get("clicredential", "ssh", "sshcredential"), CredentialType.SshPassword, CredentialType.SshPrivateKey),
                ApiCredentialId = ResolveCredential(credentials, Get("apicredential", "api"), CredentialType.ApiToken, CredentialType.HttpBasic)
            };
            // SNMP is switched on exactly when an SNMP credential was resolved from the row or
            // supplied as defaultCredentialId.
            device.IsSnmpEnabled = device.SnmpCredentialId.HasValue;
            var instanceResult = await EnsureInstanceAsync(device, ct);
            // Returns before SaveChangesAsync, so this method does not save the devices added for
            // earlier rows.
            if (instanceResult.IsFailure) return Result<int>.Failure(instanceResult.Error!, ResultErrorKind.Validation);
            await _devices.AddAsync(device, ct);
            // Adds the address so that a later row in the same file with that address is skipped
            // as a duplicate.
            existingIps = new Dictionary<string, int>(existingIps) { [ip] = 0 };
            created++;
        }

        // The save, the audit record (with up to 50 row errors attached) and the import event
        // happen even when no device was created.
        await _unitOfWork.SaveChangesAsync(ct);
        await _audit.RecordAsync(AuditAction.Create, $"Imported {created} devices from CSV" + (errors.Count > 0 ? $" ({errors.Count} rows skipped)" : string.Empty), "Device", null, null, null, errors.Count > 0 ? errors.Take(50) : null, ct: ct);
        _events.Publish(new DeviceChangedEvent(0, "imported"));

        // Surface row errors so the UI can show them, while still reporting the count of created devices.
        if (created == 0 && errors.Count > 0)
            return Result<int>.Failure(string.Join(" ", errors.Take(5)), ResultErrorKind.Validation);

        return Result<int>.Success(created);
    }

    public async Task<Result> SetDependenciesAsync(int deviceId, IReadOnlyList<int> dependsOnDeviceIds, CancellationToken ct = default)
    {
        // Loads the device with its dependencies, which the removal and addition steps below
        // compare against.
        var device = await _devices.GetWithDetailsAsync(deviceId, ct);
        if (device is null) return Result.NotFound("Device");

        // A self-reference is rejected here, before the cycle search, which only looks for the
        // device among its parents' ancestors.
        if (dependsOnDeviceIds.Contains(deviceId))
            return Result.Failure("A device cannot depend on itself.", ResultErrorKind.Validation);

        // Detect cycles: walk up from each proposed parent and make sure we never reach this device.
        foreach (var parentId in dependsOnDeviceIds)
        {
            if (await CreatesCycleAsync(parentId, deviceId, 0, ct))
                return Result.Failure($"Adding device {parentId} as a dependency would create a cycle.", ResultErrorKind.Validation);
        }

        // Remove dependencies that are no longer present (manual only; keep auto-discovered ones).
        foreach (var existing in device.Dependencies.Where(d => !d.IsAutoDiscovered).ToList())
        {
            if (!dependsOnDeviceIds.Contains(existing.DependsOnDeviceId)) _dependencies.Remove(existing);
        }

        // Adds only ids that have no edge at all yet, auto-discovered ones included, so an id
        // already linked automatically is not added again as a manual edge.
        foreach (var parentId in dependsOnDeviceIds.Where(id => device.Dependencies.All(d => d.DependsOnDeviceId != id)))
        {
            await _dependencies.AddAsync(new DeviceDependency { DeviceId = deviceId, DependsOnDeviceId = parentId, IsEnabled = true }, ct);
        }

        await _unitOfWork.SaveChangesAsync(ct);
        await _audit.RecordAsync(AuditAction.Update, $"Set dependencies of {device.Name} to [{string.Join(",", dependsOnDeviceIds)}]", "Device", deviceId.ToString(), device.Name, ct: ct);
        // Publishes a RulesChangedEvent rather than a DeviceChangedEvent.
        _events.Publish(new RulesChangedEvent("dependency"));
        return Result.Success();
    }

    public async Task<Result<Device>> TestConnectivityAsync(int deviceId, CancellationToken ct = default)
    {
        var device = await _devices.GetByIdAsync(deviceId, ct);
        if (device is null) return Result<Device>.NotFound("Device");

        var notes = new List<string>();

        // Sends three echo requests with a 1500 ms timeout each; the summary shows replies against
        // requests sent, the average round trip and the TTL, or the last error when nothing came
        // back.
        var ping = await _ping.ProbeAsync(device.IpAddress, new NetMon.Core.Domain.ValueObjects.PingOptions { Count = 3, TimeoutMs = 1500 }, ct);
        notes.Add(ping.IsReachable ? $"ICMP: {ping.Received}/{ping.Sent} replies, avg {ping.AvgRttMs} ms, TTL {ping.Ttl}" : $"ICMP: no reply ({ping.LastError})");

        if (device.SnmpCredential is not null)
        {
            // A null target skips the SNMP probe and adds no SNMP note at all, unlike the case
            // with no credential.
            var target = _credentialResolver.BuildSnmpTarget(device, device.SnmpCredential, defaultTimeoutMs: 2_000, defaultRetries: 1);
            if (target is not null)
            {
                var snmp = await _snmp.ProbeAsync(target, ct);
                // On success the note shows sysName and the first line of sysDescr from the
                // standard MIB-II system group; on failure it shows the error kind and the
                // message.
                notes.Add(snmp.Success
                    ? $"SNMP {target.Version}: OK ({snmp.Find("1.3.6.1.2.1.1.5.0")?.AsString()} - {snmp.Find("1.3.6.1.2.1.1.1.0")?.AsString()?.Split('\n')[0]})"
                    : $"SNMP {target.Version}: {snmp.ErrorKind} - {snmp.Error}");
            }
        }
        else
        {
            notes.Add("SNMP: no credential assigned");
        }

        // The notes are joined with " | " into LastErrorMessage on the returned entity and
        // repeated in the audit text; this method does not save, and it publishes no event.
        device.LastErrorMessage = string.Join(" | ", notes);
        await _audit.RecordAsync(AuditAction.ConnectivityTested, "Tested connectivity to " + device.Name + ": " + device.LastErrorMessage, "Device", deviceId.ToString(), device.Name, ct: ct);
        return Result<Device>.Success(device);
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    private static Result Validate(Device device)
    {
        // Checks run in order and the first failing rule is returned, so a bad IP hides a bad
        // port.
        if (string.IsNullOrWhiteSpace(device.IpAddress) || !IPAddress.TryParse(device.IpAddress.Trim(), out _))
            return Result.Failure("A valid IP address is required.", ResultErrorKind.Validation);
        if (device.Name is { Length: > 200 }) return Result.Failure("Name must be 200 characters or fewer.", ResultErrorKind.Validation);
        // Each of the three ports must be between 1 and 65535; a value of 0 fails.
        if (device.SnmpPort is < 1 or > 65535 || device.SshPort is < 1 or > 65535 || device.ApiPort is < 1 or > 65535)
            return Result.Failure("Ports must be between 1 and 65535.", ResultErrorKind.Validation);
        // Zero is accepted, and so is any value up to 86400 seconds, which is one day.
        if (device.PollIntervalSeconds is < 0 or > 86400)
            return Result.Failure("Poll interval must be between 0 and 86400 seconds.", ResultErrorKind.Validation);
        return Result.Success();
    }

    /// <summary>
    /// Walks the dependencies of candidateParent depth-first and returns true when any path reaches
    /// target. For example, if parent P depends on X and X depends on the device being edited, the
    /// call on X finds the edge and reports a cycle. A search that goes deeper than 32 levels is
    /// also treated as a cycle.
    /// </summary>
    private async Task<bool> CreatesCycleAsync(int candidateParent, int target, int depth, CancellationToken ct)
    {
        if (depth > 32) return true; // Safety guard against runaway recursion.
        var node = await _devices.GetWithDetailsAsync(candidateParent, ct);
        // An unknown parent id ends that branch with no cycle.
        if (node is null) return false;
        foreach (var edge in node.Dependencies)
        {
            if (edge.DependsOnDeviceId == target) return true;
            if (await CreatesCycleAsync(edge.DependsOnDeviceId, target, depth + 1, ct)) return true;
        }
        return false;
    }

    private static int? ResolveCredential(IReadOnlyList<DeviceCredential> credentials, string? nameOrId, params CredentialType[] types)
    {
        if (string.IsNullOrWhiteSpace(nameOrId)) return null;
        // A numeric value is taken as an Id and must match an existing credential of any type; a
        // non-numeric value must match the name, ignoring case, of a credential of one of the
        // given types. For example, "5" gives 5 only if credential 5 exists.
        if (int.TryParse(nameOrId, out var id)) return credentials.Any(c => c.Id == id) ? id : null;
        return credentials.FirstOrDefault(c => types.Contains(c.Type) && string.Equals(c.Name, nameOrId, StringComparison.OrdinalIgnoreCase))?.Id;
    }

    /// <summary>
    /// The anonymous object is the before and after value for the audit records; it holds only
    /// these fields, so changes to ports, notes, rack or model do not show in it.
    /// </summary>
    private static object Snapshot(Device d) => new
    {
        d.Name, d.IpAddress, d.Hostname, d.Vendor, d.Category, d.Site, d.Location, d.Tags,
        d.IsMonitoringEnabled, d.IsIcmpEnabled, d.IsSnmpEnabled, d.IsConfigBackupEnabled,
        d.SnmpCredentialId, d.CliCredentialId, d.ApiCredentialId, d.TemplateId, d.PollIntervalSeconds
    };

    /// <summary>Parses a CSV line supporting quoted fields and a comma, semicolon, or tab delimiter.</summary>
    internal static List<string> ParseCsvLine(string line)
    {
        var result = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (inQuotes)
            {
                if (c == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
                    else inQuotes = false;
                }
                else current.Append(c);
            }
            else if (c == '"') inQuotes = true;
            else if (c is ',' or ';' or '\t') { result.Add(current.ToString()); current.Clear(); }
            else current.Append(c);
        }
        // The last field is always added, so an empty line gives one empty cell and a trailing
        // comma gives a trailing empty cell.
        result.Add(current.ToString());
        return result;
    }
}
