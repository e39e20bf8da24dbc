/*
 * Turns stored monitoring data into report files and keeps a record of each run. RunAsync starts a
 * run by hand, and RunDueAsync starts the runs the schedule says are due. Both go through
 * ExecuteAsync, which saves a Running ReportRun, asks BuildAsync for a ReportTable matching the
 * report's type and JSON parameters, and renders that table with Render. It then writes the bytes
 * under OutputRoot and marks the run Completed or Failed. A scheduled run that succeeds may then
 * be mailed by DeliverAsync. Only the bare file name is kept on the run, and ReadOutputAsync and
 * ApplyRetentionAsync join it to OutputRoot again, so both depend on the directory setting at the
 * time they run.
 */
using System.Globalization;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Text;
using System.Text.Json;
using MimeKit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Infrastructure.Data;
using NetMon.Services.Notifications;

namespace NetMon.Services.Reporting;

/// <summary>
/// Report generation. Ten report types over the database; every report is
/// shaped into a column/row table and rendered to CSV / JSON / HTML / PDF /
/// plain text. Scheduled runs export and e-mail the file.
///
/// Availability is the share of reachability samples at or above 0.5 over the period.
/// </summary>
public sealed class ReportService : IReportService
{
    /// <summary>
    /// Each public entry point opens its own scope from this factory, and the DbContext and
    /// repositories for that call are resolved from that scope and released with it.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ISettingsProvider _settings;
    private readonly ICurrentUser _currentUser;
    private readonly INotificationDispatcher _notifications;
    private readonly ILogger<ReportService> _logger;
    /// <summary>
    /// Caps each plain-text column at this many characters; longer cells wrap onto extra lines in
    /// ToText instead of widening the column.
    /// </summary>
    private const int MaxTextColumnWidth = 60;
    /// <summary>
    /// Built from the enum, so it lists any ReportType value, including one that BuildTableAsync
    /// has no case for and would reject with NotSupportedException.
    /// </summary>
    public IReadOnlyList<ReportType> SupportedTypes { get; } = Enum.GetValues<ReportType>();

    public ReportService(IServiceScopeFactory scopeFactory, ISettingsProvider settings, ICurrentUser currentUser,
        INotificationDispatcher notifications, ILogger<ReportService> logger)
    {
        _scopeFactory = scopeFactory;
        _settings = settings;
        _currentUser = currentUser;
        _notifications = notifications;
        _logger = logger;
    }

    /// <summary>
    /// Recomputed on every access, not cached, so a stored file name is always looked up under the
    /// Reports.Directory setting current at lookup time.
    /// </summary>
    private string OutputRoot => PlatformPaths.ResolveDirectory(
        _settings.GetString("Reports.Directory", string.Empty), PlatformPaths.ReportDirectory);

    /// <summary>
    /// A null fromUtc or toUtc falls back to DefaultRange inside ExecuteAsync, and a null format
    /// falls back to the report's own format. The run row is saved whether the run succeeds or
    /// fails; only the Result differs.
    /// </summary>
    public async Task<Result<ReportRun>> RunAsync(int reportId, DateTime? fromUtc = null, DateTime? toUtc = null,
        ReportFormat? format = null, CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var report = await scope.ServiceProvider.GetRequiredService<IRepository<Report>>().GetByIdAsync(reportId, ct);
        // Returns NotFound before any ReportRun is created, so an unknown id leaves no run
        // history.
        if (report is null) return Result<ReportRun>.NotFound("Report");
        // Passing isScheduled false records the current user as the trigger and skips e-mail
        // delivery.
        var run = await ExecuteAsync(scope.ServiceProvider, report, fromUtc, toUtc, format ?? report.Format, isScheduled: false, ct);
        return run.Status == ReportRunStatus.Completed
            ? Result<ReportRun>.Success(run)
            : Result<ReportRun>.Failure(run.ErrorMessage ?? "Report failed.");
    }

    /// <summary>
    /// Yields null in three cases: the run does not exist, the run has no OutputPath (a failed run
    /// never gets one), or the file is gone, for example after retention deleted it.
    /// </summary>
    public async Task<ReportOutput?> ReadOutputAsync(long runId, CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<NetMonDbContext>();
        var run = await db.ReportRuns.FindAsync(new object[] { runId }, ct);
        if (run?.OutputPath is null) return null;
        var path = Path.Combine(OutputRoot, run.OutputPath);
        if (!File.Exists(path)) return null;
        var bytes = await File.ReadAllBytesAsync(path, ct);
        // The content type comes from the format stored on the run, not from the file extension.
        return new ReportOutput(Path.GetFileName(path), ContentType(run.Format), bytes, run.RowCount);
    }

    /// <summary>
    /// Walks enabled reports with a non-manual schedule. It fills in or checks each report's
    /// NextRunUtc, runs those that are due and moves NextRunUtc on. It returns how many
    /// ExecuteAsync calls returned without throwing; ExecuteAsync catches its own build and render
    /// failures, so a run that ends Failed still counts.
    /// </summary>
    public async Task<int> RunDueAsync(CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<IRepository<Report>>();
        var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
        var now = DateTime.UtcNow;
        var due = await repo.FindAsync(r => r.IsEnabled && r.Schedule != ReportSchedule.Manual, ct);
        var count = 0;
        foreach (var report in due)
        {
            // Reloads the report by id through the same repository. This instance is the one
            // changed and passed to Update, so skipped and run reports are both saved by the
            // single SaveChangesAsync at the end.
            var tracked = await repo.GetByIdAsync(report.Id, ct);
            if (tracked is null) continue;
            // A report with no NextRunUtc gets one computed from now. ComputeNextRun picks a slot
            // after the current local time, so a newly scheduled report waits for its first slot
            // instead of running immediately.
            tracked.NextRunUtc ??= ComputeNextRun(tracked, now);
            // A report that is not yet due is still passed to Update, so a NextRunUtc just filled
            // in above gets saved.
            if (tracked.NextRunUtc > now) { repo.Update(tracked); continue; }
            // The range ends at the now captured before the loop, so all reports in one pass share
            // the same end time.
            var range = DefaultRange(tracked, now);
            try
            {
                await ExecuteAsync(scope.ServiceProvider, tracked, range.from, range.to, tracked.Format, isScheduled: true, ct);
                count++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Scheduled report '{Report}' failed.", tracked.Name);
            }
            // Computed from the pass's start time, not from when the run finished, so a slow
            // report does not push its slot later. Example: Daily at 06:00, and the pass starts at
            // 06:02, so the next run is tomorrow at 06:00.
            tracked.NextRunUtc = ComputeNextRun(tracked, now);
            repo.Update(tracked);
        }
        await uow.SaveChangesAsync(ct);
        return count;
    }

