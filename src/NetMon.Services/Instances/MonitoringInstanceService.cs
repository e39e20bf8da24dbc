/*
 * Manages monitoring instances and which instance each device belongs to, on top of repositories,
 * a unit of work, an audit service and an event bus. Each mutating method loads and checks its
 * input first and returns a Result failure rather than throwing. It then edits tracked entities,
 * commits them with SaveChangesAsync, and only after that writes an audit record and publishes
 * change events. Whenever one instance is made the default, the default flag is cleared on the
 * others, and GetDefaultAsync adopts or creates a default when none is stored, which DeleteAsync
 * relies on for orphaned devices. GetSummaryAsync is read-only and aggregates device, interface
 * and alert figures for one instance or for all of them.
 */
using Microsoft.Extensions.Logging;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Services.Instances;

/// <summary>
/// Owns the multiple-monitoring-instance sandboxes: creating and editing them, moving devices
/// between them, and managing their default policy. Everything that reads, writes, filters or
/// assigns per-instance state goes through here so two callers can never disagree about what an
/// instance is or contains.
/// </summary>
public sealed class MonitoringInstanceService : IMonitoringInstanceService
{
    /// <summary>
    /// Upper bounds that ValidateAsync applies to the trimmed name and code; a name of exactly 128
    /// characters passes and one of 129 fails.
    /// </summary>
    private const int MaxNameLength = 128;
    private const int MaxCodeLength = 32;
    /// <summary>
    /// Used only for the instance GetDefaultAsync creates when none exist; every other instance
    /// keeps whatever color the caller supplies.
    /// </summary>
    private const string DefaultInstanceColor = "#2563eb";

    /// <summary>
    /// Collaborators injected by the constructor; the repositories only stage changes and
    /// _unitOfWork commits them, so each mutating method finishes its edits with SaveChangesAsync.
    /// </summary>
    private readonly IMonitoringInstanceRepository _instances;
    private readonly IDeviceRepository _devices;
    private readonly IInterfaceRepository _interfaces;
    private readonly IAlertRepository _alerts;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuditService _audit;
    private readonly ICurrentUser _currentUser;
    private readonly IEventBus _events;
    private readonly IClock _clock;
    private readonly ILogger<MonitoringInstanceService> _logger;

