/*
 * Turns monitoring input into stored alerts: metric samples, device and interface status changes,
 * syslog messages, SNMP traps and changed configuration backups. A periodic sweep escalates,
 * re-notifies, times out and re-activates open alerts, and checks no-data and flow-rate rules.
 * Each entry point first refreshes cached snapshots of rules, maintenance windows, dependency
 * edges and instance states, then opens its own DI scope for repositories and the unit of work.
 * Every condition is keyed by a hashed fingerprint, and RaiseOrUpdateAsync either updates the open
 * alert with that fingerprint or creates a new one after the suppression checks. Breach, rate and
 * flap state is kept in memory in concurrent dictionaries shared across calls.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Core.Domain.ValueObjects;

namespace NetMon.Services.Alerting;

/// <summary>
/// Alert engine.
/// Rules are matched against poll results; each breach creates a <see cref="Alert"/>
/// whose <see cref="Alert.Fingerprint"/> identifies the condition occurrence so repeats
/// update the open alert instead of creating new ones.
/// Suppressed alerts are re-activated once their suppression condition clears.
/// </summary>
public sealed partial class AlertEngine : IAlertEngine
{
    /// <summary>
    /// Declared nullable, but the constructor assigns all five from its parameters, and the members
    /// dereference them with the null-forgiving operator.
    /// </summary>
    private readonly IServiceScopeFactory? _scopeFactory;
    private readonly INotificationDispatcher? _notifications;
    private readonly ISettingsProvider? _settings;
    private readonly IEventBus? _events;
    private readonly ILogger<AlertEngine>? _logger;

    /// <summary>
    /// Snapshots that EnsureLoadedAsync replaces wholesale. They are volatile so evaluation threads
    /// see the newest reference, and each loop works on the list it read even if a reload swaps it
    /// meanwhile.
    /// </summary>
    private volatile IReadOnlyList<AlertRule> _rules = [];
    private volatile IReadOnlyList<MaintenanceWindow> _windows = [];
    /// <summary>
    /// Maps a parent device id to the ids of the devices that depend on it. It is built from
    /// enabled dependency edges only.
    /// </summary>
    private volatile IReadOnlyDictionary<int, List<int>> _dependencies = new Dictionary<int, List<int>>();
    /// <summary>
    /// Maps a monitoring instance id to that instance's state. IsInstanceSuppressed treats an id
    /// that is missing here as not suppressed.
    /// </summary>
    private volatile IReadOnlyDictionary<int, InstanceState> _instanceStates = new Dictionary<int, InstanceState>();
    /// <summary>
    /// Time of the last successful load. Setting it to DateTime.MinValue makes the next
    /// EnsureLoadedAsync reload everything.
    /// </summary>
    private DateTime _loadedUtc = DateTime.MinValue;
    /// <summary>
    /// Serialises reloads, so concurrent callers that all find the cache stale run only one load.
    /// </summary>
    private readonly SemaphoreSlim _loadLock = new(1, 1);

    /// <summary>Fingerprint -> breach state for sustained/consecutive evaluation.</summary>
    private readonly ConcurrentDictionary<string, BreachState> _breaches = new(StringComparer.Ordinal);

    /// <summary>Fingerprint -> the previous sample of a rate-of-change series.</summary>
    private readonly ConcurrentDictionary<string, (double Value, DateTime Utc)> _lastSamples = new(StringComparer.Ordinal);

    /// <summary>Rolling transition history per fingerprint for flap damping.</summary>
    private readonly ConcurrentDictionary<string, FlapState> _flaps = new(StringComparer.Ordinal);

    /// <summary>
    /// The event subscriptions made here invalidate the cache when rules, maintenance windows,
    /// dependencies or devices change; they last as long as the engine.
    /// </summary>
    public AlertEngine(
        IServiceScopeFactory scopeFactory,
        INotificationDispatcher notifications,
        ISettingsProvider settings,
        IEventBus events,
        ILogger<AlertEngine> logger)
    {
        _scopeFactory = scopeFactory;
        _notifications = notifications;
        _settings = settings;
        _events = events;
        _logger = logger;

        events.Subscribe<RulesChangedEvent>(e =>
        {
            // Only these three kinds force a reload. Any other RulesChangedEvent kind leaves the
            // cache until its five-minute age runs out.
            if (e.RuleKind is "alert" or "maintenance" or "dependency")
            {
                _loadedUtc = DateTime.MinValue;
            }
        });
        // Any device change forces a full reload on the next evaluation.
        events.Subscribe<DeviceChangedEvent>(_ => _loadedUtc = DateTime.MinValue);
    }

    // ==================================================================== metric evaluation

    public async Task EvaluateCollectionAsync(Device device, DeviceCollectionResult result,
        IReadOnlyList<MetricSample> samples, CancellationToken ct = default)
    {
        // The cache is refreshed before the empty check, so even an empty batch can trigger a
        // reload.
        await EnsureLoadedAsync(ct);
        if (samples.Count == 0)
        {
            return;
        }

        // One scope per batch. The alert and interface repositories and the unit of work share it,
        // so every save in this call goes through the same unit of work.
        using var scope = _scopeFactory!.CreateScope();
        var alerts = scope.ServiceProvider.GetRequiredService<IAlertRepository>();
        var interfaces = scope.ServiceProvider.GetRequiredService<IInterfaceRepository>();
        var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();

        // Per-call cache of interface lookups. Only interfaces that were found are cached, so a
        // missing id is looked up again for each sample that names it.
        var ifaceCache = new Dictionary<int, NetworkInterface>();
        var now = DateTime.UtcNow;

        // Only metric-driven condition types are evaluated here, in the Priority order the rules
        // were loaded in.
        foreach (var rule in _rules.Where(r => r.IsEnabled &&
                     r.ConditionType is AlertConditionType.Threshold or AlertConditionType.Anomaly or AlertConditionType.RateOfChange))
        {
            if (!RuleAppliesToDevice(rule, device) || !IsWithinActiveHours(rule, now))
            {
                continue;
            }

            // An empty MetricKey matches every key of the rule's metric kind.
            foreach (var sample in samples.Where(s => s.Kind == rule.MetricKind &&
                         (string.IsNullOrEmpty(rule.MetricKey) || s.Key == rule.MetricKey)))
            {
                NetworkInterface? iface = null;
                if (sample.InterfaceId is { } interfaceId)
                {
                    if (!ifaceCache.TryGetValue(interfaceId, out iface))
                    {
                        iface = await interfaces.GetByIdAsync(interfaceId, ct);
                        if (iface is not null)
                        {
                            ifaceCache[interfaceId] = iface;
                        }
                    }
                    // An interface that is unknown, unmonitored or alert-suppressed drops this
                    // sample for this rule only.
                    if (iface is null || !iface.IsMonitored || iface.AreAlertsSuppressed)
                    {
                        continue;
                    }
                    if (!RuleAppliesToInterface(rule, iface))
                    {
                        continue;
                    }
                }
                else if (rule.Scope == AlertRuleScope.Interface || rule.UplinksOnly ||
                         !string.IsNullOrEmpty(rule.InterfaceNamePattern))
                {
                    // A device-level sample can't satisfy a rule that needs an interface:
                    // interface scope, uplinks only, or a name pattern.
                    continue;
                }

                // Keyed by rule, device, interface and sample key, so each series under each rule
                // keeps its own breach state and its own open alert.
                var fingerprint = Fingerprint(rule.Id, device.Id, sample.InterfaceId, sample.Key);
                // RateOfChange rules compare the change per minute since the series' previous
                // sample, so a series' first sample is only remembered.
                var value = sample.Value;
                if (rule.ConditionType == AlertConditionType.RateOfChange)
                {
                    // The new sample is stored before the check, so it becomes the baseline even
                    // when it is skipped. Example: 100 at 10:00:00 then 160 at 10:02:00 gives (160
                    // − 100) / 2 = 30 per minute. A timestamp not after the stored one is skipped,
                    // which also avoids dividing by zero minutes.
                    var known = _lastSamples.TryGetValue(fingerprint, out var last);
                    _lastSamples[fingerprint] = (sample.Value, sample.TimestampUtc);
                    if (!known || sample.TimestampUtc <= last.Utc)
                    {
                        continue;
                    }
                    value = (sample.Value - last.Value) / (sample.TimestampUtc - last.Utc).TotalMinutes;
                }

                // Anomaly rules breach only on a sample keyed "reset" with a negative value. All
                // other types compare the value, rate-converted where it applies, against
                // Threshold.
                var breached = rule.ConditionType == AlertConditionType.Anomaly
                    ? sample.Key == "reset" && sample.Value < 0
                    : Compare(rule.Operator, value, rule.Threshold, rule.SecondaryThreshold);

                // Looked up before the breach decision because both raising and clearing need it.
                var existing = await alerts.FindOpenByFingerprintAsync(fingerprint, ct);

                if (breached)
                {
                    // Breach counting lives only in memory, so a restart begins every count again.
                    // Example: ConsecutiveBreaches 3 with SustainedForSeconds 120 raises on the
                    // third breaching sample once at least 120 s have passed since the first;
                    // earlier breaches just continue.
                    var state = _breaches.GetOrAdd(fingerprint, _ => new BreachState());
                    state.Count++;
                    state.FirstUtc ??= now;

                    var sustained = rule.SustainedForSeconds <= 0 ||
                        (now - state.FirstUtc!.Value).TotalSeconds >= rule.SustainedForSeconds;
                    // A ConsecutiveBreaches of zero or less is treated as one. A
                    // SustainedForSeconds of zero or less requires no duration.
                    if (state.Count < Math.Max(1, rule.ConsecutiveBreaches) || !sustained)
                    {
                        continue;
                    }

                    var title = iface is null
                        ? $"{RuleTitle(rule)} on {device.Name}"
                        : $"{RuleTitle(rule)} on {device.Name} {iface.DisplayName}";
                    var message = RenderMessage(rule, device, iface, value, rule.Threshold, sample.Key);

                    // The breach state is kept once the limits are met, so each further breaching
                    // sample goes straight to updating the open alert.
                    await RaiseOrUpdateAsync(alerts, uow, existing, rule, device, iface, fingerprint,
                        title, message, value, rule.Threshold, sample.Key, ct);
                }
                else if (existing is not null && rule.AutoResolve)
                {
                    // ClearThreshold adds hysteresis. Example: with GreaterThan, Threshold 90 and
                    // ClearThreshold 80, a value of 85 neither breaches nor clears and the alert
                    // stays open, while 75 clears it. Without a ClearThreshold, any sample that
                    // doesn't breach clears.
                    var cleared = !rule.ClearThreshold.HasValue ||
                        !Compare(rule.Operator, value, rule.ClearThreshold, rule.SecondaryThreshold);
                    // When the value does not clear, nothing changes here, the breach state
                    // included.
                    if (cleared)
                    {
                        // Dropping the breach state means a new breach must meet
                        // ConsecutiveBreaches and SustainedForSeconds again.
                        _breaches.TryRemove(fingerprint, out _);
                        existing.CurrentValue = value;
                        // Clear-after hold. With ClearAfterSeconds 300 and the last breach 120 s
                        // ago, the alert only records the current value and stays open. A clearing
                        // sample after the 300 s resolves it.
                        if (rule.ClearAfterSeconds > 0 &&
                            (now - existing.LastOccurredUtc).TotalSeconds < rule.ClearAfterSeconds)
                        {
                            alerts.Update(existing);
                            await uow.SaveChangesAsync(ct);
                        }
                        else
                        {
                            await ResolveAsync(alerts, uow, existing, device, ct);
                        }
                    }
                }
                else
                {
                    // Reached when there is no open alert or AutoResolve is off. A sample that
                    // doesn't breach still resets the consecutive count and the sustained timer.
                    _breaches.TryRemove(fingerprint, out _);
                }
            }
        }
    }

    // ==================================================================== device status

    public async Task EvaluateDeviceStatusAsync(Device device, DeviceStatus previous, DeviceStatus current,
        string? reason, CancellationToken ct = default)
    {
        // Status changes only affect Unreachable rules and the dependency markings. The previous
        // status is used only to decide whether this is a recovery.
        await EnsureLoadedAsync(ct);
        using var scope = _scopeFactory!.CreateScope();
        var alerts = scope.ServiceProvider.GetRequiredService<IAlertRepository>();
        var devices = scope.ServiceProvider.GetRequiredService<IDeviceRepository>();
        var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
        var now = DateTime.UtcNow;

        // Nothing checks that previous differs from current. A call reporting Down to Down still
        // counts as going down, which adds an occurrence to the open alert and records another
        // flap transition.
        var wentDown = current == DeviceStatus.Down;
        // Only a recovery from Down, DependencyDown or Unknown (where ClearDependentsAsync leaves a
        // restored child) counts as coming up. Up to Warning neither resolves nor clears dependents.
        var cameUp = previous is DeviceStatus.Down or DeviceStatus.DependencyDown or DeviceStatus.Unknown
            && current is DeviceStatus.Up or DeviceStatus.Warning or DeviceStatus.Maintenance;

        foreach (var rule in _rules.Where(r => r.IsEnabled && r.ConditionType == AlertConditionType.Unreachable))
        {
            if (!RuleAppliesToDevice(rule, device) || !IsWithinActiveHours(rule, now))
            {
                continue;
            }
            // One fingerprint per rule and device, with no interface or key, so repeated down
            // reports update the same open alert.
            var fingerprint = Fingerprint(rule.Id, device.Id, null, null);
            var existing = await alerts.FindOpenByFingerprintAsync(fingerprint, ct);

            if (wentDown)
            {
                // The transition is recorded before raising, so IsFlapping counts the very report
                // being raised when it creates a new alert.
                RecordTransition(fingerprint);
                var title = $"{device.Name} is unreachable";
                // With no value passed, the reason text fills {extra}, and also {metric} and
                // {value}, in the message template.
                var message = RenderMessage(rule, device, null, null, null, reason);
                await RaiseOrUpdateAsync(alerts, uow, existing, rule, device, null, fingerprint,
                    title, message, null, null, null, ct);
            }
            else if (cameUp && existing is not null && rule.AutoResolve)
            {
                // Resolving needs an open alert and AutoResolve. A recovery reported while the
                // rule is outside its active hours is skipped by the earlier check, and the alert
                // stays open.
                await ResolveAsync(alerts, uow, existing, device, ct);
            }
        }

        // ---- Downstream suppression: mark dependents while a parent is down,
        // ---- and restore them once the parent recovers.
        if (_settings!.GetBool("Alerting.DependencySuppression", true))
        {
            // The setting defaults to true. With it off, dependents are neither marked nor
            // restored.
            if (wentDown)
            {
                // Walks _dependencies recursively from this device. Each level saves through the
                // unit of work.
                await MarkDependentsAsync(devices, uow, device.Id, now, ct);
            }
            else if (cameUp)
            {
                await ClearDependentsAsync(devices, uow, device.Id, ct);
            }
        }
    }

    // ==================================================================== interface status

    public async Task EvaluateInterfaceStatusAsync(Device device, NetworkInterface iface,
        InterfaceOperStatus previous, InterfaceOperStatus current, CancellationToken ct = default)
    {
        // Interfaces that aren't monitored, or have alerts suppressed, return before any scope
        // opens, so their open alerts are also left untouched.
        await EnsureLoadedAsync(ct);
        if (!iface.IsMonitored || iface.AreAlertsSuppressed)
        {
            return;
        }
        using var scope = _scopeFactory!.CreateScope();
        var alerts = scope.ServiceProvider.GetRequiredService<IAlertRepository>();
        var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();

        // Only StateChange rules on the IfOperStatus metric apply.
        foreach (var rule in _rules.Where(r => r.IsEnabled && r.ConditionType == AlertConditionType.StateChange &&
                     r.MetricKind == MetricKind.IfOperStatus))
        {
            if (!RuleAppliesToDevice(rule, device) || !RuleAppliesToInterface(rule, iface) ||
                !IsWithinActiveHours(rule, DateTime.UtcNow))
            {
                continue;
            }
            var fingerprint = Fingerprint(rule.Id, device.Id, iface.Id, null);
            var existing = await alerts.FindOpenByFingerprintAsync(fingerprint, ct);

            // A null StateFrom or StateTo matches any status; otherwise the stored integer must
            // equal the enum's numeric value. Example: StateTo set to Down's value with StateFrom
            // null matches any change into Down.
            var matchesTransition =
                (rule.StateFrom is null || rule.StateFrom == (int)previous) &&
                (rule.StateTo is null || rule.StateTo == (int)current);

            // Raising needs a matching transition, a new status of Down or LowerLayerDown, and the
            // interface administratively Up. An administratively down interface raises nothing.
            if (matchesTransition && current is InterfaceOperStatus.Down or InterfaceOperStatus.LowerLayerDown
                && iface.AdminStatus == InterfaceAdminStatus.Up)
            {
                RecordTransition(fingerprint);
                var title = $"{iface.DisplayName} on {device.Name} is down";
                // The numeric status becomes the alert value.
                var message = RenderMessage(rule, device, iface, (int)current, null, null);
                await RaiseOrUpdateAsync(alerts, uow, existing, rule, device, iface, fingerprint,
                    title, message, (int)current, null, null, ct);
            }
            else if (current == InterfaceOperStatus.Up && existing is not null && rule.AutoResolve)
            {
                // Resolving on Up ignores StateFrom and StateTo, so any rule with an open alert
                // for this interface resolves it.
                await ResolveAsync(alerts, uow, existing, device, ct);
            }
        }
    }

    // ==================================================================== syslog

    public async Task EvaluateSyslogAsync(SyslogEntry entry, CancellationToken ct = default)
    {
        // LogPattern rules are filtered, active hours included, before any scope opens. With none
        // left, nothing else runs.
        await EnsureLoadedAsync(ct);
        var rules = _rules.Where(r => r.IsEnabled && r.ConditionType == AlertConditionType.LogPattern &&
            IsWithinActiveHours(r, DateTime.UtcNow)).ToList();
        if (rules.Count == 0)
        {
            return;
        }
        using var scope = _scopeFactory!.CreateScope();
        var alerts = scope.ServiceProvider.GetRequiredService<IAlertRepository>();
        var devices = scope.ServiceProvider.GetRequiredService<IDeviceRepository>();
        var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
        // An entry without a DeviceId, or whose device isn't found, is treated as coming from an
        // unknown source.
        var device = entry.DeviceId is { } did ? await devices.GetByIdAsync(did, ct) : null;

        foreach (var rule in rules)
        {
            // Messages from unknown sources only match rules whose scope is Global.
            if ((device is not null && !RuleAppliesToDevice(rule, device)) ||
                (device is null && rule.Scope != AlertRuleScope.Global))
            {
                continue;
            }
            // An entry whose severity value is larger than the rule's minimum is skipped. In
            // syslog numbering 0 is the most severe, so a minimum of 4 keeps levels 0 to 4.
            if (rule.MinimumLogSeverity is { } min && entry.Severity > min)
            {
                continue;
            }
            // An empty pattern or ".*" matches without running a regex. Otherwise either the
            // parsed message or the raw message may match, and a bad pattern or a timeout counts
            // as no match.
            if (!string.IsNullOrEmpty(rule.LogPattern) && rule.LogPattern != ".*" &&
                !SafeRegex(rule.LogPattern, entry.Message) && !SafeRegex(rule.LogPattern, entry.RawMessage ?? string.Empty))
            {
                continue;
            }

            // Device id 0 stands for an unknown source. The key is the mnemonic or, without one, a
            // hash of the message's first 80 characters, so messages sharing a mnemonic or an
            // opening fold into one open alert.
            var fingerprint = Fingerprint(rule.Id, device?.Id ?? 0, null, entry.Mnemonic ?? Hash(entry.Message.Length > 80 ? entry.Message[..80] : entry.Message));
            var existing = await alerts.FindOpenByFingerprintAsync(fingerprint, ct);
            var title = $"{RuleTitle(rule)}: {device?.Name ?? entry.SourceIp}";
            var message = RenderMessage(rule, device, null, null, null, entry.Message);

            // The source address and syslog fields go into DetailsJson. The source IP replaces the
            // device's address on a new alert.
            var alert = await RaiseOrUpdateAsync(alerts, uow, existing, rule, device, null, fingerprint,
                title, message, null, null, entry.Mnemonic, ct,
                extraDetails: $"{{\"sourceIp\":\"{entry.SourceIp}\",\"severity\":\"{entry.Severity}\",\"facility\":\"{entry.Facility}\",\"syslogId\":{entry.Id}}}",
                ipOverride: entry.SourceIp);

            // Tag the syslog entry with the alert id.
            if (alert is not null)
            {
                // Only the in-memory entry gets the alert id; this method doesn't save it.
                entry.AlertId = alert.Id;
            }
        }
    }

    // ==================================================================== SNMP trap

    public async Task EvaluateTrapAsync(TrapEntry entry, CancellationToken ct = default)
    {
        // Traps without an OID return before any scope opens.
        await EnsureLoadedAsync(ct);
        var rules = _rules.Where(r => r.IsEnabled && r.ConditionType == AlertConditionType.TrapReceived &&
            IsWithinActiveHours(r, DateTime.UtcNow)).ToList();
        if (rules.Count == 0 || string.IsNullOrEmpty(entry.TrapOid))
        {
            return;
        }
        using var scope = _scopeFactory!.CreateScope();
        var alerts = scope.ServiceProvider.GetRequiredService<IAlertRepository>();
        var devices = scope.ServiceProvider.GetRequiredService<IDeviceRepository>();
        var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
        var device = entry.DeviceId is { } did ? await devices.GetByIdAsync(did, ct) : null;

        foreach (var rule in rules)
        {
            // A prefix-style check: a rule OID catches every trap OID under it. As with syslog,
            // traps from unknown sources only match rules whose scope is Global.
            if (string.IsNullOrEmpty(rule.TrapOid) || !OidHelper.IsUnder(entry.TrapOid, rule.TrapOid) ||
                (device is not null && !RuleAppliesToDevice(rule, device)) ||
                (device is null && rule.Scope != AlertRuleScope.Global))
            {
                continue;
            }

            // Keyed by the full trap OID, so different traps under one rule OID keep separate open
            // alerts.
            var fingerprint = Fingerprint(rule.Id, device?.Id ?? 0, null, entry.TrapOid);
            var existing = await alerts.FindOpenByFingerprintAsync(fingerprint, ct);
            // A TrapName, when present, replaces the rule name in the title.
            var title = $"{entry.TrapName ?? RuleTitle(rule)} from {device?.Name ?? entry.SourceIp}";
            var message = RenderMessage(rule, device, null, null, null, entry.Summary);

            // The trap's varbind JSON is stored as the alert details.
            var alert = await RaiseOrUpdateAsync(alerts, uow, existing, rule, device, null, fingerprint,
                title, message, null, null, entry.TrapOid, ct,
                extraDetails: entry.VarBindsJson, ipOverride: entry.SourceIp);

            if (alert is not null)
            {
                entry.AlertId = alert.Id;
            }
        }
    }

    // ==================================================================== config change

    public async Task EvaluateConfigChangeAsync(Device device, ConfigBackup backup, CancellationToken ct = default)
    {
        await EnsureLoadedAsync(ct);
        // Backups without changes raise nothing.
        if (!backup.HasChanges)
        {
            return;
        }
        using var scope = _scopeFactory!.CreateScope();
        var alerts = scope.ServiceProvider.GetRequiredService<IAlertRepository>();
        var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();

        foreach (var rule in _rules.Where(r => r.IsEnabled && r.ConditionType == AlertConditionType.ConfigurationChanged))
        {
            if (!RuleAppliesToDevice(rule, device) || !IsWithinActiveHours(rule, DateTime.UtcNow))
            {
                continue;
            }
            // The backup id in the fingerprint makes each changed backup a distinct condition.
            var fingerprint = Fingerprint(rule.Id, device.Id, null, backup.Id.ToString());
            var title = $"Configuration changed on {device.Name}";
            var message = RenderMessage(rule, device, null, backup.LinesAdded + backup.LinesRemoved,
                null, backup.ChangeSummary);

            // existing is passed as null with no lookup, so every changed backup creates a new
            // alert. Its value is the total of changed lines; for example, 12 added and 3 removed
            // gives 15.
            var alert = await RaiseOrUpdateAsync(alerts, uow, null, rule, device, null, fingerprint,
                title, message, backup.LinesAdded + backup.LinesRemoved, null, null, ct,
                extraDetails: $"{{\"backupId\":{backup.Id},\"added\":{backup.LinesAdded},\"removed\":{backup.LinesRemoved}}}");

            if (alert is not null)
            {
                backup.AlertId = alert.Id;
            }
        }
    }

    // ==================================================================== housekeeping sweep

    /// <summary>
    /// Periodic sweep: escalate aged alerts, re-send repeat notifications, flush flap-damping histories.
    /// </summary>
    public async Task RunHousekeepingAsync(CancellationToken ct = default)
    {
        // Runs over every open alert first, then the NoData and FlowThreshold rules, then trims
        // flap state. Each alert is saved as soon as its own changes are done.
        await EnsureLoadedAsync(ct);
        using var scope = _scopeFactory!.CreateScope();
        var alerts = scope.ServiceProvider.GetRequiredService<IAlertRepository>();
        var devices = scope.ServiceProvider.GetRequiredService<IDeviceRepository>();
        var metrics = scope.ServiceProvider.GetRequiredService<IMetricRepository>();
        var flows = scope.ServiceProvider.GetRequiredService<IFlowRepository>();
        var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
        var now = DateTime.UtcNow;

        var open = await alerts.ListOpenAsync(null, ct);
        // Only enabled rules are indexed. Alerts of a disabled or unknown rule therefore skip
        // escalation, repeats and clear-after, but can still be re-activated below.
        var rulesById = _rules.Where(r => r.IsEnabled).ToDictionary(r => r.Id);

        foreach (var alert in open)
        {
            var rule = alert.RuleId.HasValue && rulesById.TryGetValue(alert.RuleId.Value, out var r) ? r : null;
            // Each alert is loaded again by id, and the listed one supplies only its id and rule
            // id. An alert gone in between is skipped.
            var full = await alerts.GetAsync(alert.Id, ct);
            if (full is null)
            {
                continue;
            }
            var changed = false;

            // ---- Escalation
            if (rule is not null && rule.EscalateAfterSeconds > 0 && rule.EscalationSeverity.HasValue &&
                full.State == AlertState.Active && full.Severity < rule.EscalationSeverity.Value &&
                (now - full.RaisedUtc).TotalSeconds >= rule.EscalateAfterSeconds)
            {
                // Escalation only raises severity on an Active alert, so acknowledged ones are
                // left alone. It relies on the severity enum's order, and the raised severity
                // stops it repeating. Example: EscalateAfterSeconds 1800 fires on the first sweep
                // at least 30 minutes after RaisedUtc.
                full.Severity = rule.EscalationSeverity.Value;
                // Whole hours and minutes, so 90000 s (25 h) prints as "25:00".
                full.Message += $" Escalated after {rule.EscalateAfterSeconds / 3600:00}:{rule.EscalateAfterSeconds % 3600 / 60:00} without acknowledgement.";
                changed = true;
                // The escalation dispatch doesn't change NotificationsSent or LastNotifiedUtc.
                await _notifications!.DispatchAsync(NotificationTrigger.AlertEscalated, full, full.Device, ct);
            }

            // ---- Repeat notifications
            if (rule is not null && rule.RenotifyIntervalSeconds > 0 && full.State == AlertState.Active &&
                full.LastNotifiedUtc is { } lastNotified &&
                (now - lastNotified).TotalSeconds >= rule.RenotifyIntervalSeconds)
            {
                // Repeats need an earlier notification time, so an alert never notified, such as
                // one raised suppressed and not yet re-activated, doesn't repeat. Example:
                // RenotifyIntervalSeconds 3600 resends once an hour.
                await _notifications!.DispatchAsync(NotificationTrigger.AlertRaised, full, full.Device, ct);
                full.LastNotifiedUtc = now;
                full.NotificationsSent++;
                changed = true;
            }

            // ---- Clear-after for event-driven alerts that never report a clear condition.
            if (rule is not null && rule.ClearAfterSeconds > 0 &&
                rule.ConditionType is AlertConditionType.Anomaly or AlertConditionType.LogPattern or AlertConditionType.TrapReceived &&
                (now - full.LastOccurredUtc).TotalSeconds >= rule.ClearAfterSeconds)
            {
                // Example: with ClearAfterSeconds 900, a trap alert with no new occurrence for 15
                // minutes resolves. ResolveAsync saves this same alert, so an escalation or repeat
                // made above is stored with it, and continue skips the suppression and save steps.
                await ResolveAsync(alerts, uow, full, full.Device, ct);
                continue;
            }

            // ---- Suppressed alerts regain notifications once their suppression condition clears.
            if (full.State == AlertState.Suppressed)
            {
                // Other reasons count as cleared and are re-activated on the next sweep.
                var stillSuppressed = full.SuppressionReason switch
                {
                    SuppressionReason.InstanceNotEnabled =>
                        full.Device is not null && IsInstanceSuppressed(full.Device),
                    SuppressionReason.MaintenanceWindow =>
                        full.DeviceId is { } did && FindMaintenanceWindow(did, full.Device, now) is not null,
                    SuppressionReason.FlapDamping =>
                        _flaps.TryGetValue(full.Fingerprint, out var fs) && fs.SuppressedUntilUtc > now,
                    SuppressionReason.DependencyDown =>
                        full.Device?.Status == DeviceStatus.DependencyDown,
                    _ => false
                };
                // Re-activation notifies as a fresh raise, and the changed flag saves the alert
                // below.
                if (!stillSuppressed)
                {
                    full.State = AlertState.Active;
                    full.SuppressionReason = SuppressionReason.None;
                    changed = true;
                    await NotifyRaisedAsync(full, full.Device, ct);
                }
            }

            // Only alerts that changed are written, with one save per alert.
            if (changed)
            {
                alerts.Update(full);
                await uow.SaveChangesAsync(ct);
            }
        }

        // ---- No-data watchdog: enabled metric rules that have gone quiet.
        foreach (var rule in _rules.Where(r => r.IsEnabled && r.ConditionType == AlertConditionType.NoData &&
                     IsWithinActiveHours(r, now)))
        {
            // The monitored device list is fetched again for each NoData rule.
            var allDevices = await devices.ListMonitoredAsync(ct);
            // Only SNMP-enabled devices are watched.
            var targets = allDevices.Where(d => RuleAppliesToDevice(rule, d) && d.IsSnmpEnabled);
            foreach (var device in targets)
            {
                var latest = await metrics.LatestAsync(device.Id, rule.MetricKind, null,
                    string.IsNullOrEmpty(rule.MetricKey) ? null : rule.MetricKey, ct);
                var fingerprint = Fingerprint(rule.Id, device.Id, null, rule.MetricKey);
                var existing = await alerts.FindOpenByFingerprintAsync(fingerprint, ct);
                // Stale means no sample at all, or one older than NoDataAfterSeconds. Example: a
                // limit of 600 with the last sample 900 s old is stale.
                var stale = latest is null || (now - latest.TimestampUtc).TotalSeconds > rule.NoDataAfterSeconds;
                // Devices that are Down, or were never polled, raise nothing. In that case an open
                // no-data alert is not resolved either.
                if (stale && device.Status != DeviceStatus.Down && device.LastPolledUtc is not null)
                {
                    var title = $"No {rule.MetricKind} data from {device.Name}";
                    var message = RenderMessage(rule, device, null, null, rule.NoDataAfterSeconds, null);
                    await RaiseOrUpdateAsync(alerts, uow, existing, rule, device, null, fingerprint,
                        title, message, null, rule.NoDataAfterSeconds, rule.MetricKey, ct);
                }
                else if (!stale && existing is not null && rule.AutoResolve)
                {
                    await ResolveAsync(alerts, uow, existing, device, ct);
                }
            }
        }

        // ---- Flow threshold: each flow source's rate over the last pass, in the unit the rule's
        // ---- metric names (bits, bytes or packets per second); other metrics have no flow rate.
        var seconds = _settings!.GetInt("Alerting.HousekeepingIntervalSeconds", 60);
        // The housekeeping interval setting, default 60 s, is both the look-back period and the
        // divisor for every flow rule.
        foreach (var rule in _rules.Where(r => r.IsEnabled && r.ConditionType == AlertConditionType.FlowThreshold &&
                     IsWithinActiveHours(r, now)))
        {
            // Picks the flow counter from the suffix of the metric kind's name. A kind ending in
            // none of the three gives null, and the rule is skipped.
            Func<FlowAggregate, double>? amount = rule.MetricKind.ToString() switch
            {
                var k when k.EndsWith("BitsPerSecond") => a => a.Bytes * 8.0,
                var k when k.EndsWith("BytesPerSecond") => a => a.Bytes,
                var k when k.EndsWith("PacketsPerSecond") => a => a.Packets,
                _ => null
            };
            if (amount is null)
            {
                continue;
            }
            // Flow sources are devices with flow enabled that aren't deleted, fetched again for
            // each rule.
            var sources = await devices.FindAsync(d => d.IsFlowSourceEnabled && !d.IsDeleted, ct);
            foreach (var device in sources.Where(d => RuleAppliesToDevice(rule, d)))
            {
                // Aggregates are grouped by protocol, up to 256 groups, and summed. Example:
                // 75,000,000 bytes in 60 s for a bits-per-second rule gives 75,000,000 × 8 / 60 =
                // 10,000,000.
                var groups = await flows.TopByFieldAsync(new FlowQuery { DeviceId = device.Id, FromUtc = now.AddSeconds(-seconds) },
                    FlowGroupField.Protocol, 256, ct);
                var rate = groups.Sum(amount) / seconds;
                var fingerprint = Fingerprint(rule.Id, device.Id, null, rule.MetricKey);
                var existing = await alerts.FindOpenByFingerprintAsync(fingerprint, ct);
                // Compare returns false for a null Threshold, so such a rule never raises.
                if (Compare(rule.Operator, rate, rule.Threshold, rule.SecondaryThreshold))
                {
                    var message = RenderMessage(rule, device, null, rate, rule.Threshold, null);
                    await RaiseOrUpdateAsync(alerts, uow, existing, rule, device, null, fingerprint,
                        $"{RuleTitle(rule)} on {device.Name}", message, rate, rule.Threshold, rule.MetricKey, ct);
                }
                else if (existing is not null && rule.AutoResolve &&
                         !Compare(rule.Operator, rate, rule.ClearThreshold, rule.SecondaryThreshold))
                {
                    // Without a ClearThreshold, Compare returns false, so any rate that doesn't
                    // breach resolves. With one, the rate must also fail the clear comparison.
                    await ResolveAsync(alerts, uow, existing, device, ct);
                }
            }
        }

        // ---- Drop flap histories that have been idle and unsuppressed for over an hour.
        foreach (var kv in _flaps.Where(kv =>
                     kv.Value.SuppressedUntilUtc < now.AddHours(-1) &&
                     kv.Value.Transitions.All(t => t < now.AddHours(-1))).ToList())
        {
            // A removed entry starts again from empty on the next RecordTransition for that
            // fingerprint.
            _flaps.TryRemove(kv.Key, out _);
        }
    }

    // ==================================================================== user actions

    public async Task<Result> AcknowledgeAsync(long alertId, string? note, CancellationToken ct = default)
    {
        // Acknowledging works from any state except Resolved and Closed, Suppressed included.
        // Re-acknowledging overwrites the earlier user, time and note.
        using var scope = _scopeFactory!.CreateScope();
        var alerts = scope.ServiceProvider.GetRequiredService<IAlertRepository>();
        var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
        var audit = scope.ServiceProvider.GetRequiredService<IAuditService>();
        var currentUser = scope.ServiceProvider.GetRequiredService<ICurrentUser>();

        var alert = await alerts.GetAsync(alertId, ct);
        if (alert is null)
        {
            return Result.NotFound("Alert");
        }
        if (alert.State is AlertState.Resolved or AlertState.Closed)
        {
            return Result.Failure("Alert is already closed.");
        }
        alert.State = AlertState.Acknowledged;
        alert.AcknowledgedUtc = DateTime.UtcNow;
        alert.AcknowledgedByUserId = currentUser.UserId;
        alert.AcknowledgedByUsername = currentUser.Username;
        alert.AcknowledgementNote = note;
        alerts.Update(alert);
        await uow.SaveChangesAsync(ct);

        // The event, audit entry and acknowledgement notification follow the save, so they happen
        // only once the change is stored.
        _events!.Publish(new AlertAcknowledgedEvent(alert.Id, alert.DeviceId, currentUser.Username));
        await audit.RecordAsync(AuditAction.AcknowledgeAlert, $"Acknowledged alert '{alert.Title}'", "Alert",
            alert.Id.ToString(), alert.Title, ct: ct);
        await _notifications!.DispatchAsync(NotificationTrigger.AlertAcknowledged, alert, alert.Device, ct);
        return Result.Success();
    }

    /// <summary>
    /// Closing works from any state, an already resolved alert included. It sends no notification,
    /// only the resolved event and an audit entry.
    /// </summary>
    public async Task<Result> CloseAsync(long alertId, string? note, CancellationToken ct = default)
    {
        using var scope = _scopeFactory!.CreateScope();
        var alerts = scope.ServiceProvider.GetRequiredService<IAlertRepository>();
        var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
        var audit = scope.ServiceProvider.GetRequiredService<IAuditService>();
        var currentUser = scope.ServiceProvider.GetRequiredService<ICurrentUser>();

        var alert = await alerts.GetAsync(alertId, ct);
        if (alert is null)
        {
            return Result.NotFound("Alert");
        }
        alert.State = AlertState.Closed;
        alert.ResolvedUtc = DateTime.UtcNow;
        // A null note keeps the earlier note. The acknowledger is set to the closing user only
        // when nobody acknowledged before.
        alert.AcknowledgementNote = note ?? alert.AcknowledgementNote;
        alert.AcknowledgedByUsername ??= currentUser.Username;
        alerts.Update(alert);
        await uow.SaveChangesAsync(ct);
        // Dropping the breach state after the save means the next breach of this condition counts
        // from zero.
        _breaches.TryRemove(alert.Fingerprint, out _);

        _events!.Publish(new AlertResolvedEvent(alert.Id, alert.DeviceId, alert.Title));
        await audit.RecordAsync(AuditAction.CloseAlert, $"Closed alert '{alert.Title}'", "Alert", alert.Id.ToString(), alert.Title, ct: ct);
        return Result.Success();
    }

    public async Task<Result> UnacknowledgeAsync(long alertId, CancellationToken ct = default)
    {
        // Only an Acknowledged alert goes back to Active. The acknowledgement note is kept, and no
        // event or notification is sent.
        using var scope = _scopeFactory!.CreateScope();
        var alerts = scope.ServiceProvider.GetRequiredService<IAlertRepository>();
        var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();

        var alert = await alerts.GetAsync(alertId, ct);
        if (alert is null)
        {
            return Result.NotFound("Alert");
        }
        if (alert.State != AlertState.Acknowledged)
        {
            return Result.Failure("Alert is not acknowledged.");
        }
        alert.State = AlertState.Active;
        alert.AcknowledgedUtc = null;
        alert.AcknowledgedByUserId = null;
        alert.AcknowledgedByUsername = null;
        alerts.Update(alert);
        await uow.SaveChangesAsync(ct);
        return Result.Success();
    }

    public async Task ReloadRulesAsync(CancellationToken ct = default)
    {
        // Forces a reload now instead of waiting out the five-minute cache age. A failing load is
        // logged by EnsureLoadedAsync, not thrown.
        _loadedUtc = DateTime.MinValue;
        await EnsureLoadedAsync(ct);
    }

    // ====================================================================== internals

    private async Task<Alert> RaiseOrUpdateAsync(IAlertRepository alerts, IUnitOfWork uow, Alert? existing,
        AlertRule rule, Device? device, NetworkInterface? iface, string fingerprint, string title, string message,
        double? value, double? threshold, string? metricKey, CancellationToken ct,
        string? extraDetails = null, string? ipOverride = null)
    {
        // Returns the open alert it updated or the new alert it created. A repeat occurrence
        // doesn't re-run suppression and doesn't notify, and it leaves severity, state, title and
        // details as they were.
        var now = DateTime.UtcNow;

        if (existing is not null)
        {
            // Repeat occurrence updates the existing alert quietly.
            existing.OccurrenceCount++;
            existing.LastOccurredUtc = now;
            existing.CurrentValue = value;
            existing.Message = message;
            alerts.Update(existing);
            await uow.SaveChangesAsync(ct);
            return existing;
        }

        // Title and Message are cut to 256 and 4000 characters. TriggerValue keeps the first
        // value, while CurrentValue follows later occurrences.
        var alert = new Alert
        {
            Fingerprint = fingerprint,
            RuleId = rule.Id,
            DeviceId = device?.Id,
            InterfaceId = iface?.Id,
            DeviceName = device?.Name,
            IpAddress = ipOverride ?? device?.IpAddress,
            Severity = rule.Severity,
            State = AlertState.Active,
            ConditionType = rule.ConditionType,
            MetricKind = rule.MetricKind,
            MetricKey = metricKey,
            Title = title.Length > 256 ? title[..256] : title,
            Message = message.Length > 4000 ? message[..4000] : message,
            DetailsJson = extraDetails,
            TriggerValue = value,
            ThresholdValue = threshold,
            CurrentValue = value,
            RaisedUtc = now,
            LastOccurredUtc = now
        };

        // ---- Suppression layers (silent alerts, but still recorded)

        if (device is not null)
        {
            // The checks run in order: instance state, maintenance window, dependency, then flap
            // damping. Each runs only while the alert is still Active, so the first match sets the
            // reason.
            if (IsInstanceSuppressed(device))
            {
                alert.State = AlertState.Suppressed;
                alert.SuppressionReason = SuppressionReason.InstanceNotEnabled;
                alert.Message += " Suppressed because the monitoring instance is not enabled.";
            }
            if (alert.State == AlertState.Active)
            {
                // The matching window's id is stored on the alert. Housekeeping re-activates the
                // alert once no window covers the device.
                var window = FindMaintenanceWindow(device.Id, device, now);
                if (window is not null)
                {
                    alert.State = AlertState.Suppressed;
                    alert.SuppressionReason = SuppressionReason.MaintenanceWindow;
                    alert.MaintenanceWindowId = window.Id;
                }
                else
                {
                    // Downstream: parent device down means children matter less.
                    var downstreamEligible = device.Status == DeviceStatus.DependencyDown &&
                        rule.ConditionType is AlertConditionType.NoData or AlertConditionType.Unreachable;
                    // A device already marked DependencyDown suppresses NoData and Unreachable
                    // alerts directly. For an Unreachable alert on a device not yet marked, its
                    // direct enabled parents are checked through the repository.
                    if (!downstreamEligible && rule.ConditionType == AlertConditionType.Unreachable)
                    {
                        downstreamEligible = await IsUpstreamDownAsync(device.Id, ct);
                    }
                    if (downstreamEligible)
                    {
                        alert.State = AlertState.Suppressed;
                        alert.SuppressionReason = SuppressionReason.DependencyDown;
                        // Links the child alert to the first open Unreachable alert of an enabled
                        // parent, or to null.
                        alert.ParentAlertId = await FindParentAlertAsync(alerts, device.Id, ct);
                    }
                }
            }
        }

        // ---- Flap damping
        if (alert.State == AlertState.Active && rule.FlapDampingEnabled &&
            IsFlapping(fingerprint, rule, now))
        {
            // IsFlapping may start a suppression period as a side effect. New alerts under the
            // same fingerprint stay suppressed until that period ends.
            alert.State = AlertState.Suppressed;
            alert.SuppressionReason = SuppressionReason.FlapDamping;
            alert.Message += $" Flap damping active: {rule.FlapMaxTransitions}+ transitions within {rule.FlapWindowSeconds}s.";
        }

        // Saved first so the alert gets its id, which the reload and the event below use.
        await alerts.AddAsync(alert, ct);
        await uow.SaveChangesAsync(ct);
        // GetAsync fills this tracked alert's Rule from the stored row, whose chosen notification
        // rules the dispatcher reads and whose counters are saved with the alert below.
        await alerts.GetAsync(alert.Id, ct);
        // The cached rule and the tracked stored rule get the same time and count, so the cached
        // copy stays in step until the next reload.
        rule.LastTriggeredUtc = alert.Rule!.LastTriggeredUtc = now;
        rule.TriggerCount = ++alert.Rule.TriggerCount;

        // The raised event and the log line go out for suppressed alerts too; only Active alerts
        // are notified.
        _events!.Publish(new AlertRaisedEvent(alert.Id, alert.DeviceId, alert.Severity, alert.Title));
        _logger!.LogInformation("Alert {State}: [{Severity}] {Title}", alert.State, alert.Severity, alert.Title);

        if (alert.State == AlertState.Active)
        {
            await NotifyRaisedAsync(alert, device, ct);
        }
        // This second save stores the notification counters and rule counters set after the first
        // save.
        alerts.Update(alert);
        await uow.SaveChangesAsync(ct);
        return alert;
    }

    /// <summary>
    /// Sends the raised notification and counts it; the caller saves the alert.
    /// </summary>
    private async Task NotifyRaisedAsync(Alert alert, Device? device, CancellationToken ct)
    {
        await _notifications!.DispatchAsync(NotificationTrigger.AlertRaised, alert, device, ct);
        alert.NotificationsSent++;
        alert.LastNotifiedUtc = DateTime.UtcNow;
    }

    private async Task ResolveAsync(IAlertRepository alerts, IUnitOfWork uow, Alert alert, Device? device, CancellationToken ct)
    {
        // Read before the state changes, so a Suppressed alert resolves without a resolution
        // notification, and ResolutionNotified prevents a second one. The alert is saved before
        // the notification and again after it.
        var wasActive = alert.State is AlertState.Active or AlertState.Acknowledged;
        alert.State = AlertState.Resolved;
        alert.ResolvedUtc = DateTime.UtcNow;
        alerts.Update(alert);
        await uow.SaveChangesAsync(ct);
        // Breach state is removed after the save, so a new breach starts counting afresh.
        _breaches.TryRemove(alert.Fingerprint, out _);

        _events!.Publish(new AlertResolvedEvent(alert.Id, alert.DeviceId, alert.Title));
        _logger!.LogInformation("Alert resolved: {Title}", alert.Title);

        if (wasActive && !alert.ResolutionNotified)
        {
            await _notifications!.DispatchAsync(NotificationTrigger.AlertResolved, alert, device ?? alert.Device, ct);
            alert.ResolutionNotified = true;
            alerts.Update(alert);
            await uow.SaveChangesAsync(ct);
        }
    }

    /// <summary>
    /// Recursive over the dependency map built from enabled edges. Children already DependencyDown or
    /// Disabled are skipped and not descended into, which also stops a cycle once a member is
    /// marked.
    /// </summary>
    private async Task MarkDependentsAsync(IDeviceRepository devices, IUnitOfWork uow, int parentId, DateTime now, CancellationToken ct)
    {
        // A device with no dependents ends the walk at once.
        if (!_dependencies.TryGetValue(parentId, out var children))
        {
            return;
        }
        foreach (var childId in children)
        {
            var child = await devices.GetByIdAsync(childId, ct);
            // A Disabled or DependencyDown child ends this branch, and its own dependents aren't
            // visited.
            if (child is null || child.Status is DeviceStatus.Disabled or DeviceStatus.DependencyDown)
            {
                continue;
            }
            // Only children that are Down, or have at least one failed poll, are marked. A healthy
            // child isn't marked, but the walk still continues to its own dependents.
            if (child.Status == DeviceStatus.Down || child.ConsecutiveFailures > 0)
            {
                // PreviousStatus keeps the child's former status, and the status-changed event
                // carries both values with the reason text.
                child.PreviousStatus = child.Status;
                child.Status = DeviceStatus.DependencyDown;   // reachability lost via the parent
                child.StatusChangedUtc = now;
                devices.Update(child);
                _events!.Publish(new DeviceStatusChangedEvent(child.Id, child.Name, child.IpAddress,
                    child.PreviousStatus, child.Status, "Upstream device down"));
            }
            await MarkDependentsAsync(devices, uow, childId, now, ct);
        }
        // Saves after each device's children, so every level of the recursion saves once.
        await uow.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Reverses MarkDependentsAsync for children still in DependencyDown. Unlike marking, it
    /// publishes no status event and doesn't set StatusChangedUtc.
    /// </summary>
    private async Task ClearDependentsAsync(IDeviceRepository devices, IUnitOfWork uow, int parentId, CancellationToken ct)
    {
        if (!_dependencies.TryGetValue(parentId, out var children))
        {
            return;
        }
        foreach (var childId in children)
        {
            var child = await devices.GetByIdAsync(childId, ct);
            if (child is not null && child.Status == DeviceStatus.DependencyDown)
            {
                child.PreviousStatus = child.Status;
                // Restored children go to Unknown with failures reset. Recursion follows only
                // children that were DependencyDown.
                child.Status = DeviceStatus.Unknown;
                // Unknown is one of the statuses EvaluateDeviceStatusAsync accepts as a recovery
                // source, so a later Up report for the child can resolve its Unreachable alert.
                child.ConsecutiveFailures = 0;
                devices.Update(child);
                // Child's own alerts will auto-resolve on its next successful poll.
                await ClearDependentsAsync(devices, uow, childId, ct);
            }
        }
        await uow.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Checks only direct enabled parents, in a separate scope. A parent counts as down when Down
    /// or DependencyDown, so a device two levels below a failed one is caught through its marked
    /// parent.
    /// </summary>
    private async Task<bool> IsUpstreamDownAsync(int deviceId, CancellationToken ct)
    {
        using var scope = _scopeFactory!.CreateScope();
        var deviceRepo = scope.ServiceProvider.GetRequiredService<IDeviceRepository>();
        var device = await deviceRepo.GetWithDetailsAsync(deviceId, ct);
        if (device is null)
        {
            return false;
        }
        foreach (var dep in device.Dependencies.Where(d => d.IsEnabled))
        {
            // Uses the loaded navigation when present, otherwise loads the parent by id.
            var parent = dep.DependsOnDevice ?? await deviceRepo.GetByIdAsync(dep.DependsOnDeviceId, ct);
            if (parent?.Status == DeviceStatus.Down || parent?.Status == DeviceStatus.DependencyDown)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Takes the first enabled dependency whose device has an open Unreachable alert, in the order
    /// the dependencies were loaded. Other open alerts on the parent don't count.
    /// </summary>
    private async Task<long?> FindParentAlertAsync(IAlertRepository alerts, int deviceId, CancellationToken ct)
    {
        using var scope = _scopeFactory!.CreateScope();
        var deviceRepo = scope.ServiceProvider.GetRequiredService<IDeviceRepository>();
        var device = await deviceRepo.GetWithDetailsAsync(deviceId, ct);
        if (device is null)
        {
            return null;
        }
        foreach (var dep in device.Dependencies.Where(d => d.IsEnabled))
        {
            var open = await alerts.ListOpenAsync(dep.DependsOnDeviceId, ct);
            var parentAlert = open.FirstOrDefault(a => a.ConditionType == AlertConditionType.Unreachable);
            if (parentAlert is not null)
            {
                return parentAlert.Id;
            }
        }
        return null;
    }

    /// <summary>True when the device's monitoring instance is paused or disabled (cached instance states).</summary>
    private bool IsInstanceSuppressed(Device device) =>
        _instanceStates.TryGetValue(device.InstanceId, out var state) && state != InstanceState.Enabled;

    /// <summary>Returns the covering maintenance window, if any, honouring site/tag context.</summary>
    private MaintenanceWindow? FindMaintenanceWindow(int deviceId, Device? device, DateTime now)
    {
        // The first active window that covers the device wins. Coverage is checked as all devices,
        // an explicit device link, the same site ignoring case, then a shared tag.
        foreach (var window in _windows)
        {
            if (!window.IsActiveNow(now))
            {
                continue;
            }
            if (window.AppliesToAllDevices)
            {
                return window;
            }
            if (window.Devices.Any(d => d.DeviceId == deviceId))
            {
                return window;
            }
            // Site and tag matching need the device. With only an id, just the first two checks
            // apply.
            if (device is not null)
            {
                if (!string.IsNullOrWhiteSpace(window.Site) &&
                    string.Equals(window.Site, device.Site, StringComparison.OrdinalIgnoreCase))
                {
                    return window;
                }
                if (!string.IsNullOrWhiteSpace(window.Tags))
                {
                    // Tags are a comma list trimmed per entry; for example, "core, dc1" becomes
                    // core and dc1. They are matched against the device's tags ignoring case.
                    var tags = window.Tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    if (device.TagList.Any(t => tags.Contains(t, StringComparer.OrdinalIgnoreCase)))
                    {
                        return window;
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Stores a UTC timestamp for each down transition of the fingerprint and keeps the newest 100.
    /// The lock guards the list because the state object is shared across threads.
    /// </summary>
    private void RecordTransition(string fingerprint)
    {
        var state = _flaps.GetOrAdd(fingerprint, _ => new FlapState());
        lock (state)
        {
            state.Transitions.Add(DateTime.UtcNow);
            if (state.Transitions.Count > 100)
            {
                // Example: with 101 entries, one is removed from the front, which is the oldest.
                state.Transitions.RemoveRange(0, state.Transitions.Count - 100);
            }
        }
    }

    /// <summary>
    /// A fingerprint with no recorded transitions never flaps, so flap damping only affects
    /// conditions that call RecordTransition.
    /// </summary>
    private bool IsFlapping(string fingerprint, AlertRule rule, DateTime now)
    {
        if (!_flaps.TryGetValue(fingerprint, out var state))
        {
            return false;
        }
        lock (state)
        {
            // An ongoing suppression period returns true without counting.
            if (state.SuppressedUntilUtc > now)
            {
                return true;
            }
            var windowStart = now.AddSeconds(-rule.FlapWindowSeconds);
            // Example: FlapWindowSeconds 300 and FlapMaxTransitions 5. Five transitions in the
            // last five minutes start suppression for FlapSuppressSeconds from now.
            var count = state.Transitions.Count(t => t >= windowStart);
            if (count >= rule.FlapMaxTransitions)
            {
                state.SuppressedUntilUtc = now.AddSeconds(rule.FlapSuppressSeconds);
                _logger?.LogInformation("Flap damping engaged for {Fingerprint}: {Count} transitions in {Window}s.",
                    fingerprint, count, rule.FlapWindowSeconds);
                return true;
            }
        }
        return false;
    }

    // ----------------------------------------------------------------- scoping helpers

    private static bool RuleAppliesToDevice(AlertRule rule, Device device)
    {
        // ExcludedDeviceIds is a comma list compared as text, so "4, 9" excludes device 9.
        // Exclusion wins over every scope.
        if (!string.IsNullOrWhiteSpace(rule.ExcludedDeviceIds) &&
            rule.ExcludedDeviceIds.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Contains(device.Id.ToString()))
        {
            return false;
        }

        // Unknown scope values match nothing. A Tag scope needs a non-blank tag and compares
        // ignoring case.
        return rule.Scope switch
        {
            AlertRuleScope.Global => true,
            AlertRuleScope.Device => rule.DeviceId == device.Id,
            AlertRuleScope.Interface => true, // narrowed by RuleAppliesToInterface elsewhere
            AlertRuleScope.DeviceCategory => rule.DeviceCategory == device.Category,
            AlertRuleScope.Vendor => rule.Vendor == device.Vendor,
            AlertRuleScope.Tag => !string.IsNullOrWhiteSpace(rule.Tag) &&
                                  device.TagList.Contains(rule.Tag, StringComparer.OrdinalIgnoreCase),
            AlertRuleScope.Template => rule.TemplateId == device.TemplateId,
            _ => false
        };
    }

    /// <summary>
    /// Only narrows. A rule without interface scope, the uplinks flag or a name pattern accepts
    /// every interface.
    /// </summary>
    private static bool RuleAppliesToInterface(AlertRule rule, NetworkInterface iface)
    {
        if (rule.Scope == AlertRuleScope.Interface && rule.InterfaceId != iface.Id)
        {
            return false;
        }
        if (rule.UplinksOnly && !iface.IsUplink)
        {
            return false;
        }
        // The pattern may match the name or the alias, ignoring case. An invalid pattern matches
        // neither, so the interface is rejected.
        if (!string.IsNullOrWhiteSpace(rule.InterfaceNamePattern) &&
            !SafeRegex(rule.InterfaceNamePattern, iface.Name) &&
            !SafeRegex(rule.InterfaceNamePattern, iface.Alias ?? string.Empty))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// The restriction applies only when it is enabled and both bounds are set. Days and times use
    /// the server's local time zone.
    /// </summary>
    private static bool IsWithinActiveHours(AlertRule rule, DateTime utcNow)
    {
        if (!rule.RestrictToActiveHours || rule.ActiveFrom is null || rule.ActiveTo is null)
        {
            return true;
        }
        var local = utcNow.ToLocalTime();
        // One bit per DayOfWeek, with Sunday as bit 0, so Monday to Friday is 0b0111110 = 62.
        if ((rule.ActiveDaysMask & (1 << (int)local.DayOfWeek)) == 0)
        {
            return false;
        }
        var now = local.TimeOfDay;
        // From before To is a same-day window with an exclusive end. Otherwise the window wraps
        // midnight; for example, 22:00 to 06:00 is active at 23:30 and at 05:59. Equal bounds take
        // the first branch and are never active.
        return rule.ActiveFrom <= rule.ActiveTo
            ? now >= rule.ActiveFrom && now < rule.ActiveTo
            : now >= rule.ActiveFrom || now < rule.ActiveTo;
    }

    /// <summary>
    /// A null threshold never matches. Equal and NotEqual allow a 0.0001 tolerance, so 5.00005
    /// equals 5. Between is inclusive at both ends, and both range operators fail without a
    /// secondary bound.
    /// </summary>
    private static bool Compare(ComparisonOperator op, double value, double? threshold, double? secondary)
    {
        if (threshold is null)
        {
            return false;
        }
        var t = threshold.Value;
        return op switch
        {
            ComparisonOperator.GreaterThan => value > t,
            ComparisonOperator.GreaterThanOrEqual => value >= t,
            ComparisonOperator.LessThan => value < t,
            ComparisonOperator.LessThanOrEqual => value <= t,
            ComparisonOperator.Equal => Math.Abs(value - t) < 0.0001,
            ComparisonOperator.NotEqual => Math.Abs(value - t) >= 0.0001,
            ComparisonOperator.Between => secondary is not null && value >= t && value <= secondary,
            ComparisonOperator.NotBetween => secondary is not null && (value < t || value > secondary),
            _ => false
        };
    }

    /// <summary>
    /// Fills the rule's template, or the default one, by plain text replacement. extra carries
    /// whatever context the caller has (sample key, reason, log text or change summary); it also
    /// fills {metric}, and fills {value} when no number is given.
    /// </summary>
    private static string RenderMessage(AlertRule rule, Device? device, NetworkInterface? iface,
        double? value, double? threshold, string? extra)
    {
        var template = string.IsNullOrWhiteSpace(rule.MessageTemplate)
            ? "{rule}: {device} {interface} {metric} value {value} threshold {threshold} {extra}"
            : rule.MessageTemplate;

        // Numbers print with up to two decimals, e.g. 12.5 and 3 print as "12.5" and "3". The
        // space fix replaces each pair of spaces once, so three blanks left by empty fields become
        // two.
        return template
            .Replace("{rule}", rule.Name)
            .Replace("{device}", device?.Name ?? "unknown")
            .Replace("{ip}", device?.IpAddress ?? string.Empty)
            .Replace("{interface}", iface?.DisplayName ?? string.Empty)
            .Replace("{metric}", extra ?? rule.MetricKind.ToString())
            .Replace("{value}", value is null ? extra ?? string.Empty : value.Value.ToString("0.##"))
            .Replace("{threshold}", threshold?.ToString("0.##") ?? string.Empty)
            .Replace("{severity}", rule.Severity.ToString())
            .Replace("{time}", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss 'UTC'"))
            .Replace("{extra}", extra ?? string.Empty)
            .Replace("  ", " ")
            .Trim();
    }

    /// <summary>
    /// The title prefix is simply the rule's name.
    /// </summary>
    private static string RuleTitle(AlertRule rule) => rule.Name;

    /// <summary>
    /// Example: rule 7, device 12, no interface and key "cpu" hash the text "7|12|-|cpu". A missing
    /// interface or key becomes "-".
    /// </summary>
    private static string Fingerprint(int ruleId, int deviceId, int? interfaceId, string? key) =>
        Hash($"{ruleId}|{deviceId}|{interfaceId?.ToString() ?? "-"}|{key ?? "-"}");

    /// <summary>
    /// Keeps the first 32 characters of the uppercase hex SHA-256, which is 16 of its 32 bytes.
    /// </summary>
    private static string Hash(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..32];

    /// <summary>
    /// Case-insensitive match with a 100 ms timeout. An invalid pattern or a timeout returns false
    /// instead of throwing.
    /// </summary>
    private static bool SafeRegex(string pattern, string input)
    {
        try
        {
            return Regex.IsMatch(input, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(100));
        }
        catch (Exception ex) when (ex is ArgumentException or RegexMatchTimeoutException)
        {
            return false;
        }
    }

    private async Task EnsureLoadedAsync(CancellationToken ct)
    {
        // Reloads when the snapshot is five minutes old or has been invalidated. The second check
        // under the lock lets waiting callers return once another caller has loaded.
        if (DateTime.UtcNow - _loadedUtc < TimeSpan.FromMinutes(5))
        {
            return;
        }
        await _loadLock.WaitAsync(ct);
        try
        {
            if (DateTime.UtcNow - _loadedUtc < TimeSpan.FromMinutes(5))
            {
                return;
            }
            using var scope = _scopeFactory!.CreateScope();
            var ruleRepo = scope.ServiceProvider.GetRequiredService<IRepository<AlertRule>>();
            var windows = scope.ServiceProvider.GetRequiredService<IRepository<MaintenanceWindow>>();
            var deps = scope.ServiceProvider.GetRequiredService<IRepository<DeviceDependency>>();

            // All rules are loaded, disabled ones too, ordered by ascending Priority; every use
            // filters on IsEnabled.
            var ruleList = await ruleRepo.ListAsync(ct);
            _rules = ruleList.OrderBy(r => r.Priority).ToList();

            // Only enabled windows are loaded. Their device links are read in one query and
            // attached to each window by id.
            var windowList = await windows.FindAsync(w => w.IsEnabled, ct);
            var windowDevices = await scope.ServiceProvider.GetRequiredService<Infrastructure.Data.NetMonDbContext>()
                .MaintenanceWindowDevices.ToListAsync(ct);
            foreach (var w in windowList)
            {
                w.Devices = windowDevices.Where(m => m.MaintenanceWindowId == w.Id).ToList();
            }
            _windows = windowList;

            var depList = await deps.FindAsync(d => d.IsEnabled, ct);
            // Grouped by parent. For example, devices 5 and 6 both depending on 1 give {1: [5,
            // 6]}.
            _dependencies = depList.GroupBy(d => d.DependsOnDeviceId)
                .ToDictionary(g => g.Key, g => g.Select(d => d.DeviceId).ToList());

            var instances = await scope.ServiceProvider.GetRequiredService<IRepository<MonitoringInstance>>().ListAsync(ct);
            _instanceStates = instances.ToDictionary(i => i.Id, i => i.State);

            // Set only after every snapshot is assigned. On an exception it keeps its old value,
            // so the next call tries again, and the failure is logged rather than thrown.
            _loadedUtc = DateTime.UtcNow;
            _logger?.LogDebug("Alert engine loaded {Rules} rules, {Windows} maintenance windows, {Deps} dependency edges.",
                _rules.Count, _windows.Count, depList.Count);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Could not load alert rules.");
        }
        finally
        {
            _loadLock.Release();
        }
    }

    /// <summary>
    /// Per-fingerprint breach count, plus the time of the first breach in the current run of
    /// breaches.
    /// </summary>
    private sealed class BreachState
    {
        public int Count;
        public DateTime? FirstUtc;
    }

    /// <summary>
    /// Per-fingerprint flap history. SuppressedUntilUtc starts at MinValue, which means no
    /// suppression.
    /// </summary>
    private sealed class FlapState
    {
        public List<DateTime> Transitions { get; } = [];
        public DateTime SuppressedUntilUtc { get; set; } = DateTime.MinValue;
    }
}