    /// <summary>
    /// Deletes runs older than their report's RetentionDays, together with their output files, and
    /// returns how many rows it removed. A run whose report is not loaded uses 90 days. A value of
    /// zero or less keeps that report's runs indefinitely. Example: RetentionDays 30 and a run
    /// started 31 days ago, so the file and the row are both removed.
    /// </summary>
    public async Task<int> ApplyRetentionAsync(CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<NetMonDbContext>();
        // Loads every run with its report into memory in one query; the filtering happens in the
        // loop below, not in the database.
        var runs = await db.ReportRuns.Include(r => r.Report).ToListAsync(ct);
        var removed = 0;
        foreach (var run in runs)
        {
            var days = run.Report?.RetentionDays ?? 90;
            if (days <= 0 || run.StartedUtc > DateTime.UtcNow.AddDays(-days)) continue;
            if (run.OutputPath is not null)
            {
                var path = Path.Combine(OutputRoot, run.OutputPath);
                // An IOException while deleting the file is ignored so the row is still removed.
                // An exception of another type, such as UnauthorizedAccessException, is not
                // caught, and it ends the pass before the save at the end.
                try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { }
            }
            db.ReportRuns.Remove(run);
            removed++;
        }
        // One save at the end removes all the selected rows together.
        await db.SaveChangesAsync(ct);
        return removed;
    }

