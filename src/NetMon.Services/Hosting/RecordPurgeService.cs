/*
 * Counts and deletes aged records in five stores, chosen by PurgeScope. CountAsync and PurgeAsync
 * each compute their own cutoff from the current UTC time, so a preview followed by a purge uses a
 * slightly later cutoff for the purge. For alerts, counting goes through IAlertRepository, while
 * deletion goes through the generic repository and the unit of work and is limited to resolved or
 * closed states. Each successful purge writes one audit entry and one log line with the number
 * removed.
 */
using Microsoft.Extensions.Logging;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Services.Hosting;

/// <summary>
/// "Clear old records" for syslog, alerts, the monitor log, traps and flows. A record is old when it
/// was received (alerts: raised) before now minus the chosen age; an age of zero takes everything.
/// Alerts are the exception to a plain cut: only closed (resolved or closed) alerts are removable,
/// and open ones older than the cut are reported as protected and always kept.
/// </summary>
public sealed class RecordPurgeService : IRecordPurgeService
{
    /// <summary>
    /// These are the only states PurgeClosedAlertsAsync deletes; alerts in any other state are kept
    /// whatever their age.
    /// </summary>
    private static readonly AlertState[] ClosedStates = [AlertState.Resolved, AlertState.Closed];

    private readonly ISyslogRepository _syslog;
    private readonly IAlertRepository _alerts;
    private readonly IRepository<Alert> _alertRows;
    private readonly IMonitorLogRepository _monitorLog;
    private readonly ITrapRepository _traps;
    private readonly IFlowRepository _flows;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuditService _audit;
    private readonly ILogger<RecordPurgeService> _logger;

    public RecordPurgeService(
        ISyslogRepository syslog,
        IAlertRepository alerts,
        IRepository<Alert> alertRows,
        IMonitorLogRepository monitorLog,
        ITrapRepository traps,
        IFlowRepository flows,
        IUnitOfWork unitOfWork,
        IAuditService audit,
        ILogger<RecordPurgeService> logger)
    {
        _syslog = syslog;
        _alerts = alerts;
        _alertRows = alertRows;
        _monitorLog = monitorLog;
        _traps = traps;
        _flows = flows;
        _unitOfWork = unitOfWork;
        _audit = audit;
        _logger = logger;
    }

    public async Task<PurgePreview> CountAsync(PurgeScope scope, TimeSpan olderThan, CancellationToken ct = default)
    {
        // CountAsync does not reject a negative age: Cutoff clamps it to zero, so the preview
        // matches an age of zero, while PurgeAsync refuses the same input.
        var cutoff = Cutoff(olderThan);
        switch (scope)
        {
            case PurgeScope.Syslog:
                return new PurgePreview(await _syslog.CountOlderThanAsync(cutoff, ct), await _syslog.CountAsync(ct), 0);
            case PurgeScope.MonitorLog:
                return new PurgePreview(await _monitorLog.CountOlderThanAsync(cutoff, ct), await _monitorLog.CountAsync(ct), 0);
            case PurgeScope.Traps:
                return new PurgePreview(await _traps.CountOlderThanAsync(cutoff, ct), await _traps.CountAsync(ct), 0);
            case PurgeScope.Flows:
                return new PurgePreview(await _flows.CountOlderThanAsync(cutoff, ct), await _flows.CountAsync(ct), 0);
            case PurgeScope.Alerts:
                var older = await _alerts.CountOlderThanAsync(cutoff, ct);
                // The query's time bounds are inclusive, the purge's cut is not.
                var openOlder = await _alerts.CountAsync(new AlertQuery { OpenOnly = true, ToUtc = cutoff.AddTicks(-1) }, ct);
                // The removable count is all older alerts minus the open ones among them. For
                // example, 40 older alerts with 6 open gives a preview of 34 removable and 6
                // protected.
                return new PurgePreview(older - openOlder, await _alerts.CountAsync(ct), openOlder);
            default:
                throw new ArgumentOutOfRangeException(nameof(scope), scope, null);
        }
    }

    public async Task<Result<int>> PurgeAsync(PurgeScope scope, TimeSpan olderThan, CancellationToken ct = default)
    {
        // A negative age is rejected before anything is deleted or audited, and the caller
        // receives a Validation failure.
        if (olderThan < TimeSpan.Zero)
        {
            return Result<int>.Failure("The age to clear from cannot be negative.", ResultErrorKind.Validation);
        }

        var cutoff = Cutoff(olderThan);
        var removed = scope switch
        {
            PurgeScope.Syslog => await _syslog.DeleteOlderThanAsync(cutoff, ct),
            PurgeScope.MonitorLog => await _monitorLog.DeleteOlderThanAsync(cutoff, null, ct),
            PurgeScope.Traps => await _traps.DeleteOlderThanAsync(cutoff, ct),
            PurgeScope.Flows => await _flows.DeleteOlderThanAsync(cutoff, ct),
            PurgeScope.Alerts => await PurgeClosedAlertsAsync(cutoff, ct),
            _ => throw new ArgumentOutOfRangeException(nameof(scope), scope, null),
        };

        // The audit entry is written on every successful purge, even when nothing was removed. The
        // scope name fills both of the last two text arguments.
        await _audit.RecordAsync(AuditAction.Delete,
            $"Cleared {removed} {Noun(scope)} older than {Describe(olderThan)}", "Purge", scope.ToString(), scope.ToString(), ct: ct);
        _logger.LogInformation("Purged {Count} {Scope} records older than {Cutoff:u}", removed, scope, cutoff);
        return Result<int>.Success(removed);
    }

    /// <summary>
    /// IAlertRepository.DeleteOlderThanAsync takes open alerts too, so closed ones are removed here
    /// through the generic repository instead.
    /// </summary>
    private async Task<int> PurgeClosedAlertsAsync(DateTime cutoff, CancellationToken ct)
    {
        // The cut is strict, so an alert raised exactly at the cutoff stays. Matching rows are
        // loaded, then removed one by one, and the returned count is the number of rows loaded.
        var closed = await _alertRows.FindAsync(a => ClosedStates.Contains(a.State) && a.RaisedUtc < cutoff, ct);
        foreach (var alert in closed)
        {
            _alertRows.Remove(alert);
        }
        // The removals are committed only by this save, which happens after all matching rows have
        // been marked.
        await _unitOfWork.SaveChangesAsync(ct);
        return closed.Count;
    }

    /// <summary>
    /// A negative age is treated as zero, so the cutoff is the current time and everything received
    /// before it qualifies.
    /// </summary>
    private static DateTime Cutoff(TimeSpan olderThan) =>
        DateTime.UtcNow - (olderThan < TimeSpan.Zero ? TimeSpan.Zero : olderThan);

    /// <summary>
    /// The default arm covers Flows and any other value that is not listed.
    /// </summary>
    private static string Noun(PurgeScope scope) => scope switch
    {
        PurgeScope.Syslog => "syslog messages",
        PurgeScope.Alerts => "closed alerts",
        PurgeScope.MonitorLog => "monitor log entries",
        PurgeScope.Traps => "traps",
        _ => "flow records",
    };

    /// <summary>
    /// Ages of a day or more are shown in days, and shorter ones in hours, to one decimal. For
    /// example, 36 hours gives "1.5 day(s)" and 90 minutes gives "1.5 hour(s)".
    /// </summary>
    private static string Describe(TimeSpan age) => age == TimeSpan.Zero
        ? "now (everything)"
        : age.TotalDays >= 1 ? $"{age.TotalDays:0.#} day(s)" : $"{age.TotalHours:0.#} hour(s)";
}
