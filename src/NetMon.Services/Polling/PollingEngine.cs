using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Core.Domain.ValueObjects;
using NetMon.Services.Polling.Collectors;

namespace NetMon.Services.Polling;

/// <summary>
/// Polls the monitored devices on their schedule and on demand. One singleton serves both: the
/// hosted loop and every <see cref="IPollingEngine"/> caller.
/// <para>
/// The schedule holds every monitored device whose instance polls
/// (<see cref="MonitoringInstance.IsPollingActive"/>: Enabled or Paused). A device's poll interval
/// is its own, else its instance's default, else Polling.DefaultIntervalSeconds; its ping interval
/// likewise (Polling.DefaultPingIntervalSeconds), and between two polls a due ping runs the ICMP
/// collector alone. The schedule is read at start and again after a DeviceChanged event, a settings
/// change or <see cref="RefreshScheduleAsync"/>.
/// </para>
/// <para>
/// A poll runs every collector that applies, lowest Order first, under Polling.PollTimeoutSeconds
/// for the whole run; at most Polling.MaxConcurrency scheduled polls run at once (read at start).
/// The interface inventory is refreshed every Polling.InterfaceInventoryIntervalSeconds and the
/// tables collected every Polling.TableCollectionIntervalSeconds (both on a device's first poll);
/// a forced run (fullInventory) does both. <see cref="CollectionPersister"/> stores the result.
/// </para>
/// </summary>
public sealed class PollingEngine : BackgroundService, IPollingEngine
{
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(1);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IReadOnlyList<IMetricCollector> _collectors;
    private readonly ISettingsProvider _settings;
    private readonly ICredentialResolver _credentials;
    private readonly ITemplateMatcher _templates;
    private readonly ILogger<PollingEngine> _logger;

    private readonly Lock _gate = new();
    private readonly Dictionary<int, ScheduleEntry> _schedule = new();
    private readonly ConcurrentDictionary<int, SemaphoreSlim> _deviceLocks = new();
    private readonly ConcurrentDictionary<Task, byte> _running = new();
    private SemaphoreSlim? _slots;
    private volatile bool _scheduleDirty = true;

    private volatile bool _isRunning;
    private int _maxConcurrency;
    private int _activePolls;
    private int _queueDepth;
    private long _totalPolls;
    private long _failedPolls;
    private double _totalPollMs;
    private DateTime? _lastCycleUtc;

    public PollingEngine(IServiceScopeFactory scopeFactory, IEnumerable<IMetricCollector> collectors, ISettingsProvider settings,
        ICredentialResolver credentials, ITemplateMatcher templates, IEventBus events, ILogger<PollingEngine> logger)
    {
        _scopeFactory = scopeFactory;
        _collectors = collectors.OrderBy(c => c.Order).ToList();
        _settings = settings;
        _credentials = credentials;
        _templates = templates;
        _logger = logger;
        events.Subscribe<DeviceChangedEvent>(_ => _scheduleDirty = true);
        settings.SettingChanged += (_, key) =>
        {
            if (key.StartsWith("Polling.", StringComparison.Ordinal)) _scheduleDirty = true;
        };
    }

    public Task<DeviceCollectionResult> PollNowAsync(int deviceId, bool fullInventory = false, CancellationToken ct = default) =>
        PollAsync(deviceId, fullInventory, pingOnly: false, ct);