    public MonitoringInstanceService(
        IMonitoringInstanceRepository instances,
        IDeviceRepository devices,
        IInterfaceRepository interfaces,
        IAlertRepository alerts,
        IUnitOfWork unitOfWork,
        IAuditService audit,
        ICurrentUser currentUser,
        IEventBus events,
        IClock clock,
        ILogger<MonitoringInstanceService> logger)
    {
        _instances = instances;
        _devices = devices;
        _interfaces = interfaces;
        _alerts = alerts;
        _unitOfWork = unitOfWork;
        _audit = audit;
        _currentUser = currentUser;
        _events = events;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// includeDisabled defaults to true, so callers see disabled instances unless they opt out; the
    /// order is whatever the repository's ordered listing returns.
    /// </summary>
    public Task<IReadOnlyList<MonitoringInstance>> ListAsync(bool includeDisabled = true, CancellationToken ct = default)
        => _instances.ListOrderedAsync(includeDisabled, ct);

    public Task<MonitoringInstance?> GetAsync(int id, CancellationToken ct = default)
        => _instances.GetByIdAsync(id, ct);

    public async Task<MonitoringInstance> GetDefaultAsync(CancellationToken ct = default)
    {
        MonitoringInstance? existing = await _instances.GetDefaultAsync(ct);
        if (existing is not null)
        {
            return existing;
        }

        // No default configured: adopt the first instance if any exist, otherwise create one so a
        // device always has something to be assigned to.
        IReadOnlyList<MonitoringInstance> any = await _instances.ListOrderedAsync(includeDisabled: true, ct);
        // The first instance in repository order wins, disabled ones included, because the list
        // was loaded with includeDisabled: true.
        if (any.Count > 0)
        {
            MonitoringInstance adopted = any[0];
            adopted.IsDefault = true;
            _instances.Update(adopted);
            // Saved at once so that a later call finds the flag through _instances.GetDefaultAsync
            // instead of adopting again.
            await _unitOfWork.SaveChangesAsync(ct);
            _logger.LogInformation("Marked monitoring instance {Instance} as the default", adopted.Name);
            return adopted;
        }

        // Created as Enabled with SortOrder 0 and attributed to the current user; Code is left
        // unset.
        var created = new MonitoringInstance
        {
            Name = "Default",
            Description = "The instance every device belongs to until another is chosen.",
            Kind = InstanceKind.General,
            State = InstanceState.Enabled,
            StateChangedUtc = _clock.UtcNow,
            IsDefault = true,
            Color = DefaultInstanceColor,
            SortOrder = 0,
            CreatedByUserId = _currentUser.UserId
        };
        await _instances.AddAsync(created, ct);
        await _unitOfWork.SaveChangesAsync(ct);
        _logger.LogInformation("Created the default monitoring instance");
        return created;
    }

    public async Task<Result<MonitoringInstance>> CreateAsync(MonitoringInstance instance, CancellationToken ct = default)
    {
        // ValidateAsync also trims Name and normalises Code on the object passed in, so the stored
        // values are the cleaned ones.
        Result validation = await ValidateAsync(instance, ct);
        if (validation.IsFailure)
        {
            return Result<MonitoringInstance>.Failure(validation.Error!, validation.ErrorKind);
        }

        // Every stored row has an Id above zero, so this asks only whether any instance exists
        // yet.
        bool anyExist = await _instances.AnyAsync(i => i.Id > 0, ct);

        // The first instance is always the default, and there can only ever be one.
        instance.IsDefault = instance.IsDefault || !anyExist;
        instance.StateChangedUtc = _clock.UtcNow;
        instance.CreatedByUserId = _currentUser.UserId;
        // The other defaults are only marked modified here; they are committed by the same
        // SaveChangesAsync as the add below.
        if (instance.IsDefault && anyExist)
        {
            await ClearOtherDefaultsAsync(instance.Id, ct);
        }

        await _instances.AddAsync(instance, ct);
        await _unitOfWork.SaveChangesAsync(ct);

        // The audit record is written after the commit, so a failed save leaves no audit entry.
        await _audit.RecordAsync(
            AuditAction.Create, "Created monitoring instance " + instance.DisplayName,
            entityType: "MonitoringInstance", entityId: instance.Id.ToString(), entityName: instance.Name,
            oldValues: null, newValues: Snapshot(instance), ct: ct);
        // Only RulesChangedEvent is published, because no device has changed instance.
        _events.Publish(new RulesChangedEvent("instance"));
        return Result<MonitoringInstance>.Success(instance);
    }

    public async Task<Result<MonitoringInstance>> UpdateAsync(MonitoringInstance instance, CancellationToken ct = default)
    {
        // Loaded first so that a missing id returns NotFound before validation runs; ValidateAsync
        // skips this id in its uniqueness check, so keeping the same name is allowed.
        MonitoringInstance? existing = await _instances.GetByIdAsync(instance.Id, ct);
        if (existing is null)
        {
            return Result<MonitoringInstance>.NotFound("Monitoring instance");
        }

        Result validation = await ValidateAsync(instance, ct);
        if (validation.IsFailure)
        {
            return Result<MonitoringInstance>.Failure(validation.Error!, validation.ErrorKind);
        }

        // Allowing the flag to be cleared here could leave no default at all, so the flag only
        // leaves an instance when another one is made the default.
        if (existing.IsDefault && !instance.IsDefault)
        {
            return Result<MonitoringInstance>.Conflict(
                "The default flag cannot be cleared here. Make another instance the default instead.");
        }

        if (instance.IsDefault && !existing.IsDefault)
        {
            await ClearOtherDefaultsAsync(existing.Id, ct);
        }

        // Taken before the fields are copied below, so the audit receives the old values.
        object before = Snapshot(existing);
        // State fields are copied only when State itself differs, so a request that changes only
        // StateReason keeps the old reason and timestamp; SetStateAsync writes the reason on every
        // call.
        bool stateChanged = existing.State != instance.State;

        // Every editable field is overwritten from the request, nulls included, so callers must
        // send the whole instance and not a partial patch.
        existing.Name = instance.Name;
        existing.Description = instance.Description;
        existing.Code = instance.Code;
        existing.Kind = instance.Kind;
        existing.IsDefault = instance.IsDefault;
        existing.Color = instance.Color;
        existing.SortOrder = instance.SortOrder;
        existing.DefaultPollIntervalSeconds = instance.DefaultPollIntervalSeconds;
        existing.DefaultPingIntervalSeconds = instance.DefaultPingIntervalSeconds;
        existing.DownAfterFailures = instance.DownAfterFailures;
        existing.SuppressNotifications = instance.SuppressNotifications;
        existing.Location = instance.Location;
        existing.ContactName = instance.ContactName;
        existing.ContactEmail = instance.ContactEmail;
        // CreatedByUserId is never touched on update, and StateChangedUtc changes only with the
        // state.
        existing.UpdatedByUserId = _currentUser.UserId;

        if (stateChanged)
        {
            existing.State = instance.State;
            existing.StateReason = instance.StateReason;
            existing.StateChangedUtc = _clock.UtcNow;
        }

        _instances.Update(existing);
        // A single commit covers this instance and any defaults cleared above.
        await _unitOfWork.SaveChangesAsync(ct);

        await _audit.RecordAsync(
            AuditAction.Update, "Updated monitoring instance " + existing.DisplayName,
            entityType: "MonitoringInstance", entityId: existing.Id.ToString(), entityName: existing.Name,
            oldValues: before, newValues: Snapshot(existing), ct: ct);

        // A rename or kind change must not confuse consumers that key on the instance id.
        PublishInstanceChanged(existing.Id);
        return Result<MonitoringInstance>.Success(existing);
    }

    public async Task<Result<int>> MoveDevicesAsync(
        IReadOnlyCollection<int> deviceIds,
        int targetInstanceId,
        CancellationToken ct = default)
    {
        // Unlike AssignDevicesAsync, an empty selection is a validation failure here, not a
        // success with a count of zero.
        if (deviceIds.Count == 0)
        {
            return Result<int>.Failure("Choose at least one device to move.", ResultErrorKind.Validation);
        }

        MonitoringInstance? target = await _instances.GetByIdAsync(targetInstanceId, ct);
        if (target is null)
        {
            return Result<int>.NotFound("Target monitoring instance");
        }

        // The bulk move is left to the repository, whose return value is reported as the moved
        // count; the device ids are not checked here.
        int moved = await _instances.MoveDevicesAsync(deviceIds, targetInstanceId, ct);
        await _unitOfWork.SaveChangesAsync(ct);
        // Published right after the commit and before the counters are refreshed.
        _events.Publish(new DeviceChangedEvent(0, $"instance:{targetInstanceId}"));

        // Both the source and target instances' counters have changed.
        await RefreshCountersAsync(ct);

        await _audit.RecordAsync(
            AuditAction.Update, $"Moved {moved} device(s) to monitoring instance {target.DisplayName}",
            entityType: "MonitoringInstance", entityId: targetInstanceId.ToString(), entityName: target.Name,
            oldValues: null, newValues: null, ct: ct);

        _logger.LogInformation("Moved {Count} device(s) into instance {Instance}.", moved, target.DisplayName);
        return Result<int>.Success(moved);
    }

    public async Task<Result> DeleteAsync(int id, int? reassignDevicesToInstanceId = null, CancellationToken ct = default)
    {
        MonitoringInstance? instance = await _instances.GetByIdAsync(id, ct);
        if (instance is null)
        {
            return Result.NotFound("Monitoring instance");
        }

        if (instance.IsDefault)
        {
            return Result.Conflict("The default instance cannot be deleted. Make another instance the default first.");
        }

        MonitoringInstance target;
        // A requested target must exist and must differ from the instance being removed.
        if (reassignDevicesToInstanceId is { } requested)
        {
            if (requested == id)
            {
                return Result.Failure("Devices cannot be reassigned to the instance being deleted.", ResultErrorKind.Validation);
            }

            MonitoringInstance? named = await _instances.GetByIdAsync(requested, ct);
            if (named is null)
            {
                return Result.NotFound("Target monitoring instance");
            }

            target = named;
        }
        else
        {
            // No target was given, so devices fall back to the default. GetDefaultAsync may create
            // or adopt a default and save it first; if it adopts the instance being deleted, the
            // delete is refused like any other default.
            target = await GetDefaultAsync(ct);
            // Given the IsDefault check above, this triggers only when GetDefaultAsync has just
            // adopted this instance as the first in order; that adoption is already saved, so the
            // instance stays the default.
            if (target.Id == id)
            {
                return Result.Conflict("The default instance cannot be deleted. Make another instance the default first.");
            }
        }

        // Detach the devices before removing the instance. The instance must outlive every
        // reference to it, and never through a cascade delete.
        int moved = await _instances.ReassignDevicesAsync(id, target.Id, ct);
        _instances.Remove(instance);
        await _unitOfWork.SaveChangesAsync(ct);

        // Counters are refreshed only after the delete is committed.
        await RefreshCountersAsync(ct);

        await _audit.RecordAsync(
            AuditAction.Delete, $"Deleted monitoring instance {instance.DisplayName} and moved {moved} device(s) to {target.DisplayName}",
            entityType: "MonitoringInstance", entityId: id.ToString(), entityName: instance.Name,
            oldValues: null, newValues: null, ct: ct);

        // The events carry the target's id, the instance whose device set grew; the deleted id is
        // not published.
        PublishInstanceChanged(target.Id);
        _logger.LogInformation(
            "Deleted monitoring instance {Instance}, moving {Count} device(s) to {Target}",
            instance.Name, moved, target.Name);
        return Result.Success();
    }

    public async Task<Result> SetStateAsync(int id, InstanceState state, string? reason = null, CancellationToken ct = default)
    {
        MonitoringInstance? instance = await _instances.GetByIdAsync(id, ct);
        if (instance is null)
        {
            return Result.NotFound("Monitoring instance");
        }

        // There is no early return for an unchanged state, so setting the same state again still
        // stamps StateChangedUtc, audits and publishes.
        InstanceState previous = instance.State;
        instance.State = state;
        instance.StateChangedUtc = _clock.UtcNow;
        // Blank or whitespace reasons are stored as null, which also drops the ": reason" suffix
        // from the audit text.
        instance.StateReason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        instance.UpdatedByUserId = _currentUser.UserId;
        _instances.Update(instance);
        await _unitOfWork.SaveChangesAsync(ct);

        await _audit.RecordAsync(
            AuditAction.Update,
            $"Changed monitoring instance {instance.DisplayName} from {previous} to {state}"
                + (instance.StateReason is null ? string.Empty : ": " + instance.StateReason),
            entityType: "MonitoringInstance", entityId: id.ToString(), entityName: instance.Name,
            oldValues: new { State = previous }, newValues: new { State = state, instance.StateReason }, ct: ct);

        PublishInstanceChanged(id);
        _logger.LogInformation("Monitoring instance {Instance} moved from {Previous} to {State}", instance.Name, previous, state);
        return Result.Success();
    }

    public async Task<Result> SetDefaultAsync(int id, CancellationToken ct = default)
    {
        MonitoringInstance? target = await _instances.GetByIdAsync(id, ct);
        if (target is null)
        {
            return Result.NotFound("Monitoring instance");
        }

        // The full list is loaded so that every other default can be cleared, not just the first
        // one found.
        IReadOnlyList<MonitoringInstance> all = await _instances.ListOrderedAsync(includeDisabled: true, ct);
        // Nothing is written or audited when the target is already the only default; if several
        // defaults exist, the transaction below leaves just this one.
        if (target.IsDefault && all.Count(i => i.IsDefault) == 1)
        {
            return Result.Success();
        }

        // Clearing the others and setting the target run inside one transaction with one save.
        await _unitOfWork.ExecuteInTransactionAsync(async token =>
        {
            foreach (MonitoringInstance other in all.Where(i => i.IsDefault && i.Id != id))
            {
                other.IsDefault = false;
                other.UpdatedByUserId = _currentUser.UserId;
                _instances.Update(other);
            }

            target.IsDefault = true;
            target.UpdatedByUserId = _currentUser.UserId;
            _instances.Update(target);
            await _unitOfWork.SaveChangesAsync(token);
        }, ct);

        await _audit.RecordAsync(
            AuditAction.Update, $"Made monitoring instance {target.DisplayName} the default",
            entityType: "MonitoringInstance", entityId: id.ToString(), entityName: target.Name,
            oldValues: null, newValues: null, ct: ct);

        // Only RulesChangedEvent is published, since no device changes instance here.
        _events.Publish(new RulesChangedEvent("instance"));
        return Result.Success();
    }

    public async Task<Result<int>> AssignDevicesAsync(int instanceId, IReadOnlyList<int> deviceIds, CancellationToken ct = default)
    {
        MonitoringInstance? instance = await _instances.GetByIdAsync(instanceId, ct);
        if (instance is null)
        {
            return Result<int>.NotFound("Monitoring instance");
        }

        // Empty input succeeds with 0 before any device lookup.
        if (deviceIds.Count == 0)
        {
            return Result<int>.Success(0);
        }

        // Distinct drops repeated ids, so [5, 5, 7] loads at most two devices; unknown ids are
        // ignored unless none match at all, which returns NotFound.
        IReadOnlyList<Device> devices = await _devices.ListByIdsAsync(deviceIds.Distinct(), ct);
        if (devices.Count == 0)
        {
            return Result<int>.NotFound("Devices");
        }

        var moved = 0;
        // Devices already in the instance are skipped and not counted, so moved can be smaller
        // than devices.Count.
        foreach (Device device in devices.Where(d => d.InstanceId != instanceId))
        {
            device.InstanceId = instanceId;
            device.UpdatedByUserId = _currentUser.UserId;
            _devices.Update(device);
            moved++;
        }

        // When every device was already in place, nothing is saved, audited or published.
        if (moved == 0)
        {
            return Result<int>.Success(0);
        }

        await _unitOfWork.SaveChangesAsync(ct);
        await RefreshCountersAsync(ct);

        // newValues lists the id of every loaded device, including those skipped because they were
        // already in the instance.
        await _audit.RecordAsync(
            AuditAction.Update, $"Moved {moved} device(s) into monitoring instance {instance.DisplayName}",
            entityType: "MonitoringInstance", entityId: instanceId.ToString(), entityName: instance.Name,
            oldValues: null, newValues: devices.Select(d => d.Id).ToArray(), ct: ct);

        _events.Publish(new DeviceChangedEvent(0, $"instance:{instanceId}"));
        return Result<int>.Success(moved);
    }

    /// <summary>
    /// The repository recomputes the stored counters and the following save commits them, so the
    /// counts are persisted once this returns.
    /// </summary>
    public async Task RefreshCountersAsync(CancellationToken ct = default)
    {
        await _instances.RefreshCountersAsync(ct);
        await _unitOfWork.SaveChangesAsync(ct);
    }

    public async Task<InstanceSummary> GetSummaryAsync(int? instanceId, CancellationToken ct = default)
    {
        // Unlike the mutating methods, a missing instance throws here instead of returning a
        // Result. No instance id summarises the devices of every instance by the same rule.
        MonitoringInstance? instance = instanceId is null ? null : await _instances.GetByIdAsync(instanceId.Value, ct)
            ?? throw new InvalidOperationException($"Monitoring instance {instanceId} was not found.");

        // Soft-deleted devices are excluded; a null instanceId makes the instance test true for
        // every device.
        IReadOnlyList<Device> devices = await _devices.FindAsync(
            d => (instanceId == null || d.InstanceId == instanceId) && !d.IsDeleted, ct);

        var deviceIds = devices.Select(d => d.Id).ToHashSet();
        // Availability and the averages use only monitored devices, while the status counts below
        // cover every non-deleted device.
        List<Device> monitored = devices.Where(d => d.IsMonitoringEnabled).ToList();
        List<Device> reachable = monitored.Where(d => d.IsUp).ToList();

        // Statuses outside these buckets count toward DeviceCount only, so up + warning + down can
        // be less than the total.
        var up = devices.Count(d => d.Status == DeviceStatus.Up);
        var warning = devices.Count(d => d.Status is DeviceStatus.Warning or DeviceStatus.Flapping);
        var down = devices.Count(d => d.Status == DeviceStatus.Down);

        var interfacesTotal = 0;
        var interfacesDown = 0;
        // Skipped when there are no devices, so no query runs over an empty id set.
        if (deviceIds.Count > 0)
        {
            IReadOnlyList<NetworkInterface> nics = await _interfaces.FindAsync(
                i => deviceIds.Contains(i.DeviceId) && i.IsMonitored && i.IsPresent, ct);
            interfacesTotal = nics.Count;
            interfacesDown = nics.Count(i => i.IsUnexpectedlyDown);
        }

        // All open alerts are fetched and filtered in memory; alerts without a DeviceId never
        // count toward any instance.
        List<Alert> openForInstance = (await _alerts.ListOpenAsync(deviceId: null, ct))
            .Where(a => a.DeviceId is { } d && deviceIds.Contains(d))
            .ToList();

        // No monitored devices reads as 100; for example, 3 reachable out of 4 monitored gives
        // 100.0 * 3 / 4 = 75.0, rounded to two places.
        double availability = monitored.Count == 0
            ? 100
            : Math.Round(100.0 * reachable.Count / monitored.Count, 2);

        // Without an instance id the summary reports id 0, the name "All instances" and the state
        // Enabled.
        return new InstanceSummary(
            InstanceId: instance?.Id ?? 0,
            Name: instance?.Name ?? "All instances",
            State: instance?.State ?? InstanceState.Enabled,
            DeviceCount: devices.Count,
            DevicesUp: up,
            DevicesDown: down,
            DevicesWarning: warning,
            InterfacesTotal: interfacesTotal,
            InterfacesDown: interfacesDown,
            OpenAlerts: openForInstance.Count,
            CriticalAlerts: openForInstance.Count(a => a.Severity == AlertSeverity.Critical),
            AvailabilityPercent: availability,
            AverageLatencyMs: Average(reachable.Select(d => d.LastResponseMs)),
            AveragePacketLossPercent: Average(reachable.Select(d => d.LastPacketLossPercent)));
    }

    /// <summary>
    /// Trims Name and turns a blank Code into null on the instance itself before any rule runs,
    /// then returns the first failure found, checking length and range rules before uniqueness.
    /// </summary>
    private async Task<Result> ValidateAsync(MonitoringInstance instance, CancellationToken ct)
    {
        instance.Name = instance.Name?.Trim() ?? string.Empty;
        instance.Code = string.IsNullOrWhiteSpace(instance.Code) ? null : instance.Code.Trim();

        // The name rules see trimmed text, so "  " fails as empty and surrounding spaces don't
        // count toward the 128-character limit.
        if (instance.Name.Length == 0)
        {
            return Result.Failure("A name is required.", ResultErrorKind.Validation);
        }

        if (instance.Name.Length > MaxNameLength)
        {
            return Result.Failure($"Name must be {MaxNameLength} characters or fewer.", ResultErrorKind.Validation);
        }

        if (instance.Code is not null && instance.Code.Length > MaxCodeLength)
        {
            return Result.Failure($"Code must be {MaxCodeLength} characters or fewer.", ResultErrorKind.Validation);
        }

        // Both bounds are inclusive: 0 and 86400, one day in seconds, pass, while 86401 fails.
        if (instance.DefaultPollIntervalSeconds is < 0 or > 86_400
            || instance.DefaultPingIntervalSeconds is < 0 or > 86_400)
        {
            return Result.Failure("Poll intervals must be between 0 and 86400 seconds.", ResultErrorKind.Validation);
        }

        if (instance.DownAfterFailures is < 0 or > 100)
        {
            return Result.Failure("Down after failures must be between 0 and 100.", ResultErrorKind.Validation);
        }

        // Uniqueness is checked in memory against every instance, disabled ones included, except
        // the one with this instance's own id.
        IReadOnlyList<MonitoringInstance> everything = await _instances.ListOrderedAsync(includeDisabled: true, ct);
        foreach (MonitoringInstance other in everything.Where(i => i.Id != instance.Id))
        {
            // The comparison ignores case, so "Core" conflicts with an existing "core"; a null
            // Code never conflicts.
            if (string.Equals(other.Name, instance.Name, StringComparison.OrdinalIgnoreCase))
            {
                return Result.Conflict($"An instance named '{instance.Name}' already exists.");
            }

            if (instance.Code is not null && string.Equals(other.Code, instance.Code, StringComparison.OrdinalIgnoreCase))
            {
                return Result.Conflict($"The code '{instance.Code}' is already used by instance '{other.Name}'.");
            }
        }

        return Result.Success();
    }

    /// <summary>
    /// Only marks the other defaults as not default and stages them for update; the caller's
    /// SaveChangesAsync commits them.
    /// </summary>
    private async Task ClearOtherDefaultsAsync(int keepId, CancellationToken ct)
    {
        IReadOnlyList<MonitoringInstance> all = await _instances.ListOrderedAsync(includeDisabled: true, ct);
        foreach (MonitoringInstance other in all.Where(i => i.IsDefault && i.Id != keepId))
        {
            other.IsDefault = false;
            other.UpdatedByUserId = _currentUser.UserId;
            _instances.Update(other);
        }
    }

    /// <summary>
    /// Raises both the rules event and a device event tagged with the instance id; CreateAsync and
    /// SetDefaultAsync raise only the first.
    /// </summary>
    private void PublishInstanceChanged(int instanceId)
    {
        _events.Publish(new RulesChangedEvent("instance"));
        _events.Publish(new DeviceChangedEvent(0, $"instance:{instanceId}"));
    }

    /// <summary>
    /// Nulls are dropped before averaging and the result is rounded to two places; 10, null and 20
    /// give 15, and input that is empty or all null gives null rather than 0.
    /// </summary>
    private static double? Average(IEnumerable<double?> values)
    {
        List<double> concrete = values.Where(v => v.HasValue).Select(v => v!.Value).ToList();
        return concrete.Count == 0 ? null : Math.Round(concrete.Average(), 2);
    }

    /// <summary>
    /// An anonymous projection of the editable fields, used as the audit's old and new values; Id,
    /// timestamps, user ids and StateReason are left out.
    /// </summary>
    private static object Snapshot(MonitoringInstance i) => new
    {
        i.Name,
        i.Code,
        i.Description,
        i.Kind,
        i.State,
        i.IsDefault,
        i.Color,
        i.SortOrder,
        i.DefaultPollIntervalSeconds,
        i.DefaultPingIntervalSeconds,
        i.DownAfterFailures,
        i.SuppressNotifications,
        i.Location,
        i.ContactName,
        i.ContactEmail
    };
}