    /// <summary>
    /// Runs one report from start to finish and returns its ReportRun in either final state. Any
    /// exception other than cancellation is stored on the run instead of being thrown. Cancellation
    /// propagates, and a run already saved as Running stays that way.
    /// </summary>
    private async Task<ReportRun> ExecuteAsync(IServiceProvider sp, Report report, DateTime? fromUtc, DateTime? toUtc,
        ReportFormat format, bool isScheduled, CancellationToken ct)
    {
        var db = sp.GetRequiredService<NetMonDbContext>();
        var now = DateTime.UtcNow;
        // The default range is computed even when both ends are given; each end falls back on its
        // own, so only one of them may be overridden.
        var (defFrom, defTo) = DefaultRange(report, now);
        var from = fromUtc ?? defFrom;
        var to = toUtc ?? defTo;

        var run = new ReportRun
        {
            ReportId = report.Id, Status = ReportRunStatus.Running, StartedUtc = now,
            RangeStartUtc = from, RangeEndUtc = to, Format = format, IsScheduled = isScheduled,
            TriggeredByUserId = isScheduled ? null : _currentUser.UserId,
        };
        // Saving the Running row before any work gives the run an Id and makes an in-progress run
        // visible. If the process stops during the build, the row stays Running.
        db.ReportRuns.Add(run);
        await db.SaveChangesAsync(ct);

        try
        {
            var table = await BuildAsync(sp, report, from, to, ct);
            var bytes = Render(table, format, report, from, to);
            // Removes every character the platform forbids in file names, then turns spaces into
            // underscores. Example: "Core / Edge" becomes "Core  Edge" and then "Core__Edge".
            var baseName = string.Concat(report.Name.Split(Path.GetInvalidFileNameChars())).Replace(' ', '_');
            // The start time is in the name down to the second, for example
            // Core__Edge_20240102-060000.csv. Only this name is stored on the run, never the
            // directory.
            var fileName = $"{baseName}_{now:yyyyMMdd-HHmmss}.{Extension(format)}";
            // EnsureDirectory creates the output folder if needed before the write.
            await File.WriteAllBytesAsync(Path.Combine(PlatformPaths.EnsureDirectory(OutputRoot), fileName), bytes, ct);

            run.OutputPath = fileName; run.SizeBytes = bytes.Length; run.RowCount = table.Rows.Count;
            run.Status = ReportRunStatus.Completed; run.CompletedUtc = DateTime.UtcNow;
            report.LastRunUtc = now; report.LastRunStatus = ReportRunStatus.Completed;
            // Completion is saved before any delivery, so a mail problem cannot turn the run into
            // a failure; DeliverAsync also catches its own errors.
            await db.SaveChangesAsync(ct);

            // Only scheduled runs are delivered, and only when the report has recipients or a
            // notification rule. DeliverAsync returns early when EmailTo is blank or no SMTP host
            // is set, so a report with only a rule sends nothing from this path.
            if (isScheduled && (!string.IsNullOrWhiteSpace(report.EmailTo) || report.NotificationRuleId is not null))
                await DeliverAsync(sp, report, run, bytes, fileName, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            run.Status = ReportRunStatus.Failed; run.CompletedUtc = DateTime.UtcNow;
            // Trims the error text to its first 2000 characters before storing it on the run.
            run.ErrorMessage = ex.Message.Length > 2000 ? ex.Message[..2000] : ex.Message;
            report.LastRunUtc = now; report.LastRunStatus = ReportRunStatus.Failed;
            // Saves the failed state on the same DbContext that saved the Running row, so the run
            // row is updated rather than added twice.
            await db.SaveChangesAsync(ct);
            _logger.LogWarning(ex, "Report '{Report}' failed.", report.Name);
        }
        return run;
    }

    /// <summary>
    /// Mails the rendered bytes as an attachment to the report's EmailTo list. WasDelivered is set
    /// to true only after SendAsync returns, and any failure other than cancellation is logged and
    /// left out of the run's status.
    /// </summary>
    private async Task DeliverAsync(IServiceProvider sp, Report report, ReportRun run, byte[] bytes, string fileName, CancellationToken ct)
    {
        var host = _settings.GetString("Smtp.Host");
        // Does nothing when no SMTP host is configured or the report has no recipients.
        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(report.EmailTo)) return;
        try
        {
            // The subject shows only the dates of the range, while the body below gives full UTC
            // times in "u" form.
            var mail = new MimeMessage { Subject = $"[NetMon] Report: {report.Name} ({run.RangeStartUtc:yyyy-MM-dd} to {run.RangeEndUtc:yyyy-MM-dd})" };
            // Recipients are split on ';' or ',', and blank entries are dropped.
            // MailboxAddress.Parse throws on an address it cannot read, and the catch below then
            // skips the whole message, not just that recipient.
            foreach (var to in report.EmailTo.Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                mail.To.Add(MailboxAddress.Parse(to));
            var body = new BodyBuilder
            {
                TextBody = $"Attached is the scheduled report '{report.Name}' covering {run.RangeStartUtc:u} to {run.RangeEndUtc:u} ({run.RowCount} rows).\n\n-- NetMon by Sam Carter"
            };
            body.Attachments.Add(fileName, bytes);
            mail.Body = body.ToMessageBody();
            // Sender, port, TLS and sign-in follow the Smtp.* settings, as for e-mail notifications.
            await SmtpDelivery.SendAsync(_settings, host, mail, ct);
            // Saved through the scope's DbContext, which still tracks the run, so this one flag is
            // written as an update.
            run.WasDelivered = true;
            await sp.GetRequiredService<NetMonDbContext>().SaveChangesAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Could not e-mail report '{Report}'.", report.Name);
        }
    }

    // ----------------------------------------------------------- report types

    private async Task<ReportTable> BuildAsync(IServiceProvider sp, Report report, DateTime from, DateTime to, CancellationToken ct)
    {
        // Parameters are parsed once here and passed to the type-specific builder. Unreadable JSON
        // gives an empty set, which means no filters.
        var p = ParseParameters(report.ParametersJson);
        var table = await BuildTableAsync(sp, report, p, from, to, ct);
        // The scope name is filled in after the table is built, from the same instanceId parameter
        // the builders used to filter their data.
        table.Scope = await ScopeNameAsync(sp, p, ct);
        return table;
    }

    /// <summary>
    /// Chooses a builder by report type. A type not listed here throws NotSupportedException, which
    /// ExecuteAsync records as a failed run.
    /// </summary>
    private static async Task<ReportTable> BuildTableAsync(
        IServiceProvider sp, Report report, Dictionary<string, string> p, DateTime from, DateTime to, CancellationToken ct)
        => report.Type switch
        {
            ReportType.DeviceAvailability => await AvailabilityAsync(sp, p, from, to, ct),
            ReportType.InterfaceBandwidth => await InterfaceBandwidthAsync(sp, p, from, to, ct),
            ReportType.AlertHistory => await AlertHistoryAsync(sp, p, from, to, ct),
            ReportType.DeviceInventory => await InventoryAsync(sp, p, ct),
            ReportType.ConfigBackupStatus => await BackupStatusAsync(sp, p, from, to, ct),
            ReportType.SyslogSummary => await SyslogSummaryAsync(sp, p, from, to, ct),
            ReportType.TopTalkers => await TopTalkersAsync(sp, p, from, to, ct),
            ReportType.InterfaceErrors => await InterfaceErrorsAsync(sp, p, from, to, ct),
            ReportType.CapacityPlanning => await CapacityAsync(sp, p, from, to, ct),
            ReportType.CustomMonitorLog => await MonitorLogAsync(sp, report, p, from, to, ct),
            _ => throw new NotSupportedException($"Report type {report.Type} is not implemented."),
        };

    /// <summary>
    /// Adds one row per filtered device, built from three ICMP metric series over the range. Each
    /// statistic is null, and so renders as an empty cell, when its series has no samples.
    /// </summary>
    private static async Task<ReportTable> AvailabilityAsync(IServiceProvider sp, Dictionary<string, string> p, DateTime from, DateTime to, CancellationToken ct)
    {
        var devices = sp.GetRequiredService<IDeviceRepository>();
        var metrics = sp.GetRequiredService<IMetricRepository>();
        var list = await FilterDevicesAsync(devices, p, ct);
        var table = new ReportTable("Device Availability",
            "Device", "IP", "Site", "Status", "Availability %", "Avg RTT ms", "Max RTT ms", "Avg Loss %", "Samples");
        foreach (var d in list)
        {
            var reach = await metrics.QueryAsync(d.Id, MetricKind.IcmpReachable, from, to, ct: ct);
            var rtt = await metrics.QueryAsync(d.Id, MetricKind.IcmpRoundTripMs, from, to, ct: ct);
            var loss = await metrics.QueryAsync(d.Id, MetricKind.IcmpPacketLossPercent, from, to, ct: ct);
            // Example: 288 reachability samples, 285 of them at 0.5 or above, gives 100 × 285 /
            // 288 = 98.96.
            double? availability = reach.Count == 0 ? null : Math.Round(100.0 * reach.Count(r => r.Value >= 0.5) / reach.Count, 2);
            table.Add(d.Name, d.IpAddress, d.Site, d.Status.ToString(), availability,
                rtt.Count == 0 ? null : Math.Round(rtt.Average(x => x.Value), 2),
                rtt.Count == 0 ? null : Math.Round(rtt.Max(x => x.Value), 2),
                loss.Count == 0 ? null : Math.Round(loss.Average(x => x.Value), 2),
                reach.Count);
        }
        return table;
    }

    /// <summary>
    /// Adds one row per monitored interface that has at least one in or out sample in the range.
    /// Rates are shown in Mbps, and the percentage columns compare average traffic with the
    /// interface's effective speed.
    /// </summary>
    private static async Task<ReportTable> InterfaceBandwidthAsync(IServiceProvider sp, Dictionary<string, string> p, DateTime from, DateTime to, CancellationToken ct)
    {
        var devices = sp.GetRequiredService<IDeviceRepository>();
        var interfaces = sp.GetRequiredService<IInterfaceRepository>();
        var metrics = sp.GetRequiredService<IMetricRepository>();
        var list = await FilterDevicesAsync(devices, p, ct);
        var table = new ReportTable("Interface Bandwidth",
            "Device", "Interface", "Speed Mbps", "Avg In Mbps", "Peak In Mbps", "Avg Out Mbps", "Peak Out Mbps",
            "Avg In %", "Avg Out %", "95th In Mbps", "95th Out Mbps");
        foreach (var d in list)
        foreach (var ni in await interfaces.ListByDeviceAsync(d.Id, ct: ct))
        {
            if (!ni.IsMonitored) continue;
            var inBps = await metrics.QueryAsync(d.Id, MetricKind.IfInBitsPerSecond, from, to, interfaceId: ni.Id, ct: ct);
            var outBps = await metrics.QueryAsync(d.Id, MetricKind.IfOutBitsPerSecond, from, to, interfaceId: ni.Id, ct: ct);
            // An interface with no traffic samples in either direction is left out of the table
            // entirely.
            if (inBps.Count == 0 && outBps.Count == 0) continue;
            // Example: an EffectiveSpeedBps of 1,000,000,000 gives 1000 Mbps. An average inbound
            // rate of 250,000,000 bps then gives an Avg In % of 25.
            var speedMbps = ni.EffectiveSpeedBps / 1_000_000.0;
            // A direction with no samples shows 0 for its average, peak and 95th percentile. Its
            // percentage cell is null, as it is when the speed is zero.
            table.Add(d.Name, ni.DisplayName, Math.Round(speedMbps, 0),
                Mbps(inBps.Count == 0 ? 0 : inBps.Average(x => x.Value)), Mbps(inBps.Count == 0 ? 0 : inBps.Max(x => x.Value)),
                Mbps(outBps.Count == 0 ? 0 : outBps.Average(x => x.Value)), Mbps(outBps.Count == 0 ? 0 : outBps.Max(x => x.Value)),
                speedMbps > 0 && inBps.Count > 0 ? Math.Round(100 * inBps.Average(x => x.Value) / ni.EffectiveSpeedBps, 2) : null,
                speedMbps > 0 && outBps.Count > 0 ? Math.Round(100 * outBps.Average(x => x.Value) / ni.EffectiveSpeedBps, 2) : null,
                Mbps(Percentile(inBps.Select(x => x.Value), 95)), Mbps(Percentile(outBps.Select(x => x.Value), 95)));
        }
        return table;
    }

    /// <summary>
    /// Pages through matching alerts 1000 at a time, newest raised first. The deviceId, minSeverity
    /// and instanceId parameters narrow the search.
    /// </summary>
    private static async Task<ReportTable> AlertHistoryAsync(IServiceProvider sp, Dictionary<string, string> p, DateTime from, DateTime to, CancellationToken ct)
    {
        var alerts = sp.GetRequiredService<IAlertRepository>();
        var query = new AlertQuery { FromUtc = from, ToUtc = to, PageSize = 1000, SortBy = "RaisedUtc", SortDescending = true, InstanceId = ScopedInstanceId(p) };
        if (p.TryGetValue("deviceId", out var d) && int.TryParse(d, out var did)) query.DeviceId = did;
        if (p.TryGetValue("minSeverity", out var s) && Enum.TryParse<AlertSeverity>(s, true, out var sev)) query.MinSeverity = sev;
        var table = new ReportTable("Alert History", "Raised", "Resolved", "Duration", "Severity", "State", "Device", "IP", "Title", "Occurrences", "Acknowledged By");
        for (var page = 1; ; page++)
        {
            query.Page = page;
            var res = await alerts.SearchAsync(query, ct);
            foreach (var x in res.Items)
                table.Add(x.RaisedUtc, x.ResolvedUtc, FormatDuration(x.Duration), x.Severity.ToString(), x.State.ToString(),
                    x.DeviceName, x.IpAddress, x.Title, x.OccurrenceCount, x.AcknowledgedByUsername);
            // The 50,000 limit is checked only after a whole page has been added, so the table
            // ends with the page that reaches or passes it.
            if (!res.HasNext || table.Rows.Count >= 50_000) break;
        }
        return table;
    }

    /// <summary>
    /// Lists every filtered device with its descriptive fields. The interface count includes
    /// interfaces that are not monitored, because nothing filters on IsMonitored here.
    /// </summary>
    private static async Task<ReportTable> InventoryAsync(IServiceProvider sp, Dictionary<string, string> p, CancellationToken ct)
    {
        var devices = sp.GetRequiredService<IDeviceRepository>();
        var interfaces = sp.GetRequiredService<IInterfaceRepository>();
        var list = await FilterDevicesAsync(devices, p, ct);
        var table = new ReportTable("Device Inventory", "Name", "IP", "Hostname", "Vendor", "Model", "Category", "Serial", "Software", "Firmware",
            "Site", "Location", "Status", "Uptime", "Interfaces", "Tags", "Notes");
        foreach (var d in list)
        {
            var ifCount = (await interfaces.ListByDeviceAsync(d.Id, ct: ct)).Count;
            table.Add(d.Name, d.IpAddress, d.Hostname, d.Vendor.ToString(), d.Model, d.Category.ToString(), d.SerialNumber,
                d.SoftwareVersion, d.FirmwareVersion, d.Site, d.Location, d.Status.ToString(),
                d.UptimeSeconds is null ? null : FormatDuration(TimeSpan.FromSeconds(d.UptimeSeconds.Value)), ifCount, d.Tags, d.Notes);
        }
        return table;
    }

    /// <summary>
    /// Combines each device's latest backup, taken as the first of up to 500 history entries, with
    /// counts taken only from backups started inside the range.
    /// </summary>
    private static async Task<ReportTable> BackupStatusAsync(IServiceProvider sp, Dictionary<string, string> p, DateTime from, DateTime to, CancellationToken ct)
    {
        var devices = sp.GetRequiredService<IDeviceRepository>();
        var backups = sp.GetRequiredService<IConfigBackupRepository>();
        var list = await FilterDevicesAsync(devices, p, ct);
        var table = new ReportTable("Configuration Backup Status",
            "Device", "IP", "Backup Enabled", "Last Backup", "Last Status", "Changes In Period", "Failures In Period", "Lines", "Last Change Summary");
        foreach (var d in list)
        {
            var history = await backups.ListByDeviceAsync(d.Id, 500, ct);
            var window = history.Where(b => b.StartedUtc >= from && b.StartedUtc <= to).ToList();
            var latest = history.FirstOrDefault();
            table.Add(d.Name, d.IpAddress, d.IsConfigBackupEnabled, latest?.StartedUtc, latest?.Status.ToString(),
                window.Count(b => b.HasChanges), window.Count(b => b.Status == ConfigBackupStatus.Failed),
                latest?.LineCount, window.FirstOrDefault(b => b.HasChanges)?.ChangeSummary?.Replace('\n', ' '));
        }
        return table;
    }

    /// <summary>
    /// Adds one row per top syslog source. It splits each source's total into severity bands by
    /// subtracting running totals from three counting searches.
    /// </summary>
    private static async Task<ReportTable> SyslogSummaryAsync(IServiceProvider sp, Dictionary<string, string> p, DateTime from, DateTime to, CancellationToken ct)
    {
        var syslog = sp.GetRequiredService<ISyslogRepository>();
        var devices = sp.GetRequiredService<IDeviceRepository>();
        var instanceId = ScopedInstanceId(p);
        // The top 200 sources of the range, with their per-severity counts in the same range below.
        var sources = await syslog.TopSourcesAsync(from, 200, instanceId, to, ct);
        var all = await devices.ListAsync(ct);
        // Maps device ids to names so a source's DeviceId can be shown by name. A source with no
        // device, or with an id not in the list, gets an empty cell.
        var nameById = all.ToDictionary(d => d.Id, d => d.Name);
        var table = new ReportTable("Syslog Summary", "Source", "Device", "Messages", "Emergency-Critical", "Error", "Warning", "Notice-Debug");
        foreach (var (deviceId, sourceIp, count) in sources)
        {
            // PageSize 1 is enough because only TotalCount is read. Each query counts messages at
            // or below the given severity level, so the counts accumulate upward.
            var crit = await syslog.SearchAsync(new SyslogQuery { SourceIp = sourceIp, FromUtc = from, ToUtc = to, MaxSeverity = SyslogSeverity.Critical, PageSize = 1, InstanceId = instanceId }, ct);
            var err = await syslog.SearchAsync(new SyslogQuery { SourceIp = sourceIp, FromUtc = from, ToUtc = to, MaxSeverity = SyslogSeverity.Error, PageSize = 1, InstanceId = instanceId }, ct);
            var warn = await syslog.SearchAsync(new SyslogQuery { SourceIp = sourceIp, FromUtc = from, ToUtc = to, MaxSeverity = SyslogSeverity.Warning, PageSize = 1, InstanceId = instanceId }, ct);
            // Example: 100 messages, 2 at Critical or worse, 10 at Error or worse and 30 at
            // Warning or worse give bands of 2, 8, 20 and 70.
            table.Add(sourceIp, deviceId is not null && nameById.TryGetValue(deviceId.Value, out var n) ? n : null, count,
                crit.TotalCount, err.TotalCount - crit.TotalCount, warn.TotalCount - err.TotalCount, count - warn.TotalCount);
        }
        return table;
    }

    private static async Task<ReportTable> TopTalkersAsync(IServiceProvider sp, Dictionary<string, string> p, DateTime from, DateTime to, CancellationToken ct)
    {
        var flows = sp.GetRequiredService<IFlowRepository>();
        var query = new FlowQuery { FromUtc = from, ToUtc = to, InstanceId = ScopedInstanceId(p) };
        if (p.TryGetValue("deviceId", out var d) && int.TryParse(d, out var did)) query.DeviceId = did;
        // The count parameter is kept between 5 and 500, and defaults to 50 when it is missing or
        // not a number. Example: "1000" becomes 500.
        var count = p.TryGetValue("count", out var c) && int.TryParse(c, out var cnt) ? Math.Clamp(cnt, 5, 500) : 50;
        // Ranked by source address alone, as the columns say; TopTalkersAsync ranks source and
        // destination pairs, which would list one host once for each of its peers.
        var aggregates = await flows.TopByFieldAsync(query, FlowGroupField.SourceIp, count, ct);
        var table = new ReportTable("Top Talkers", "Rank", "Source IP", "Bytes", "MB", "Packets", "Flows", "Percent");
        var rank = 1;
        foreach (var a in aggregates)
            table.Add(rank++, a.Key, a.Bytes, Math.Round(a.Bytes / 1_048_576.0, 2), a.Packets, a.Flows, a.Percent);
        return table;
    }

    /// <summary>
    /// Sums the error and discard samples for each interface over the range. Every interface is
    /// checked, monitored or not. An interface whose five sums add up to zero is left out.
    /// </summary>
    private static async Task<ReportTable> InterfaceErrorsAsync(IServiceProvider sp, Dictionary<string, string> p, DateTime from, DateTime to, CancellationToken ct)
    {
        var devices = sp.GetRequiredService<IDeviceRepository>();
        var interfaces = sp.GetRequiredService<IInterfaceRepository>();
        var metrics = sp.GetRequiredService<IMetricRepository>();
        var list = await FilterDevicesAsync(devices, p, ct);
        var table = new ReportTable("Interface Errors",
            "Device", "Interface", "In Errors", "Out Errors", "In Discards", "Out Discards", "CRC Errors", "Total In Errors", "Total Out Errors", "Status");
        foreach (var d in list)
        foreach (var ni in await interfaces.ListByDeviceAsync(d.Id, ct: ct))
        {
            var inErr = (await metrics.QueryAsync(d.Id, MetricKind.IfInErrors, from, to, interfaceId: ni.Id, ct: ct)).Sum(x => x.Value);
            var outErr = (await metrics.QueryAsync(d.Id, MetricKind.IfOutErrors, from, to, interfaceId: ni.Id, ct: ct)).Sum(x => x.Value);
            var inDisc = (await metrics.QueryAsync(d.Id, MetricKind.IfInDiscards, from, to, interfaceId: ni.Id, ct: ct)).Sum(x => x.Value);
            var outDisc = (await metrics.QueryAsync(d.Id, MetricKind.IfOutDiscards, from, to, interfaceId: ni.Id, ct: ct)).Sum(x => x.Value);
            var crc = (await metrics.QueryAsync(d.Id, MetricKind.IfCrcErrors, from, to, interfaceId: ni.Id, ct: ct)).Sum(x => x.Value);
            if (inErr + outErr + inDisc + outDisc + crc == 0) continue;
            // The Total In Errors and Total Out Errors columns come from the interface record, not
            // from the range, so they may differ from the range sums shown beside them.
            table.Add(d.Name, ni.DisplayName, inErr, outErr, inDisc, outDisc, crc, ni.TotalInErrors, ni.TotalOutErrors, ni.OperStatus.ToString());
        }
        return table;
    }

    /// <summary>
    /// Adds one row per device that has CPU or memory samples in the range. Temperature alone does
    /// not earn a row.
    /// </summary>
    private static async Task<ReportTable> CapacityAsync(IServiceProvider sp, Dictionary<string, string> p, DateTime from, DateTime to, CancellationToken ct)
    {
        var devices = sp.GetRequiredService<IDeviceRepository>();
        var metrics = sp.GetRequiredService<IMetricRepository>();
        var list = await FilterDevicesAsync(devices, p, ct);
        var table = new ReportTable("Capacity Planning", "Device", "Avg CPU %", "Peak CPU %", "95th CPU %", "Avg Memory %", "Peak Memory %", "Avg Temp C", "Peak Temp C", "Trend CPU %/day");
        foreach (var d in list)
        {
            var cpu = await metrics.QueryAsync(d.Id, MetricKind.CpuUtilizationPercent, from, to, ct: ct);
            var mem = await metrics.QueryAsync(d.Id, MetricKind.MemoryUsedPercent, from, to, ct: ct);
            var temp = await metrics.QueryAsync(d.Id, MetricKind.TemperatureCelsius, from, to, ct: ct);
            if (cpu.Count == 0 && mem.Count == 0) continue;
            table.Add(d.Name,
                cpu.Count == 0 ? null : Math.Round(cpu.Average(x => x.Value), 1),
                cpu.Count == 0 ? null : Math.Round(cpu.Max(x => x.Value), 1),
                cpu.Count == 0 ? null : Math.Round(Percentile(cpu.Select(x => x.Value), 95), 1),
                mem.Count == 0 ? null : Math.Round(mem.Average(x => x.Value), 1),
                mem.Count == 0 ? null : Math.Round(mem.Max(x => x.Value), 1),
                temp.Count == 0 ? null : Math.Round(temp.Average(x => x.Value), 1),
                temp.Count == 0 ? null : Math.Round(temp.Max(x => x.Value), 1),
                cpu.Count < 10 ? null : Math.Round(Slope(cpu) * 86400, 3));
        }
        return table;
    }

    /// <summary>
    /// Exports monitoring log entries with a column set chosen by the report. Each name in
    /// report.Columns selects both a header and a cell.
    /// </summary>
    private static async Task<ReportTable> MonitorLogAsync(IServiceProvider sp, Report report, Dictionary<string, string> p, DateTime from, DateTime to, CancellationToken ct)
    {
        var repo = sp.GetRequiredService<IMonitorLogRepository>();
        var query = new MonitorLogQuery { FromUtc = from, ToUtc = to, InstanceId = ScopedInstanceId(p) };
        if (p.TryGetValue("deviceId", out var d) && int.TryParse(d, out var did)) query.DeviceId = did;
        if (p.TryGetValue("profileId", out var pr) && int.TryParse(pr, out var prof)) query.ProfileId = prof;
        if (p.TryGetValue("entryType", out var t) && Enum.TryParse<MonitorLogEntryType>(t, true, out var et)) query.EntryType = et;
        if (p.TryGetValue("success", out var s) && bool.TryParse(s, out var ok)) query.Success = ok;
        // maxRows is kept between 100 and 500,000, and defaults to 100,000 when missing or not a
        // number.
        var maxRows = p.TryGetValue("maxRows", out var m) && int.TryParse(m, out var mx) ? Math.Clamp(mx, 100, 500_000) : 100_000;

        var columns = (string.IsNullOrWhiteSpace(report.Columns)
                ? string.Join(',', MonitorLogColumns)
                : report.Columns)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(c => c.ToLowerInvariant()).ToList();
        // An unknown column name becomes its own header, and Cell gives it an empty value on every
        // row.
        var header = columns.Select(c => c switch
        {
            "timestamp" => "Timestamp (UTC)", "device" => "Device", "ip" => "IP", "type" => "Type",
            "status" => "Status", "rtt" => "RTT ms", "min" => "Min ms", "max" => "Max ms", "avg" => "Avg ms",
            "jitter" => "Jitter ms", "loss" => "Loss %", "ttl" => "TTL", "sent" => "Sent", "received" => "Received",
            "previousstatus" => "Previous Status", "devicestatus" => "Device Status", "message" => "Message",
            _ => c,
        }).ToArray();
        static object? Cell(string column, MonitorLogEntry e) => column switch
        {
            "timestamp" => e.TimestampUtc, "device" => e.DeviceName, "ip" => e.IpAddress,
            "type" => e.EntryType.ToString(), "status" => e.StatusText, "rtt" => e.RttMs,
            "min" => e.MinRttMs, "max" => e.MaxRttMs, "avg" => e.AvgRttMs,
            "jitter" => e.JitterMs, "loss" => e.PacketLossPercent, "ttl" => e.Ttl,
            "sent" => e.SentCount, "received" => e.ReceivedCount, "previousstatus" => e.PreviousStatus?.ToString(),
            "devicestatus" => e.Status?.ToString(), "message" => e.Message, _ => null,
        };

        // The query and row limit go to the repository in one call, and the rows come back already
        // capped.
        var entries = await repo.ExportAsync(query, maxRows, ct);
        var table = new ReportTable("Network Monitoring Log", header);
        foreach (var e in entries)
            table.Add(columns.Select(c => Cell(c, e)).ToArray());
        return table;
    }

    // ---------------------------------------------------------------- render

    private static ITabularPdfExporter Pdf { get; } = new TabularPdfExporter();

    /// <summary>Default column set for a Network Monitoring Log report.</summary>
    public static readonly IReadOnlyList<string> MonitorLogColumns =
        ["timestamp", "device", "ip", "type", "status", "rtt", "min", "max", "avg", "jitter", "loss", "ttl", "sent", "received", "previousstatus", "devicestatus", "message"];

    /// <summary>
    /// Turns a table into file bytes for the chosen format. CSV starts with the UTF-8 byte order
    /// mark. JSON adds report and range details around the columns and raw row values. Any format
    /// not listed becomes plain text.
    /// </summary>
    internal static byte[] Render(ReportTable table, ReportFormat format, Report report, DateTime from, DateTime to) => format switch
    {
        ReportFormat.Csv => Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(ToCsv(table))).ToArray(),
        ReportFormat.Json => JsonSerializer.SerializeToUtf8Bytes(new
        {
            Generator = "NetMon", Developer = "Sam Carter", report.Name,
            Type = report.Type.ToString(), Scope = ScopeText(table), ScopeName = table.Scope, GeneratedUtc = DateTime.UtcNow, RangeStartUtc = from, RangeEndUtc = to,
            table.Columns, table.Rows,
        }, new JsonSerializerOptions { WriteIndented = true }),
        ReportFormat.Html => Encoding.UTF8.GetBytes(ToHtml(table, report, from, to)),
        ReportFormat.Pdf => Pdf.Render(ToDocument(table, report, from, to)),
        _ => Encoding.UTF8.GetBytes(ToText(table, report, from, to)),
    };