    /// <summary>
    /// Rebuilds the schedule from the device and instance rows: new devices are due at once, a
    /// device keeps its next times unless its interval changed, and devices that no longer qualify
    /// drop out.
    /// </summary>
    public async Task RefreshScheduleAsync(CancellationToken ct = default)
    {
        _scheduleDirty = false;
        var options = PollingOptions.FromSettings(_settings);
        IReadOnlyList<Device> devices;
        Dictionary<int, MonitoringInstance> instances;
        using (var scope = _scopeFactory.CreateScope())
        {
            devices = await scope.ServiceProvider.GetRequiredService<IDeviceRepository>().ListMonitoredAsync(ct);
            instances = (await scope.ServiceProvider.GetRequiredService<IMonitoringInstanceRepository>().ListAsync(ct))
                .ToDictionary(i => i.Id);
        }

        var now = DateTime.UtcNow;
        lock (_gate)
        {
            var keep = new HashSet<int>();
            foreach (var device in devices)
            {
                instances.TryGetValue(device.InstanceId, out var instance);
                if (instance is { IsPollingActive: false })
                {
                    continue;
                }

                keep.Add(device.Id);
                var pollInterval = TimeSpan.FromSeconds(FirstSet(device.PollIntervalSeconds, instance?.DefaultPollIntervalSeconds,
                    options.DefaultIntervalSeconds));
                var pingInterval = device.IsIcmpEnabled
                    ? TimeSpan.FromSeconds(FirstSet(device.PingIntervalSeconds, instance?.DefaultPingIntervalSeconds,
                        options.DefaultPingIntervalSeconds))
                    : (TimeSpan?)null;

                if (!_schedule.TryGetValue(device.Id, out var entry))
                {
                    _schedule[device.Id] = new ScheduleEntry(device.Id)
                    {
                        PollInterval = pollInterval,
                        PingInterval = pingInterval,
                        NextPollUtc = now,
                        NextPingUtc = pingInterval is null ? null : now,
                    };
                    continue;
                }

                if (entry.PollInterval != pollInterval)
                {
                    entry.NextPollUtc = (entry.LastPollUtc ?? now) + pollInterval;
                    entry.PollInterval = pollInterval;
                }
                if (entry.PingInterval != pingInterval)
                {
                    entry.NextPingUtc = pingInterval is { } ping ? (entry.LastPingUtc ?? now) + ping : null;
                    entry.PingInterval = pingInterval;
                }
            }

            foreach (var id in _schedule.Keys.Where(id => !keep.Contains(id)).ToList())
            {
                _schedule.Remove(id);
            }
        }
    }

