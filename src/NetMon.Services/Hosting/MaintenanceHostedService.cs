/*
 * Runs periodic upkeep on a single background loop: after a short start-up delay it wakes every
 * ten seconds and asks RunIfDueAsync whether each task's interval has passed since that task's
 * last recorded run. Each task resolves its repositories from its own DI scope and logs only when
 * it changed something. Tasks run one after another in a fixed order, so a slow task delays the
 * ones after it within the same pass. The last-run timestamps live in fields that only this loop
 * writes, and the Status property exposes some of them.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Enums;

namespace NetMon.Services.Hosting;

/// <summary>
/// Periodic upkeep: alert re-notification and housekeeping, metric roll-up and retention, system
/// log pruning. Every task is independent, so one failing piece does not stop the rest.
/// </summary>
public sealed class MaintenanceHostedService : BackgroundService
{
    /// <summary>
    /// Repositories and services used by the tasks are resolved from a fresh scope per run, not
    /// injected here, so their lifetimes end when that task finishes.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IAlertEngine _alerts;
    private readonly ISettingsProvider _settings;
    private readonly ILogger<MaintenanceHostedService> _logger;

    public MaintenanceHostedService(IServiceScopeFactory scopeFactory, IAlertEngine alerts,
        ISettingsProvider settings, ILogger<MaintenanceHostedService> logger)
    {
        _scopeFactory = scopeFactory;
        _alerts = alerts;
        _settings = settings;
        _logger = logger;
    }

    // -- Task timers --------------------------------------------------------

    // The log pages always open on a seven-day window. A shorter retention leaves the oldest part
    // of that window permanently and silently empty.
    private const int MinimumLogRetentionDays = 7;

    /// <summary>
    /// In memory only, so they reset to MinValue on every start. Because now minus MinValue exceeds
    /// any interval, the first pass runs every task.
    /// </summary>
    private DateTime _lastAlertHousekeeping = DateTime.MinValue;
    private DateTime _lastRetention = DateTime.MinValue;
    private DateTime _lastRollup = DateTime.MinValue;
    private DateTime _lastBackupRun = DateTime.MinValue;
    private DateTime _lastReportCheck = DateTime.MinValue;
    private DateTime _lastSessionCleanup = DateTime.MinValue;
    private DateTime _lastTopologySweep = DateTime.MinValue;

    /// <summary>When each maintenance task last ran.</summary>
    public MaintenanceStatus Status => new(_lastAlertHousekeeping, _lastRetention, _lastRollup,
        _lastBackupRun, _lastReportCheck);

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Cancellation during the start-up delay ends the service before any task has run.
        try { await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken); } catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            // One timestamp per pass is shared by all tasks and is what gets recorded. Recording
            // the pass start, not the finish, keeps each task's period from drifting by however
            // long the tasks took.
            var now = DateTime.UtcNow;

            // The interval is re-read on every pass, so a changed setting applies from the next
            // pass.
            _lastAlertHousekeeping = await RunIfDueAsync("alert housekeeping", _lastAlertHousekeeping,
                TimeSpan.FromSeconds(_settings.GetInt("Alerting.HousekeepingIntervalSeconds", 60)), now,
                () => _alerts.RunHousekeepingAsync(stoppingToken), stoppingToken);

            _lastRollup = await RunIfDueAsync("metric roll-up", _lastRollup, TimeSpan.FromMinutes(15), now,
                () => RollupAsync(stoppingToken), stoppingToken);

            _lastRetention = await RunIfDueAsync("retention", _lastRetention, TimeSpan.FromHours(1), now,
                () => RetentionAsync(stoppingToken), stoppingToken);

            _lastBackupRun = await RunIfDueAsync("scheduled backups", _lastBackupRun, TimeSpan.FromMinutes(5), now,
                () => ScheduledBackupsAsync(stoppingToken), stoppingToken);

            _lastReportCheck = await RunIfDueAsync("scheduled reports", _lastReportCheck, TimeSpan.FromMinutes(1), now,
                () => ScheduledReportsAsync(stoppingToken), stoppingToken);

            _lastSessionCleanup = await RunIfDueAsync("session clean-up", _lastSessionCleanup, TimeSpan.FromHours(6), now,
                () => SessionCleanupAsync(stoppingToken), stoppingToken);

            _lastTopologySweep = await RunIfDueAsync("topology sweep", _lastTopologySweep, TimeSpan.FromHours(1), now,
                () => TopologySweepAsync(stoppingToken), stoppingToken);

            // The ten-second poll sets the granularity. A 60 s task last run at 12:00:00 is not
            // due at 12:00:55 but runs at the 12:01:05 pass.
            try { await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken); } catch (OperationCanceledException) { break; }
        }
    }

    private async Task<DateTime> RunIfDueAsync(string name, DateTime last, TimeSpan every, DateTime now,
        Func<Task> action, CancellationToken ct)
    {
        // Not due: the old timestamp is returned unchanged. Otherwise any outcome except shutdown
        // records the pass time, so a failure waits a full interval. An OperationCanceledException
        // that is not from the stopping token is logged like any other failure.
        if (now - last < every) return last;
        try { await action(); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { _logger.LogError(ex, "Maintenance task '{Task}' failed.", name); }
        return now;   // A failing task is not retried in a tight loop.
    }

    // -- Tasks -------------------------------------------------------------

    private async Task RollupAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var metrics = scope.ServiceProvider.GetRequiredService<IMetricRepository>();
        var now = DateTime.UtcNow;

        // Each tier is rolled up once its source data is older than that source's retention, finer
        // to coarser. With defaults, raw rows past 7 days go to 5-minute buckets, 5-minute rows
        // past 60 days to hourly, and hourly rows past 400 days to daily.
        var raw = await metrics.RollupAsync(RollupInterval.FiveMinutes,
            now.AddDays(-_settings.GetInt("Retention.RawMetricDays", 7)), ct);
        var fiveMin = await metrics.RollupAsync(RollupInterval.OneHour,
            now.AddDays(-_settings.GetInt("Retention.FiveMinuteMetricDays", 60)), ct);
        var hour = await metrics.RollupAsync(RollupInterval.OneDay,
            now.AddDays(-_settings.GetInt("Retention.HourlyMetricDays", 400)), ct);

        if (raw + fiveMin + hour > 0)
            _logger.LogInformation("Metric roll-up: {Raw} raw -> 5m, {Five} 5m -> 1h, {Hour} 1h -> 1d.", raw, fiveMin, hour);
    }

    /// <summary>
    /// Highlights a retention value that would leave the left end of the seven-day window empty.
    /// Nothing is changed; only a warning is logged.
    /// </summary>
    private void WarnIfShorterThanTheDefaultView(string key, int fallbackDays)
    {
        // Zero or negative values are not warned about, nor is anything of seven days or more.
        // With a value of 3 the warning is logged; with 7 or 0 it is not.
        var days = _settings.GetInt(key, fallbackDays);
        if (days <= 0 || days >= MinimumLogRetentionDays) return;

        _logger.LogWarning(
            "{Key} is {Days} day(s), but the log pages open on the last {Window} days. " +
            "The oldest part of that view will always be empty.", key, days, MinimumLogRetentionDays);
    }

    /// <summary>
    /// All deletions share one scope and run in sequence with no per-step handling. An exception
    /// stops the remaining steps; RunIfDueAsync logs it, and the next attempt comes an hour later.
    /// </summary>
    private async Task RetentionAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var sp = scope.ServiceProvider;
        var now = DateTime.UtcNow;
        var summary = new List<string>();

        // These warnings repeat on every hourly run while the setting stays short. Each fallback
        // matches the one its deletion below uses.
        WarnIfShorterThanTheDefaultView("Retention.SyslogDays", 30);
        WarnIfShorterThanTheDefaultView("Retention.TrapDays", 30);
        WarnIfShorterThanTheDefaultView("Retention.FlowDays", 7);
        WarnIfShorterThanTheDefaultView("Retention.MonitorLogDays", 30);

        var daily = await sp.GetRequiredService<IMetricRepository>().DeleteOlderThanAsync(RollupInterval.OneDay,
            now.AddDays(-_settings.GetInt("Retention.DailyMetricDays", 1825)), ct);
        if (daily > 0) summary.Add($"{daily} daily metrics");

        var syslog = await sp.GetRequiredService<ISyslogRepository>()
            .DeleteOlderThanAsync(now.AddDays(-_settings.GetInt("Retention.SyslogDays", 30)), ct);
        if (syslog > 0) summary.Add($"{syslog} syslog");

        var traps = await sp.GetRequiredService<ITrapRepository>()
            .DeleteOlderThanAsync(now.AddDays(-_settings.GetInt("Retention.TrapDays", 30)), ct);
        if (traps > 0) summary.Add($"{traps} traps");

        var flows = await sp.GetRequiredService<IFlowRepository>()
            .DeleteOlderThanAsync(now.AddDays(-_settings.GetInt("Retention.FlowDays", 7)), ct);
        if (flows > 0) summary.Add($"{flows} flows");

        var alerts = await sp.GetRequiredService<IAlertRepository>()
            .DeleteOlderThanAsync(now.AddDays(-_settings.GetInt("Retention.AlertDays", 365)), ct);
        if (alerts > 0) summary.Add($"{alerts} alerts");

        var audit = await sp.GetRequiredService<IAuditRepository>()
            .DeleteOlderThanAsync(now.AddDays(-_settings.GetInt("Retention.AuditDays", 730)), ct);
        if (audit > 0) summary.Add($"{audit} audit");

        var monitorLog = sp.GetRequiredService<IMonitorLogRepository>();
        // Profiles with their own positive retention keep their rows for exactly that many days,
        // longer or shorter; the global MonitorLogDays deletion leaves their rows alone.
        var ownRetention = (await sp.GetRequiredService<IRepository<NetMon.Core.Domain.Entities.MonitorLogProfile>>()
            .ListAsync(ct)).Where(p => p.RetentionDays > 0).ToList();
        // Profiles with their own retention are excluded from the global cut, then each gets its
        // own cutoff. With a global 30 days and a profile set to 90, that profile's rows last 90
        // days, while profiles with 0 follow the 30-day rule.
        var monitor = await monitorLog.DeleteOlderThanAsync(
            now.AddDays(-_settings.GetInt("Retention.MonitorLogDays", 30)), ct: ct, exceptProfileIds: ownRetention.Select(p => p.Id).ToList());
        foreach (var profile in ownRetention)
            monitor += await monitorLog.DeleteOlderThanAsync(
                now.AddDays(-profile.RetentionDays), profile.Id, ct);
        if (monitor > 0) summary.Add($"{monitor} monitor log");

        // The backup and report services decide what to remove themselves; only the counts they
        // return are gathered here.
        var backups = await sp.GetRequiredService<IConfigBackupService>().ApplyRetentionAsync(ct);
        if (backups > 0) summary.Add($"{backups} backups");

        var reportFiles = await sp.GetRequiredService<IReportService>().ApplyRetentionAsync(ct);
        if (reportFiles > 0) summary.Add($"{reportFiles} report files");

        if (summary.Count > 0) _logger.LogInformation("Retention removed: {Summary}.", string.Join(", ", summary));
    }

    /// <summary>
    /// Takes the scheduled configuration backup for every device.
    ///
    /// With an interval of a day or more it runs once a day, at the configured time, compared in
    /// local time. Shorter intervals (in hours) run whenever that much time has passed since the
    /// last scheduled run.
    /// </summary>
    private async Task ScheduledBackupsAsync(CancellationToken ct)
    {
        // The five-minute check interval means a daily backup starts up to about five minutes
        // after its slot.
        if (!_settings.GetBool("Backup.ScheduleEnabled", true)) return;

        // Clamped to at least one hour, so zero or a negative setting behaves as hourly.
        var intervalHours = Math.Max(1, _settings.GetInt("Backup.IntervalHours", 24));
        var at = _settings.GetTimeSpan("Backup.ScheduleTime", TimeSpan.FromHours(2));

        DateTime last;
        // A missing or unparseable value becomes MinValue, which makes the backup due at once.
        // Unlike the in-memory timers, this timestamp is kept through the settings provider.
        last = DateTime.TryParse(_settings.GetString("Backup.LastScheduledRunUtc", null),
            null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
            out var parsed)
            ? parsed : DateTime.MinValue;

        var now = DateTime.UtcNow;
        bool due;
        if (intervalHours >= 24)
        {
            var localNow = now.ToLocalTime();
            var slot = localNow.Date + at;
            // Example with a 02:00 slot: at 01:50 local time it is not due. At 02:05 with the last
            // run yesterday it is due. After that run, last is past today's slot until midnight. A
            // service started at 10:00 that missed the slot still runs at once.
            due = localNow >= slot && last.ToLocalTime() < slot;
        }
        else
        {
            due = now - last >= TimeSpan.FromHours(intervalHours);
        }
        if (!due) return;

        // Saved before the backups start, so a failed run is not retried until the next slot or
        // interval. The round-trip "o" format parses back exactly above.
        await _settings.SetAsync("Backup.LastScheduledRunUtc", now.ToString("o"), ct);

        using var scope = _scopeFactory.CreateScope();
        var queued = await scope.ServiceProvider.GetRequiredService<IConfigBackupService>().RunScheduledAsync(ct);
        _logger.LogInformation("Scheduled configuration backup completed for {Count} devices.", queued);
    }

    /// <summary>Generates any report whose schedule has come due.</summary>
    private async Task ScheduledReportsAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        // The service decides which schedules are due; this task only polls it each minute.
        await scope.ServiceProvider.GetRequiredService<IReportService>().RunDueAsync(ct);
    }

    private async Task SessionCleanupAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var removed = await scope.ServiceProvider.GetRequiredService<IUserRepository>().DeleteExpiredSessionsAsync(ct);
        // Logged at debug level, unlike the other tasks' information-level summaries.
        if (removed > 0) _logger.LogDebug("Removed {Count} expired sessions.", removed);
    }

    /// <summary>
    /// Deactivates topology links that have not been seen for two days.
    /// </summary>
    private async Task TopologySweepAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        // The cutoff is taken at call time rather than from the pass timestamp. The returned count
        // is of deactivated links, not deleted ones.
        var removed = await scope.ServiceProvider.GetRequiredService<ITopologyRepository>()
            .DeactivateStaleAsync(DateTime.UtcNow.AddDays(-2), ct);
        if (removed > 0) _logger.LogInformation("Deactivated {Count} topology links not seen for two days.", removed);
    }
}
