/*
 * Matches each alert notification against cached notification rules, renders a subject with
 * plain-text and HTML bodies from the alert and device, and hands the message to the sender
 * registered for the rule's channel. DispatchAsync first refreshes the rule cache if it is stale,
 * then filters each rule by enabled flag, trigger, opt-in list, severity, device scope, quiet
 * hours and send history before sending. Quiet-hours and throttle skips, successes and failures
 * are written as NotificationLog rows in a fresh DI scope, and in the same save the rule's
 * counters are copied from the cached rule object to the stored row. The rule cache and the
 * per-rule send history are shared by concurrent dispatches, guarded by a semaphore and a lock
 * respectively.
 */
using System.Collections.Concurrent;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Infrastructure.Data;

namespace NetMon.Services.Notifications;

/// <summary>
/// Takes an alert event and fans it out to every enabled NotificationRule that matches it, then
/// delivers through the matching INotificationSender.
///
/// Design notes:
/// - Failure is isolated. One rule failing to deliver never stops the others.
/// - Rules are cached and refreshed every 5 min or on RulesChangedEvent, so a flapping device
///   does not hammer the database.
/// </summary>
public sealed class NotificationDispatcher : INotificationDispatcher
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IEnumerable<INotificationSender> _senders;
    private readonly ISettingsProvider _settings;
    private readonly IEventBus _events;
    private readonly ILogger<NotificationDispatcher> _logger;

    /// <summary>
    /// The whole list is swapped for a new one on reload, and readers take the reference without
    /// locking, so volatile makes a fresh list visible to other threads.
    /// </summary>
    private volatile IReadOnlyList<NotificationRule> _rules = Array.Empty<NotificationRule>();
    /// <summary>
    /// MinValue means "never loaded" and forces the next EnsureLoadedAsync to hit the database;
    /// resetting it is how invalidation works.
    /// </summary>
    private DateTime _loadedUtc = DateTime.MinValue;
    /// <summary>
    /// Ensures only one caller reloads rules at a time; the others wait and then see the fresh
    /// timestamp.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    // per-rule send history for throttle / maxPerHour
    private readonly Dictionary<int, Queue<DateTime>> _sentTimes = new();

    public NotificationDispatcher(
        IServiceScopeFactory scopeFactory,
        IEnumerable<INotificationSender> senders,
        ISettingsProvider settings,
        IEventBus events,
        ILogger<NotificationDispatcher> logger)
    {
        _scopeFactory = scopeFactory;
        _senders = senders;
        _settings = settings;
        _events = events;
        _logger = logger;

        _events.Subscribe<RulesChangedEvent>(e =>
        {
            // Only notification rule changes invalidate the cache, and the reload itself happens
            // lazily on the next dispatch.
            if (e.RuleKind == "notification") _loadedUtc = DateTime.MinValue;
        });
    }

    /// <summary>
    /// Rules are processed one after another, so a slow sender delays the rules after it; a
    /// cancellation thrown by a sender propagates and abandons the remaining rules.
    /// </summary>
    public async Task DispatchAsync(NotificationTrigger trigger, Alert alert, Device? device, CancellationToken ct = default)
    {
        // If loading fails, the previous rule list is kept and the next dispatch tries again.
        await EnsureLoadedAsync(ct);
        var utcNow = DateTime.UtcNow;

        // Rules the alert opted into explicitly (Alert.Rule.NotificationRuleIds).
        HashSet<int>? explicitIds = null;
        var optIn = alert.Rule?.NotificationRuleIds;
        if (!string.IsNullOrWhiteSpace(optIn))
        {
            // Ids that fail to parse or are not positive are dropped, e.g. "3, x, 5,,-2" gives {3,
            // 5}; if nothing survives, the set is empty and every rule is then skipped.
            explicitIds = optIn.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(s => int.TryParse(s, out var n) ? n : -1)
                .Where(n => n > 0)
                .ToHashSet();
        }

        foreach (var rule in _rules)
        {
            if (!rule.IsEnabled) continue;
            // HandlesTrigger is expected to decide whether this rule subscribes to the trigger
            // kind.
            if (!rule.HandlesTrigger(trigger)) continue;

            // Rules attached to the alert rule limit the candidates to those rules.
            // Nothing attached -> every rule is a candidate.
            if (explicitIds is not null && !explicitIds.Contains(rule.Id)) continue;

            // The severity floor applies only to raised and escalated alerts, so acknowledgements
            // and resolutions reach a rule whatever the alert's severity.
            if (trigger is NotificationTrigger.AlertRaised or NotificationTrigger.AlertEscalated &&
                alert.Severity < rule.MinimumSeverity) continue;

            // Device scope is checked before quiet hours and throttling, so rules that do not
            // cover the device never produce a log row.
            if (!MatchesDevice(rule, device)) continue;

            // Quiet hours suppress delivery unless the rule lets critical alerts through.
            if (IsQuietHours(rule, utcNow) && !(rule.QuietHoursOverrideOnCritical &&
                                                alert.Severity == AlertSeverity.Critical))
            {
                await LogAsync(rule, alert, trigger, NotificationStatus.Skipped, null, "Quiet hours", ct);
                continue;
            }

            // Quiet hours are tested before throttling, so a suppressed message does not count
            // toward the rule's hourly quota.
            if (IsThrottled(rule, utcNow))
            {
                await LogAsync(rule, alert, trigger, NotificationStatus.Skipped, null, "Throttled", ct);
                continue;
            }

            // With several senders on one channel, the first in the injected enumeration wins; a
            // missing sender is only logged, with no NotificationLog row.
            var sender = _senders.FirstOrDefault(s => s.Channel == rule.Channel);
            if (sender is null)
            {
                _logger.LogWarning("No sender registered for channel {Channel}.", rule.Channel);
                continue;
            }

            var message = Render(rule, trigger, alert, device);
            NotificationDeliveryResult result;

            try
            {
                // Any non-cancellation exception from the sender is turned into a failed result
                // carrying the exception message, so the loop continues with the next rule.
                result = await sender.SendAsync(rule, message, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                result = new NotificationDeliveryResult(false, null, null, ex.Message, TimeSpan.Zero);
            }

            // Failed attempts are recorded too, so they also count toward MaxPerHour and
            // ThrottleSeconds; this runs before LogAsync so the counters it persists already
            // include this attempt.
            RecordSent(rule, utcNow, result.Success);

            await LogAsync(rule, alert, trigger,
                result.Success ? NotificationStatus.Sent : NotificationStatus.Failed,
                message, result.Error, ct, result, message);

            // The warning goes to the application log in addition to the NotificationLog row
            // written above.
            if (!result.Success)
                _logger.LogWarning("Notification '{Rule}' via {Channel} failed: {Error}",
                    rule.Name, rule.Channel, result.Error);
        }
    }

    /// <summary>Sends a test message through the rule. Always sends, ignores quiet hours/throttle.</summary>
    public async Task<NotificationDeliveryResult> SendTestAsync(NotificationRule rule, CancellationToken ct = default)
    {
        // Unlike DispatchAsync, this path skips all filtering, records no send history, writes no
        // log row and lets sender exceptions propagate to the caller.
        var sender = _senders.FirstOrDefault(s => s.Channel == rule.Channel);
        if (sender is null)
            return new NotificationDeliveryResult(false, null, null, $"No sender for {rule.Channel}.", TimeSpan.Zero);

        // An Id of 0 marks the alert as synthetic; it is never saved.
        var fake = new Alert
        {
            Id = 0,
            Title = "NetMon test notification",
            Message = "This is a test message from NetMon sent through the '" + rule.Name + "' rule.",
            Severity = AlertSeverity.Info,
            State = AlertState.Active,
            DeviceName = "test-device",
            IpAddress = "192.0.2.1",
            RaisedUtc = DateTime.UtcNow
        };

        // Rendered as an AlertRaised notification without a device, so device-only placeholders
        // such as site and model come out empty.
        var message = Render(rule, NotificationTrigger.AlertRaised, fake, null);
        return await sender.SendAsync(rule, message, ct);
    }

    public async Task ReloadRulesAsync(CancellationToken ct = default)
    {
        // Forces the next load regardless of age; the semaphore still serialises it with any
        // concurrent load.
        _loadedUtc = DateTime.MinValue;
        await EnsureLoadedAsync(ct);
    }

    // ------------------------------------------------------------------
    // template rendering

    public static NotificationMessage Render(NotificationRule rule, NotificationTrigger trigger,
                                             Alert alert, Device? device)
    {
        const string appName = "NetMon";

        // Placeholder keys are looked up case-insensitively here, but Substitute replaces tokens
        // with the key's exact casing, so a template must write {device}, not {Device}. Missing
        // values become empty strings, and numbers use the "0.##" format, e.g. 12.5 stays "12.5"
        // and 3.0 becomes "3".
        var ph = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["trigger"]        = TriggerLabel(trigger),
            ["severity"]       = alert.Severity.ToString(),
            ["state"]          = alert.State.ToString(),
            ["title"]          = alert.Title,
            ["message"]        = alert.Message,
            ["device"]         = alert.DeviceName ?? device?.Name ?? string.Empty,
            ["ip"]             = alert.IpAddress  ?? device?.IpAddress ?? string.Empty,
            ["site"]           = device?.Site ?? string.Empty,
            ["location"]       = device?.Location ?? string.Empty,
            ["vendor"]         = device?.Vendor.ToString() ?? string.Empty,
            ["model"]          = device?.Model ?? string.Empty,
            ["value"]          = alert.CurrentValue?.ToString("0.##") ?? alert.TriggerValue?.ToString("0.##") ?? string.Empty,
            ["threshold"]      = alert.ThresholdValue?.ToString("0.##") ?? string.Empty,
            ["raised"]         = alert.RaisedUtc.ToString("yyyy-MM-dd HH:mm:ss 'UTC'"),
            ["time"]           = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss 'UTC'"),
            ["duration"]       = FormatDuration(alert.Duration),
            ["occurrences"]    = alert.OccurrenceCount.ToString(),
            ["alertId"]        = alert.Id.ToString(),
            ["acknowledgedBy"] = alert.AcknowledgedByUsername ?? string.Empty,
            ["note"]           = alert.AcknowledgementNote ?? string.Empty,
            ["product"]        = "NetMon",
            ["siteName"]       = appName
        };

        // With no template the subject has a fixed shape, e.g. "[NetMon] ALERT [Critical] Disk
        // full".
        var subject = string.IsNullOrWhiteSpace(rule.SubjectTemplate)
            ? $"[{appName}] {TriggerLabel(trigger)} [{alert.Severity}] {alert.Title}"
            : Substitute(rule.SubjectTemplate, ph);

        // ---------------- plain text body
        var text = new StringBuilder()
            .AppendLine($"{TriggerLabel(trigger)}: {alert.Title}")
            .AppendLine()
            .AppendLine($"Severity:   {alert.Severity}")
            .AppendLine($"Device:     {ph["device"]} ({ph["ip"]})")
            .AppendLine($"Raised:     {ph["raised"]}");

        text.AppendLine($"Duration:   {ph["duration"]}");
        text.AppendLine($"Occurrences:{alert.OccurrenceCount}");

        // The plain-text body carries the alert message unencoded; only the HTML body below is
        // escaped.
        text.AppendLine().AppendLine(alert.Message);

        // The acknowledgement line appears only when a username is set; the note may then be
        // empty.
        if (!string.IsNullOrEmpty(alert.AcknowledgedByUsername))
            text.AppendLine().AppendLine($"Acknowledged by {alert.AcknowledgedByUsername}: {alert.AcknowledgementNote}");

        text.AppendLine().AppendLine("-- NetMon by Brironex Calletro");

        // ---------------- HTML body
        string statusColour = SeverityColor(alert.Severity);

        // Both cells are HTML-encoded, so alert and device values cannot inject markup into the
        // table.
        static string Row(string k, string v) =>
            $"<tr><td style=\"padding:3px 12px 3px 0;color:#666\">{Html(k)}</td><td style=\"padding:3px 0\">{Html(v)}</td></tr>";

        // All styling is inline so the HTML renders without external stylesheets.
        var html = new StringBuilder()
            .Append("<div style=\"font-family:Segoe UI,Arial,sans-serif;font-size:14px;color:#222\">")
            .Append($"<div style=\"padding:10px 14px;border-left:6px solid {statusColour};background:#f5f7fa\">")
            .Append($"<strong>{Html(TriggerLabel(trigger))}</strong> &mdash; {Html(alert.Title)}</div>")
            .Append("<table style=\"margin-top:12px;border-collapse:collapse\">")
            .Append(Row("Severity", alert.Severity.ToString()))
            .Append(Row("Device", $"{ph["device"]} ({ph["ip"]})"))
            .Append(Row("Raised", ph["raised"]));

        html.Append(Row("Duration", ph["duration"]));
        html.Append(Row("Occurrences", alert.OccurrenceCount.ToString()));

        html.Append("</table>")
            .Append($"<p style=\"margin-top:12px\">{Html(alert.Message)}</p>");

        if (!string.IsNullOrEmpty(alert.AcknowledgedByUsername))
            html.Append($"<p><em>Acknowledged by {Html(alert.AcknowledgedByUsername)}: {Html(alert.AcknowledgementNote ?? string.Empty)}</em></p>");

        html.Append("<p style=\"color:#888;font-size:12px;margin-top:20px\">NetMon &middot; Copyright © 2026 Brironex Calletro. All rights reserved.</p></div>");

        // The placeholder dictionary is passed along so senders can run Substitute over their own
        // templates.
        return new NotificationMessage(
            Subject: subject,
            Body: text.ToString(),
            HtmlBody: html.ToString(),
            Severity: alert.Severity, Trigger: trigger, Alert: alert, Device: device,
            Placeholders: ph);
    }

    /// <summary>
    /// Replaces every occurrence of each {key} token; a token with no matching key is left as
    /// written, and one replacement value containing another token may be substituted again,
    /// depending on dictionary order.
    /// </summary>
    public static string Substitute(string template, IReadOnlyDictionary<string, string> placeholders)
    {
        var sb = new StringBuilder(template);
        foreach (var (k, v) in placeholders)
            sb.Replace("{" + k + "}", v);
        return sb.ToString();
    }

    /// <summary>
    /// Info and any severity not listed fall through to the default colour.
    /// </summary>
    public static string SeverityColor(AlertSeverity s) => s switch
    {
        AlertSeverity.Critical => "#c62828",
        AlertSeverity.Major    => "#e65100",
        AlertSeverity.Warning  => "#f9a825",
        AlertSeverity.Minor    => "#fbc02d",
        _                      => "#1976d2"
    };

    /// <summary>
    /// Triggers not listed fall back to their enum name in upper case.
    /// </summary>
    private static string TriggerLabel(NotificationTrigger t) => t switch
    {
        NotificationTrigger.AlertRaised       => "ALERT",
        NotificationTrigger.AlertAcknowledged => "ACKNOWLEDGED",
        NotificationTrigger.AlertResolved     => "RESOLVED",
        NotificationTrigger.AlertEscalated    => "ESCALATED",
        NotificationTrigger.ReportReady       => "REPORT",
        NotificationTrigger.ConfigurationChanged => "CONFIG CHANGE",
        _                                => t.ToString().ToUpperInvariant()
    };

    /// <summary>
    /// Shows the two largest units and truncates the rest, e.g. 1d 2h 3m 4s gives "1d 2h 3m", 90
    /// minutes gives "1h 30m", and 45 seconds gives "0m 45s".
    /// </summary>
    private static string FormatDuration(TimeSpan d)
    {
        if (d.TotalDays >= 1)  return $"{(int)d.TotalDays}d {d.Hours}h {d.Minutes}m";
        if (d.TotalHours >= 1) return $"{(int)d.TotalHours}h {d.Minutes}m";
        return $"{(int)d.TotalMinutes}m {d.Seconds}s";
    }

    private static string Html(string s) => System.Net.WebUtility.HtmlEncode(s);

    /// <summary>
    /// Every configured filter must pass (AND), while inside one comma list any single entry is
    /// enough (OR); unset filters do not restrict.
    /// </summary>
    private static bool MatchesDevice(NotificationRule rule, Device? device)
    {
        // Without a device, any device-scoped rule is excluded rather than treated as a match.
        if (device is null)
        {
            // No device context: only fall through if the rule is not device-specific.
            return string.IsNullOrWhiteSpace(rule.DeviceIds)
                   && string.IsNullOrWhiteSpace(rule.Tags)
                   && string.IsNullOrWhiteSpace(rule.Sites)
                   && rule.DeviceCategory is null;
        }

        // Ids are compared as trimmed strings, so "7, 12" matches device 12 but "012" would not.
        if (!string.IsNullOrWhiteSpace(rule.DeviceIds))
        {
            var ids = rule.DeviceIds.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (!ids.Contains(device.Id.ToString())) return false;
        }
        if (rule.DeviceCategory is not null && rule.DeviceCategory != device.Category) return false;

        // A device with no site is compared as an empty string, so it matches no listed site.
        if (!string.IsNullOrWhiteSpace(rule.Sites))
        {
            var sites = rule.Sites.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (!sites.Contains(device.Site ?? string.Empty, StringComparer.OrdinalIgnoreCase)) return false;
        }
        // Passes when at least one device tag appears in the rule's list, ignoring case.
        if (!string.IsNullOrWhiteSpace(rule.Tags))
        {
            var tags = rule.Tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (!device.TagList.Any(t => tags.Contains(t, StringComparer.OrdinalIgnoreCase))) return false;
        }
        return true;
    }

    private static bool IsQuietHours(NotificationRule rule, DateTime utcNow)
    {
        // A rule that leaves either bound unset never has quiet hours.
        if (!rule.RespectQuietHours || rule.QuietHoursStart is null || rule.QuietHoursEnd is null) return false;

        // Bounds are read as times of day in the server's local time zone, not the recipient's.
        var local = utcNow.ToLocalTime();
        var now = local.TimeOfDay;

        // handles windows that cross midnight (22:00 -> 06:00)
        if (rule.QuietHoursStart <= rule.QuietHoursEnd)
            return now >= rule.QuietHoursStart && now < rule.QuietHoursEnd;
        // For a window crossing midnight such as 22:00 to 06:00, 23:30 matches the first test and
        // 05:00 the second, while 07:00 matches neither. Equal start and end take the branch above
        // and are never quiet.
        return now >= rule.QuietHoursStart || now < rule.QuietHoursEnd;
    }

    /// <summary>
    /// Also prunes the rule's history: entries older than one hour are removed here, and only here.
    /// </summary>
    private bool IsThrottled(NotificationRule rule, DateTime now)
    {
        lock (_sentTimes)
        {
            // A rule with no history yet is never throttled.
            if (!_sentTimes.TryGetValue(rule.Id, out var q)) return false;

            while (q.Count > 0 && q.Peek() < now.AddHours(-1)) q.Dequeue();

            // For example, MaxPerHour 3 with three entries in the last hour blocks the send; 0 or
            // less disables the limit.
            if (rule.MaxPerHour > 0 && q.Count >= rule.MaxPerHour) return true;
            // The newest entry is at the tail of the queue; with ThrottleSeconds 60 and the last
            // attempt 20 seconds ago, the send is blocked.
            if (rule.ThrottleSeconds > 0 && q.Count > 0 && (now - q.Last()).TotalSeconds < rule.ThrottleSeconds)
                return true;
        }
        return false;
    }

    /// <summary>
    /// The history is kept in memory only and starts empty whenever a new dispatcher instance is
    /// created.
    /// </summary>
    private void RecordSent(NotificationRule rule, DateTime now, bool success)
    {
        lock (_sentTimes)
        {
            if (!_sentTimes.TryGetValue(rule.Id, out var q))
            {
                q = new Queue<DateTime>();
                _sentTimes[rule.Id] = q;
            }
            q.Enqueue(now);
        }
        // These counters live on the cached rule object, outside the lock, and are copied to the
        // database by LogAsync; a cache reload replaces the object with values from the database.
        rule.LastSentUtc = now;
        if (success) rule.SentCount++; else rule.FailureCount++;
    }

    /// <summary>
    /// The message parameter is not read; the subject and body for the log come from rendered,
    /// which is null for skip entries, so those rows carry no subject or body.
    /// </summary>
    private async Task LogAsync(NotificationRule rule, Alert alert, NotificationTrigger trigger,
                                NotificationStatus status, NotificationMessage? message, string? error,
                                CancellationToken ct,
                                NotificationDeliveryResult? result = null,
                                NotificationMessage? rendered = null)
    {
        try
        {
            // A new scope per log entry gives each write its own DbContext, since the dispatcher
            // outlives any single request scope.
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<NetMonDbContext>();

            // The target prefers the sender's reported target, then falls back to email, webhook
            // URL and SMS number in that order; skip entries record zero attempts and no sent
            // time.
            db.NotificationLogs.Add(new NotificationLog
            {
                RuleId       = rule.Id,
                AlertId      = alert.Id > 0 ? alert.Id : null,
                Channel      = rule.Channel,
                Trigger      = trigger,
                Status       = status,
                Target       = result?.Target ?? (rule.EmailTo ?? rule.WebhookUrl ?? rule.SmsTo),
                Subject      = rendered?.Subject,
                // Cap the body so long messages don't bloat the log table.
                Body         = rendered?.Body is { Length: > 8000 } b ? b[..8000] : rendered?.Body,
                QueuedUtc    = DateTime.UtcNow,
                SentUtc      = status == NotificationStatus.Sent ? DateTime.UtcNow : null,
                AttemptCount = status == NotificationStatus.Skipped ? 0 : 1,
                ResponseCode = result?.ResponseCode,
                ErrorMessage = error?.Length > 2000 ? error[..2000] : error,
                DurationMs   = (int?)result?.Elapsed.TotalMilliseconds
            });

            // Reloads the stored rule so the running counters can be saved; a rule deleted since
            // caching is simply not updated.
            var tracked = await db.NotificationRules.FindAsync(new object[] { rule.Id }, ct);
            if (tracked is not null)
            {
                tracked.LastSentUtc   = rule.LastSentUtc;
                tracked.SentCount     = rule.SentCount;
                tracked.FailureCount  = rule.FailureCount;
                // LastError is replaced only by a failure, so a later success or skip keeps the
                // previous error.
                tracked.LastError     = status == NotificationStatus.Failed ? error : tracked.LastError;
            }

            // The log row and the counter update are saved together in one SaveChangesAsync call.
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            // Logging failures, including cancellation during the save, are swallowed at debug
            // level so they never stop the remaining rules.
            _logger.LogDebug(ex, "Could not write notification log.");
        }
    }

    /// <summary>
    /// Double-checked reload: the unlocked test keeps the common fresh path cheap, and the second
    /// test inside the semaphore stops callers that waited from loading again.
    /// </summary>
    private async Task EnsureLoadedAsync(CancellationToken ct)
    {
        if (DateTime.UtcNow - _loadedUtc < TimeSpan.FromMinutes(5)) return;
        await _lock.WaitAsync(ct);
        try
        {
            if (DateTime.UtcNow - _loadedUtc < TimeSpan.FromMinutes(5)) return;
            using var scope = _scopeFactory.CreateScope();
            var repo = scope.ServiceProvider.GetRequiredService<IRepository<NotificationRule>>();
            // Only enabled rules are cached, even though DispatchAsync checks IsEnabled again.
            _rules = await repo.FindAsync(r => r.IsEnabled, ct);
            _loadedUtc = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            // On failure the timestamp is not updated, so every later call retries the load while
            // still using the previous list.
            _logger.LogWarning(ex, "Could not load notification rules.");
        }
        finally { _lock.Release(); }
    }
}