    public PollingEngineStatus GetStatus()
    {
        lock (_gate)
        {
            var total = Interlocked.Read(ref _totalPolls);
            return new PollingEngineStatus(
                _isRunning,
                _schedule.Count,
                Volatile.Read(ref _activePolls),
                _maxConcurrency,
                total,
                Interlocked.Read(ref _failedPolls),
                total == 0 ? 0 : Math.Round(_totalPollMs / total, 1),
                _lastCycleUtc,
                Volatile.Read(ref _queueDepth));
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _maxConcurrency = PollingOptions.FromSettings(_settings).MaxConcurrency;
        _slots = new SemaphoreSlim(_maxConcurrency, _maxConcurrency);
        _isRunning = true;
        try
        {
            using var timer = new PeriodicTimer(Tick);
            do
            {
                if (_scheduleDirty)
                {
                    try
                    {
                        await RefreshScheduleAsync(stoppingToken);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Tried again on the next tick.
                        _scheduleDirty = true;
                        _logger.LogError(ex, "Could not read the polling schedule.");
                    }
                }

                DispatchDue(DateTime.UtcNow, stoppingToken);
            }
            while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            _isRunning = false;
            await Task.WhenAll(_running.Keys.Select(t => t.ContinueWith(_ => { }, TaskScheduler.Default)));
        }
    }

    /// <summary>Starts every due poll or ping that is not already running; each waits for a free slot.</summary>
    private void DispatchDue(DateTime now, CancellationToken stoppingToken)
    {
        var options = PollingOptions.FromSettings(_settings);
        lock (_gate)
        {
            _lastCycleUtc = now;
            foreach (var entry in _schedule.Values.Where(e => !e.InFlight))
            {
                bool pingOnly;
                if (entry.NextPollUtc <= now)
                {
                    pingOnly = false;
                    entry.LastPollUtc = now;
                    entry.NextPollUtc = Next(entry.NextPollUtc, entry.PollInterval, now);
                    entry.LastPingUtc = now;
                    entry.NextPingUtc = entry.PingInterval is { } ping ? Next(entry.NextPollUtc - entry.PollInterval, ping, now) : null;
                }
                else if (entry.NextPingUtc is { } due && due <= now)
                {
                    pingOnly = true;
                    entry.LastPingUtc = now;
                    entry.NextPingUtc = Next(due, entry.PingInterval!.Value, now);
                }
                else
                {
                    continue;
                }

                var inventory = !pingOnly && (entry.LastInventoryUtc is not { } inv
                    || now - inv >= TimeSpan.FromSeconds(options.InterfaceInventoryIntervalSeconds));
                var tables = !pingOnly && (entry.LastTablesUtc is not { } tab
                    || now - tab >= TimeSpan.FromSeconds(options.TableCollectionIntervalSeconds));
                if (inventory) entry.LastInventoryUtc = now;
                if (tables) entry.LastTablesUtc = now;

                entry.InFlight = true;
                Interlocked.Increment(ref _queueDepth);
                var task = RunScheduledAsync(entry, pingOnly, inventory, tables, stoppingToken);
                _running.TryAdd(task, 0);
                _ = task.ContinueWith(t => _running.TryRemove(t, out _), TaskScheduler.Default);
            }
        }
    }

    private async Task RunScheduledAsync(ScheduleEntry entry, bool pingOnly, bool inventory, bool tables, CancellationToken ct)
    {
        var slotTaken = false;
        try
        {
            await _slots!.WaitAsync(ct);
            slotTaken = true;
            Interlocked.Decrement(ref _queueDepth);
            await PollAsync(entry.DeviceId, inventory, pingOnly, ct, tables);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            if (!slotTaken) Interlocked.Decrement(ref _queueDepth);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Polling device {DeviceId} failed.", entry.DeviceId);
        }
        finally
        {
            if (slotTaken) _slots!.Release();
            lock (_gate)
            {
                entry.InFlight = false;
            }
        }
    }

    /// <summary>
    /// One run of the collector pipeline for one device, then the persister. A device's runs never
    /// overlap: a forced poll waits for a scheduled one and the other way round.
    /// </summary>
    private async Task<DeviceCollectionResult> PollAsync(int deviceId, bool fullInventory, bool pingOnly, CancellationToken ct,
        bool? collectTables = null)
    {
        var deviceLock = _deviceLocks.GetOrAdd(deviceId, _ => new SemaphoreSlim(1, 1));
        await deviceLock.WaitAsync(ct);
        Interlocked.Increment(ref _activePolls);
        var watch = Stopwatch.StartNew();
        DeviceCollectionResult? result = null;
        try
        {
            result = await CollectAndPersistAsync(deviceId, fullInventory, collectTables ?? fullInventory, pingOnly, ct);
            if (fullInventory && collectTables is null)
            {
                lock (_gate)
                {
                    if (_schedule.TryGetValue(deviceId, out var entry))
                    {
                        entry.LastInventoryUtc = entry.LastTablesUtc = DateTime.UtcNow;
                    }
                }
            }
            return result;
        }
        finally
        {
            watch.Stop();
            Interlocked.Decrement(ref _activePolls);
            Interlocked.Increment(ref _totalPolls);
            // A run that threw counts as failed, unless it was cancelled.
            if (result is null ? !ct.IsCancellationRequested
                : result.Outcome is PollOutcome.Timeout or PollOutcome.AuthenticationFailure or PollOutcome.ProtocolError or PollOutcome.Unreachable)
            {
                Interlocked.Increment(ref _failedPolls);
            }
            lock (_gate)
            {
                _totalPollMs += watch.Elapsed.TotalMilliseconds;
            }
            deviceLock.Release();
        }
    }

    private async Task<DeviceCollectionResult> CollectAndPersistAsync(int deviceId, bool refreshInventory, bool collectTables,
        bool pingOnly, CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var services = scope.ServiceProvider;
        var device = await services.GetRequiredService<IDeviceRepository>().GetWithDetailsAsync(deviceId, ct);
        if (device is null)
        {
            return new DeviceCollectionResult
            {
                DeviceId = deviceId,
                CompletedUtc = DateTime.UtcNow,
                Outcome = PollOutcome.Skipped,
                ErrorMessage = "The device does not exist.",
            };
        }

        // Enabled windows that are active now and cover the device: one that shows maintenance holds
        // the device at Maintenance (its polled status comes back after the window), one that
        // suspends polling skips the run and leaves the last-polled time as it is.
        var now = DateTime.UtcNow;
        var windows = (await services.GetRequiredService<IRepository<MaintenanceWindow>>().FindAsync(w => w.IsEnabled, ct))
            .Where(w => w.IsActiveNow(now) && Covers(w, device)).ToList();
        var showMaintenance = windows.Any(w => w.ShowMaintenanceStatus);
        if (showMaintenance != (device.Status == DeviceStatus.Maintenance))
        {
            (device.Status, device.PreviousStatus) = showMaintenance
                ? (DeviceStatus.Maintenance, device.Status)
                : (device.PreviousStatus, device.Status);
            device.StatusChangedUtc = now;
        }
        if (windows.Any(w => !w.ContinuePolling))
        {
            await services.GetRequiredService<IUnitOfWork>().SaveChangesAsync(ct);
            return new DeviceCollectionResult
            {
                DeviceId = deviceId,
                CompletedUtc = now,
                Outcome = PollOutcome.Skipped,
                ErrorMessage = "Polling is suspended by a maintenance window.",
            };
        }

        var options = PollingOptions.FromSettings(_settings);
        var template = await LoadTemplateAsync(services, device, ct);
        var known = await services.GetRequiredService<IInterfaceRepository>().ListByDeviceAsync(device.Id, includeAbsent: true, ct);
        var customOids = await services.GetRequiredService<IRepository<CustomOid>>()
            .FindAsync(c => c.DeviceId == device.Id || (template.Id != 0 && c.TemplateId == template.Id), ct);

        var result = new DeviceCollectionResult { DeviceId = device.Id };
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(options.PollTimeoutSeconds));
        var context = new CollectorContext
        {
            Device = device,
            Template = template,
            SnmpTarget = device.IsSnmpEnabled && device.SnmpCredential is { IsSnmp: true } snmp
                ? _credentials.BuildSnmpTarget(device, snmp, options.SnmpTimeoutMs, options.SnmpRetries)
                : null,
            CliCredential = device.CliCredential is { } cli ? _credentials.Decrypt(cli) : null,
            ApiCredential = device.ApiCredential is { } api ? _credentials.Decrypt(api) : null,
            RefreshInterfaceInventory = refreshInventory || known.Count == 0,
            CollectTables = collectTables,
            Result = result,
            CancellationToken = timeout.Token,
            CustomOids = customOids,
            KnownInterfaces = known.ToDictionary(i => i.Id),
        };

        var applied = 0;
        var failed = 0;
        var timedOut = false;
        foreach (var collector in _collectors.Where(c => !pingOnly || c is IcmpCollector))
        {
            if (!collector.AppliesTo(context))
            {
                continue;
            }

            applied++;
            try
            {
                await collector.CollectAsync(context);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested && timeout.IsCancellationRequested)
            {
                timedOut = true;
                break;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                failed++;
                result.CollectorNotes[collector.Name] = "failed: " + ex.Message;
                _logger.LogWarning(ex, "Collector {Collector} failed on {Device}.", collector.Name, device.Name);
            }
        }

        result.CompletedUtc = DateTime.UtcNow;
        Conclude(result, applied, failed, timedOut, options);
        // A ping-only run that answers leaves a Warning from the last full poll, and its reason, as
        // they are; a Down device still comes back.
        if (pingOnly && result.Outcome == PollOutcome.Success && device.Status == DeviceStatus.Warning)
        {
            (result.Outcome, result.ErrorMessage) = (PollOutcome.PartialSuccess, device.LastErrorMessage);
        }

        // A device on the generic template keeps the vendor template that the identity learned in
        // this poll matches; the persister saves it with the poll's results.
        if (device.Template is null or { Vendor: DeviceVendor.Generic } && result.Facts is { } facts
            && await _templates.MatchAsync(facts.SysObjectId ?? device.SysObjectId, facts.SysDescription ?? device.SysDescription,
                facts.Model ?? device.Model, ct) is { Id: > 0, Vendor: not DeviceVendor.Generic } match)
        {
            device.Template = await services.GetRequiredService<IRepository<DeviceTemplate>>().GetByIdAsync(match.Id, ct);
        }

        var downAfter = FirstSet(device.DownAfterFailures, device.Instance?.DownAfterFailures, options.DownAfterFailures);
        await services.GetRequiredService<CollectionPersister>().PersistAsync(device, result, downAfter, ct);
        if (context.SnmpTarget is not null && !pingOnly)
        {
            await services.GetRequiredService<IMonitorLogWriter>().WriteEventAsync(device, MonitorLogEntryType.SnmpPoll, result.SnmpReachable,
                result.SnmpReachable
                    ? $"SNMP poll {result.Outcome}: {result.Metrics.Count} metrics in {result.Duration.TotalMilliseconds:0} ms."
                    : result.ErrorMessage ?? "The SNMP agent did not answer.", ct: ct);
        }
        return result;
    }