    /// <summary>
    /// An empty or blank scope means the report was not limited to one monitoring instance.
    /// </summary>
    internal static string ScopeText(ReportTable table) => string.IsNullOrWhiteSpace(table.Scope) ? "All monitoring instances" : table.Scope;

    /// <summary>
    /// Headers and cells both go through Csv for quoting. Cells are first turned into text with
    /// Format, so numbers and dates use the invariant culture.
    /// </summary>
    internal static string ToCsv(ReportTable table)
    {
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(",", table.Columns.Select(Csv)));
        foreach (var row in table.Rows) sb.AppendLine(string.Join(",", row.Select(v => Csv(Format(v)))));
        return sb.ToString();
    }

    /// <summary>
    /// Builds a standalone HTML page with inline styles. The report name, title, scope, headers and
    /// every cell go through HTML encoding before being inserted.
    /// </summary>
    private static string ToHtml(ReportTable table, Report report, DateTime from, DateTime to)
    {
        string H(string s) => System.Net.WebUtility.HtmlEncode(s);
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>").Append(H(report.Name)).Append("</title>")
          .Append("<style>body{font-family:Segoe UI,Arial,sans-serif;margin:24px;color:#222}")
          .Append("table{border-collapse:collapse;width:100%;font-size:13px}")
          .Append("th,td{border:1px solid #ddd;padding:6px 8px;text-align:left;vertical-align:top;overflow-wrap:anywhere;word-break:break-word}")
          .Append("th{background:#f0f3f7}tr:nth-child(even){background:#fafbfc}.meta{color:#666;font-size:12px}</style></head><body>")
          .Append("<h1>").Append(H(table.Title)).Append("</h1>")
          .Append("<p class=\"meta\">").Append(H(report.Name)).Append(" &middot; ").Append(H(ScopeText(table))).Append(" &middot; ")
            .Append(from.ToString("u")).Append(" to ").Append(to.ToString("u")).Append(" &middot; ")
            .Append(table.Rows.Count).Append(" rows &middot; generated ").Append(DateTime.UtcNow.ToString("u")).Append("</p>")
          .Append("<table><thead><tr>");
        // Header cells keep their table order, and each row's cells are written in the same order
        // below.
        foreach (var c in table.Columns) sb.Append("<th>").Append(H(c)).Append("</th>");
        sb.Append("</tr></thead><tbody>");
        foreach (var row in table.Rows)
        {
            sb.Append("<tr>");
            foreach (var v in row) sb.Append("<td>").Append(H(Format(v))).Append("</td>");
            sb.Append("</tr>");
        }
        sb.Append("</tbody></table>")
          .Append("<p class=\"meta\">").Append("NetMon").Append(" &middot; Developed by ").Append("Sam Carter")
          .Append(" &middot; ").Append(H("Copyright © 2026 Sam Carter. All rights reserved.")).Append("</p>")
          .Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Lays the table out in fixed-width columns separated by two spaces. Cells longer than their
    /// column are wrapped onto extra lines of the same row.
    /// </summary>
    private static string ToText(ReportTable table, Report report, DateTime from, DateTime to)
    {
        var widths = table.Columns.Select((c, i) => Math.Max(c.Length, table.Rows.Count == 0 ? 0 : table.Rows.Max(r => Format(r[i]).Length)))
            .Select(w => Math.Min(w, MaxTextColumnWidth)).ToArray();
        var sb = new StringBuilder();
        sb.AppendLine($"{table.Title} - {report.Name}");
        sb.AppendLine($"Scope: {ScopeText(table)}");
        sb.AppendLine($"Range: {from:u} to {to:u}   Rows: {table.Rows.Count}   Generated: {DateTime.UtcNow:u}");
        sb.AppendLine();
        sb.AppendLine(string.Join("  ", table.Columns.Select((c, i) => c.PadRight(widths[i]))));
        sb.AppendLine(string.Join("  ", widths.Select(w => new string('-', w))));
        foreach (var row in table.Rows)
        {
            var wrapped = row.Select((v, i) => WrapToWidth(Format(v), widths[i])).ToArray();
            // A row takes as many lines as its tallest wrapped cell, and shorter cells are padded
            // with blanks on the extra lines.
            var tallest = wrapped.Length == 0 ? 1 : wrapped.Max(cell => cell.Count);
            for (var line = 0; line < tallest; line++)
                sb.AppendLine(string.Join("  ", wrapped.Select((cell, i) => (line < cell.Count ? cell[line] : string.Empty).PadRight(widths[i]))).TrimEnd());
        }
        sb.AppendLine();
        sb.AppendLine("NetMon - Developed by Sam Carter - Copyright © 2026 Sam Carter. All rights reserved.");
        return sb.ToString();
    }

    /// <summary>
    /// Splits text into lines no wider than width. It breaks first at each newline, then at the
    /// last space within the width, and cuts a word at the width when no space fits. Example: width
    /// 10 and "alpha beta gamma" give "alpha beta" and "gamma".
    /// </summary>
    private static List<string> WrapToWidth(string text, int width)
    {
        var lines = new List<string>();
        // A width of zero or less returns no lines, so the cell adds nothing to the row.
        if (width <= 0) return lines;
        foreach (var raw in text.Split('\n'))
        {
            var remaining = raw.Replace("\r", string.Empty).TrimEnd();
            // A blank line inside a cell is kept as an empty line, so embedded paragraph breaks
            // are preserved.
            if (remaining.Length == 0) { lines.Add(string.Empty); continue; }
            while (remaining.Length > width)
            {
                var breakAt = remaining.LastIndexOf(' ', Math.Min(width, remaining.Length - 1));
                // When the only space is at index 0, or there is none, the word is cut at the
                // width.
                if (breakAt <= 0) breakAt = width;
                lines.Add(remaining[..breakAt].TrimEnd());
                remaining = remaining[breakAt..].TrimStart();
            }
            if (remaining.Length > 0) lines.Add(remaining);
        }
        return lines;
    }

    /// <summary>
    /// Shared by every renderer except JSON and PDF, so cells read the same in CSV, HTML and text.
    /// Null becomes empty, and doubles keep at most three decimals. Example: 98.9583 becomes
    /// "98.958". A DateTime is printed as stored, without time zone conversion.
    /// </summary>
    private static string Format(object? v) => v switch
    {
        null => string.Empty,
        DateTime dt => dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        double d => d.ToString("0.###", CultureInfo.InvariantCulture),
        bool b => b ? "yes" : "no",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString() ?? string.Empty,
    };

    // ---------------------------------------------------------- small helpers

    internal static int? ScopedInstanceId(Dictionary<string, string> p) =>
        p.TryGetValue("instanceId", out var s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) && id > 0 ? id : null;

    /// <summary>
    /// Returns null when no positive instanceId parameter is given, which makes ScopeText say all
    /// instances. An id that no longer matches an instance still gets a label, so the report shows
    /// which scope was asked for.
    /// </summary>
    private static async Task<string?> ScopeNameAsync(IServiceProvider sp, Dictionary<string, string> p, CancellationToken ct)
    {
        if (ScopedInstanceId(p) is not { } id) return null;
        var instance = await sp.GetRequiredService<IMonitoringInstanceRepository>().GetByIdAsync(id, ct);
        return instance?.DisplayName ?? $"Instance {id} (no longer exists)";
    }

    /// <summary>Device filtering shared by the per-device reports.</summary>
    private static async Task<IReadOnlyList<Device>> FilterDevicesAsync(IDeviceRepository devices, Dictionary<string, string> p, CancellationToken ct)
    {
        var query = new DeviceQuery { PageSize = 1000, SortBy = "Name", InstanceId = ScopedInstanceId(p) };
        // A deviceId that parses as a number overrides every other filter, including instanceId,
        // and returns just that device.
        if (p.TryGetValue("deviceId", out var id) && int.TryParse(id, out var did))
            return await devices.ListByIdsAsync([did], ct);
        if (p.TryGetValue("site", out var site)) query.Site = site;
        if (p.TryGetValue("tag", out var tag)) query.Tag = tag;
        // Vendor and category are matched to enum names ignoring case. A value that does not parse
        // is ignored, not rejected.
        if (p.TryGetValue("vendor", out var vendor) && Enum.TryParse<DeviceVendor>(vendor, true, out var v)) query.Vendor = v;
        if (p.TryGetValue("category", out var cat) && Enum.TryParse<DeviceCategory>(cat, true, out var c)) query.Category = c;
        var all = new List<Device>();
        var page = 1;
        PagedResult<Device> res;
        do
        {
            // Fetches pages of 1000 devices sorted by name until the repository reports no next
            // page.
            query.Page = page++;
            res = await devices.SearchAsync(query, ct);
            all.AddRange(res.Items);
        } while (res.HasNext);
        return all;
    }

    /// <summary>
    /// Reads a flat JSON object into a case-insensitive map. String values are stored as their
    /// text, and other values as their raw JSON, so 5 becomes "5" and true becomes "true", which
    /// the int and bool parsing elsewhere still accepts.
    /// </summary>
    private static Dictionary<string, string> ParseParameters(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var doc = JsonDocument.Parse(json);
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var prop in doc.RootElement.EnumerateObject())
                result[prop.Name] = prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() ?? string.Empty : prop.Value.ToString();
            return result;
        }
        catch (JsonException) { return new(StringComparer.OrdinalIgnoreCase); }
    }

    /// <summary>Default report period: the last 7 days, or a span derived from the schedule.</summary>
    public const int DefaultManualRangeHours = 168;

    /// <summary>
    /// The range ends at now and starts rangeHours earlier when that parameter is a number.
    /// Otherwise the length follows the schedule: Weekly gives 168 hours, Monthly 720, and Manual
    /// uses DefaultManualRangeHours.
    /// </summary>
    private static (DateTime from, DateTime to) DefaultRange(Report report, DateTime now)
    {
        var p = ParseParameters(report.ParametersJson);
        var hours = p.TryGetValue("rangeHours", out var h) && int.TryParse(h, out var hv) ? hv : report.Schedule switch
        {
            ReportSchedule.Hourly => 1,
            ReportSchedule.Daily => 24,
            ReportSchedule.Weekly => 168,
            ReportSchedule.Monthly => 720,
            _ => DefaultManualRangeHours,
        };
        return (now.AddHours(-hours), now);
    }

    /// <summary>
    /// Finds the next scheduled time after now in the report's time zone and returns it as UTC. A
    /// time zone id that cannot be found falls back to UTC, and a missing ScheduleTime means 06:00.
    /// </summary>
    private static DateTime ComputeNextRun(Report report, DateTime now)
    {
        TimeZoneInfo tz;
        try { tz = TimeZoneInfo.FindSystemTimeZoneById(report.TimeZoneId); } catch (Exception) { tz = TimeZoneInfo.Utc; }
        var local = TimeZoneInfo.ConvertTimeFromUtc(now, tz);
        var time = report.ScheduleTime ?? TimeSpan.FromHours(6);
        DateTime next;
        switch (report.Schedule)
        {
            case ReportSchedule.Hourly:
                // Hourly ignores ScheduleTime and moves to the top of the next hour. Example:
                // 14:37 local becomes 15:00.
                next = new(local.Year, local.Month, local.Day, local.Hour, 0, 0);
                next = next.AddHours(1);
                break;
            case ReportSchedule.Daily:
                // Today at the set time if that is still ahead, otherwise tomorrow. Example: 06:00
                // checked at 07:10 gives tomorrow at 06:00.
                next = local.Date + time;
                if (next <= local) next = local.Date.AddDays(1) + time;
                break;
            case ReportSchedule.Weekly:
            {
                // ScheduleDay is taken modulo 7 as DayOfWeek, where 0 is Sunday. The default of 1
                // is Monday, and 7 becomes Sunday.
                var day = (DayOfWeek)(((report.ScheduleDay ?? 1) % 7));
                next = NextWeekday(local, day, time);
                break;
            }
            case ReportSchedule.Monthly:
            {
                // The day is kept between 1 and 28 so that every month has it.
                var day = Math.Clamp(report.ScheduleDay ?? 1, 1, 28);
                next = NextMonthDay(local, day, time);
                break;
            }
            default:
                // Any other schedule is pushed 100 years ahead, which keeps it from coming due.
                next = local.AddYears(100);
                break;
        }
        // A time that the spring-forward gap skips does not exist locally, and ConvertTimeToUtc
        // would throw for it, so it moves past the gap by the hour that the clocks jump.
        if (tz.IsInvalidTime(next)) next = next.AddHours(1);
        // The kind is set to Unspecified so the conversion reads next as wall-clock time in tz,
        // whatever kind the local value carried.
        return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(next, DateTimeKind.Unspecified), tz);

        static DateTime NextWeekday(DateTime local, DayOfWeek day, TimeSpan time)
        {
            // Moves forward one day at a time, at most seven steps, until the weekday matches and
            // the time is after now. Example: Monday 06:00 checked on Monday at 07:00 gives the
            // following Monday.
            var candidate = local.Date + time;
            while (candidate.DayOfWeek != day || candidate <= local) candidate = candidate.AddDays(1);
            return candidate;
        }

        static DateTime NextMonthDay(DateTime local, int day, TimeSpan time)
        {
            // Example: day 15 checked on the 20th gives the 15th of next month, at the set time.
            var candidate = new DateTime(local.Year, local.Month, day) + time;
            return candidate > local ? candidate : candidate.AddMonths(1);
        }
    }

    /// <summary>
    /// Converts bits per second to megabits, rounded to three decimals. Example: 1,234,567 becomes
    /// 1.235.
    /// </summary>
    internal static double Mbps(double bps) => Math.Round(bps / 1_000_000.0, 3);

    /// <summary>
    /// Percentile with linear interpolation between the two nearest sorted values. An empty input
    /// gives 0. Example: the 95th percentile of 11 values sits at index 9.5, halfway between the
    /// 10th and 11th sorted values.
    /// </summary>
    private static double Percentile(IEnumerable<double> values, double percentile)
    {
        var sorted = values.OrderBy(v => v).ToArray();
        if (sorted.Length == 0) return 0;
        var index = percentile / 100.0 * (sorted.Length - 1);
        var lower = (int)Math.Floor(index);
        var upper = (int)Math.Ceiling(index);
        return lower == upper ? sorted[lower] : sorted[lower] + (sorted[upper] - sorted[lower]) * (index - lower);
    }

    /// <summary>
    /// Least-squares slope of value against seconds since the first point, so the result is in
    /// units per second. It needs at least one point, and gives 0 when every timestamp is the same.
    /// </summary>
    private static double Slope(IReadOnlyList<MetricPoint> points)
    {
        var n = points.Count;
        var t0 = points[0].TimestampUtc;
        double sumX = 0, sumY = 0, sumXX = 0, sumXY = 0;
        foreach (var pt in points)
        {
            var x = (pt.TimestampUtc - t0).TotalSeconds;
            sumX += x; sumY += pt.Value; sumXX += x * x; sumXY += x * pt.Value;
        }
        var denom = n * sumXX - sumX * sumX;
        return denom == 0 ? 0 : (n * sumXY - sumX * sumY) / denom;
    }

    /// <summary>
    /// Example: 1 day 3 hours 5 minutes becomes "1d 3h 5m", and 90 seconds becomes "1m 30s". A
    /// duration under one day shows whole hours and minutes, and one under one hour shows minutes
    /// and seconds.
    /// </summary>
    private static string FormatDuration(TimeSpan d) => d.TotalDays >= 1
        ? $"{(int)d.TotalDays}d {d.Hours}h {d.Minutes}m"
        : d.TotalHours >= 1 ? $"{(int)d.TotalHours}h {d.Minutes}m" : $"{(int)d.TotalMinutes}m {d.Seconds}s";

    /// <summary>
    /// Formats not listed here get "txt", which matches Render writing plain text for them.
    /// </summary>
    private static string Extension(ReportFormat f) => f switch { ReportFormat.Csv => "csv", ReportFormat.Json => "json", ReportFormat.Html => "html", ReportFormat.Pdf => "pdf", _ => "txt" };

    /// <summary>
    /// Public so that callers outside this class can label a file without reading it;
    /// ReadOutputAsync uses it with the run's stored format.
    /// </summary>
    public static string ContentType(ReportFormat f) => f switch
    {
        ReportFormat.Csv => "text/csv", ReportFormat.Json => "application/json",
        ReportFormat.Html => "text/html", ReportFormat.Pdf => "application/pdf", _ => "text/plain",
    };

    /// <summary>
    /// A value is quoted only when it contains a comma, a quote or a newline, and quotes inside it
    /// are doubled. Example: He said "hi" becomes "He said ""hi""".
    /// </summary>
    internal static string Csv(string s) => !s.Contains(',') && !s.Contains('"') && !s.Contains('\n')
        ? s : "\"" + s.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Packs the table for the PDF exporter. The title is the report name, or the table title when
    /// the name is blank, and the context line gives the scope, range in UTC and row count.
    /// </summary>
    private static TabularDocument ToDocument(ReportTable table, Report report, DateTime from, DateTime to)
    {
        var context = $"{table.Title} - {ScopeText(table)} - {from:yyyy-MM-dd HH:mm} to {to:yyyy-MM-dd HH:mm} UTC - {table.Rows.Count} row(s)";
        return new TabularDocument(string.IsNullOrWhiteSpace(report.Name) ? table.Title : report.Name, context,
            table.Columns, table.Rows, DateTime.UtcNow);
    }
}