    /// <summary>
    /// Sets the outcome the collectors left open: Timeout when the time cap cut the run short,
    /// Skipped when nothing applied, Unreachable when nothing answered (ping, SNMP or SSH facts), and
    /// PartialSuccess when the device answered but a collector failed or the ping went unanswered.
    /// An outcome a collector set stands.
    /// </summary>
    private static void Conclude(DeviceCollectionResult result, int applied, int failed, bool timedOut, PollingOptions options)
    {
        if (timedOut)
        {
            result.Outcome = PollOutcome.Timeout;
            result.ErrorMessage ??= $"The poll did not finish within {options.PollTimeoutSeconds} s.";
            return;
        }

        if (applied == 0)
        {
            result.Outcome = PollOutcome.Skipped;
            result.ErrorMessage ??= "No collector applies to this device.";
            return;
        }

        if (result.Outcome != PollOutcome.Success)
        {
            return;
        }

        var answered = result.Ping?.IsReachable == true || result.SnmpReachable || result.Facts is not null;
        if (!answered)
        {
            result.Outcome = PollOutcome.Unreachable;
            result.ErrorMessage ??= result.Ping is { } ping ? $"No reply ({ping.LastError})" : "The device did not answer.";
        }
        else if (failed > 0 || result.Ping is { IsReachable: false })
        {
            result.Outcome = PollOutcome.PartialSuccess;
            result.ErrorMessage ??= failed > 0
                ? string.Join("; ", result.CollectorNotes.Where(n => n.Value.StartsWith("failed: ", StringComparison.Ordinal))
                    .Select(n => $"{n.Key} {n.Value}"))
                : "The device answered but not to ping.";
        }
    }

    /// <summary>
    /// The device's own template, else the best match for its identity, else the generic one; a
    /// stored template is loaded in this scope with its metrics.
    /// </summary>
    private async Task<DeviceTemplate> LoadTemplateAsync(IServiceProvider services, Device device, CancellationToken ct)
    {
        var template = device.Template;
        // DeviceService stores the generic template when none is chosen, so that one is matched again.
        if (template is null || template.Vendor == DeviceVendor.Generic)
        {
            var matched = await _templates.MatchAsync(device.SysObjectId, device.SysDescription, device.Model, ct)
                          ?? await _templates.GetGenericAsync(ct);
            if (matched is null || matched.Id == 0)
            {
                return matched ?? new DeviceTemplate { Name = "Generic SNMP Device", Vendor = DeviceVendor.Generic };
            }
            template = await services.GetRequiredService<IRepository<DeviceTemplate>>().GetByIdAsync(matched.Id, ct) ?? matched;
        }

        // Loading the metrics into this scope fills template.Metrics.
        await services.GetRequiredService<IRepository<DeviceTemplateMetric>>().FindAsync(m => m.TemplateId == template.Id, ct);
        return template;
    }

    /// <summary>Whether the window covers the device: all devices, the device itself, its site or one of its tags.</summary>
    private static bool Covers(MaintenanceWindow window, Device device) =>
        window.AppliesToAllDevices || window.Devices.Any(d => d.DeviceId == device.Id)
        || (!string.IsNullOrWhiteSpace(window.Site) && string.Equals(window.Site, device.Site, StringComparison.OrdinalIgnoreCase))
        || (!string.IsNullOrWhiteSpace(window.Tags) && window.Tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Intersect(device.TagList, StringComparer.OrdinalIgnoreCase).Any());

    /// <summary>
    /// One interval after the time the run was due, so the ticks' lateness does not add up; a
    /// schedule that fell more than an interval behind starts again from now.
    /// </summary>
    private static DateTime Next(DateTime due, TimeSpan interval, DateTime now) =>
        due + interval > now ? due + interval : now + interval;

    /// <summary>The first value above zero: the device's, then the instance's, then the setting.</summary>
    private static int FirstSet(int own, int? instance, int fallback) =>
        own > 0 ? own : instance is > 0 ? instance.Value : fallback;

    private sealed class ScheduleEntry(int deviceId)
    {
        public int DeviceId { get; } = deviceId;
        public TimeSpan PollInterval { get; set; }
        public TimeSpan? PingInterval { get; set; }
        public DateTime NextPollUtc { get; set; }
        public DateTime? NextPingUtc { get; set; }
        public DateTime? LastPollUtc { get; set; }
        public DateTime? LastPingUtc { get; set; }
        public DateTime? LastInventoryUtc { get; set; }
        public DateTime? LastTablesUtc { get; set; }
        public bool InFlight { get; set; }
    }
}
