using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Infrastructure.Data;
using NetMon.Tests.Infrastructure;
using NetMon.Tests.Web;

namespace NetMon.Tests.Jobs;

/// <summary>
/// The program on a database of its own, set up and signed in. Devices are driven through the REST
/// API; alert rules, alerts, maintenance windows and notification rules have no REST endpoints, so
/// they are driven through the same program services the Blazor pages call.
/// </summary>
public sealed class AlertingProgram : ProgramFixture
{
    /// <summary>Runs <paramref name="work"/> in a scope of the program's own services.</summary>
    public async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> work)
    {
        // The scope is disposed only after the awaited work finishes, so any service resolved from
        // it stays usable for the whole call. Each call gets its own services, so no tracked rows
        // carry over from one call to the next.
        await using var scope = Services.CreateAsyncScope();
        return await work(scope.ServiceProvider);
    }

    /// <summary>
    /// Wraps the work so the generic overload can run it, returning 0 as a result that is thrown
    /// away.
    /// </summary>
    public Task InScopeAsync(Func<IServiceProvider, Task> work) => InScopeAsync(async sp => { await work(sp); return 0; });

    /// <summary>
    /// Id of the credential row. It stays null until the first CredentialAsync call stores it, and
    /// from then on the same id is reused for every device body.
    /// </summary>
    private int? _credential;

    /// <summary>The SNMP credential for the snmpd stand-in (community public), added once.</summary>
    public async Task<int> CredentialAsync()
    {
        // StandIns.Start runs on every call, including calls that go on to return the cached id.
        StandIns.Start("snmp");
        // The ??= posts the credential only while _credential is null and caches the "id" from the
        // JSON response; later calls skip the POST.
        return _credential ??= (await JsonAsync(await Client.PostAsJsonAsync("/api/v1/credentials", new
        {
            name = "snmp-public", type = "SnmpV1V2c", snmpVersion = "V2c", readCommunity = "public", isEnabled = true,
        }))).GetProperty("id").GetInt32();
    }

    /// <summary>
    /// A device body polled by SNMP only and marked down at its first failed poll: every 127/8
    /// address answers ping, so only SNMP can find 127.0.0.9 silent.
    /// </summary>
    public async Task<object> BodyAsync(string name, string ip, bool scheduled = true) => new
    {
        ipAddress = ip, name, snmpCredentialId = await CredentialAsync(), isIcmpEnabled = false, downAfterFailures = 1,
        isMonitoringEnabled = scheduled,
    };

    /// <summary>Adds a device polled from the snmpd stand-in (127.0.0.1); unless scheduled, only the test polls it.</summary>
    public async Task<int> AddSnmpdAsync(string name, bool scheduled = true) => await AddDeviceAsync(await BodyAsync(name, "127.0.0.1", scheduled));

    /// <summary>
    /// The anonymous body is serialized as JSON, so its camel-case property names must match what
    /// the devices endpoint reads. The new device's id is taken from the response.
    /// </summary>
    public async Task<int> AddDeviceAsync(object body) =>
        (await JsonAsync(await Client.PostAsJsonAsync("/api/v1/devices", body))).GetProperty("id").GetInt32();

    /// <summary>Points the device at <paramref name="ip"/> (127.0.0.9: nothing answers SNMP) and polls it.</summary>
    public async Task<string?> MoveAndPollAsync(int deviceId, string name, string ip)
    {
        // The PUT resends the full BodyAsync body with the default scheduled true. A device added
        // with scheduled false becomes scheduled after a move, and it keeps ICMP off and
        // downAfterFailures 1.
        await JsonAsync(await Client.PutAsJsonAsync($"/api/v1/devices/{deviceId}", await BodyAsync(name, ip)));
        return await PollAsync(deviceId);
    }

    public async Task<string?> PollAsync(int deviceId)
    {
        // Asks for an immediate poll with no request body and returns the response's "outcome".
        // Tests expect "Success", "Skipped", or any other value for a failed poll.
        return (await JsonAsync(await Client.PostAsync($"/api/v1/devices/{deviceId}/poll", null))).GetProperty("outcome").GetString();
    }

    /// <summary>
    /// The new scope and AsNoTracking return rows as they are stored right now. Ordering by Id lets
    /// callers use First, Last and Single in creation order.
    /// </summary>
    public Task<List<Alert>> AlertsAsync(int deviceId) => InScopeAsync(sp => sp.GetRequiredService<NetMonDbContext>()
        .Alerts.AsNoTracking().Where(a => a.DeviceId == deviceId).OrderBy(a => a.Id).ToListAsync());

    /// <summary>The alerts raised by <paramref name="ruleId"/>, with or without a device.</summary>
    public Task<List<Alert>> RuleAlertsAsync(int ruleId) => InScopeAsync(sp => sp.GetRequiredService<NetMonDbContext>()
        .Alerts.AsNoTracking().Where(a => a.RuleId == ruleId).OrderBy(a => a.Id).ToListAsync());

    /// <summary>Waits (every 100 ms, up to 30 s) for the device's alerts to satisfy <paramref name="condition"/>.</summary>
    public async Task<Alert> WaitForAlertAsync(int deviceId, Func<Alert, bool> condition, string what)
    {
        // The deadline is fixed before the first query. A match found on the last pass still
        // returns, because the deadline is checked only after a miss.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            // The condition runs in memory over the device's alerts and picks the first match in
            // Id order.
            var found = (await AlertsAsync(deviceId)).FirstOrDefault(condition);
            if (found is not null) return found;
            // Once the deadline has passed, this assertion throws, which ends the loop and names
            // the awaited alert in the failure message.
            Assert.True(DateTime.UtcNow < deadline, $"Timed out waiting for {what}.");
            await Task.Delay(100);
        }
    }

    /// <summary>Adds a threshold rule that every poll of the device breaches (CPU above -1).</summary>
    public Task<AlertRule> AddCpuRuleAsync(int deviceId, Action<AlertRule>? shape = null)
    {
        // GreaterThan -1 is met by any reading of zero or more (for example, 0 > -1), so every
        // successful poll breaches this device-scoped rule.
        var rule = new AlertRule
        {
            Name = "cpu above -1", Scope = AlertRuleScope.Device, DeviceId = deviceId, ConditionType = AlertConditionType.Threshold,
            MetricKind = MetricKind.CpuUtilizationPercent, Operator = ComparisonOperator.GreaterThan, Threshold = -1,
        };
        // shape runs before the insert, so callers' changes (name, notification ids, re-notify
        // interval, escalation) are stored in the same save.
        shape?.Invoke(rule);
        return AddAsync(rule);
    }

    /// <summary>Saves a new row as the pages do, then reloads the engine's rules.</summary>
    public Task<T> AddAsync<T>(T row) where T : class => InScopeAsync(async sp =>
    {
        // The row is added and saved in one scope. Callers read rule.Id and window.Id from the
        // returned object after this save.
        await sp.GetRequiredService<IRepository<T>>().AddAsync(row);
        await sp.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
        // The reload runs after SaveChangesAsync, so it comes after the new row is stored.
        await sp.GetRequiredService<IAlertEngine>().ReloadRulesAsync();
        return row;
    });

    /// <summary>Loads a row, changes it and saves it as the pages do, then reloads the engine's rules.</summary>
    public Task UpdateAsync<T>(int id, Action<T> change) where T : class => InScopeAsync(async sp =>
    {
        // No explicit update call is made. The change reaches the database only through the unit
        // of work's save in this same scope.
        var row = await sp.GetRequiredService<IRepository<T>>().GetByIdAsync(id);
        // An unknown id fails the test here, before change is ever given a null row.
        Assert.NotNull(row);
        change(row);
        await sp.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
        await sp.GetRequiredService<IAlertEngine>().ReloadRulesAsync();
    });

    /// <summary>
    /// Follows the same load, save and reload order as UpdateAsync, but removes the row. The reload
    /// comes after the delete is saved.
    /// </summary>
    public Task DeleteAsync<T>(int id) where T : class => InScopeAsync(async sp =>
    {
        var repository = sp.GetRequiredService<IRepository<T>>();
        var row = await repository.GetByIdAsync(id);
        Assert.NotNull(row);
        repository.Remove(row);
        await sp.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
        await sp.GetRequiredService<IAlertEngine>().ReloadRulesAsync();
    });
}

/// <summary>
/// The alerting jobs, one short test each through the program, each on a database of its own; they
/// run one after another in one collection.
/// </summary>
public static class AlertingJobTests
{
    /// <summary>Alert rules: a threshold rule is created, edited, disabled, enabled and deleted, and fires from polled values.</summary>
    [Collection("Program")]
    public class AlertRules(AlertingProgram program) : IClassFixture<AlertingProgram>
    {
        /// <summary>
        /// Covers edit, disable, enable and delete of one threshold rule on a scheduled device.
        /// </summary>
        [Fact]
        public async Task A_threshold_rule_is_edited_toggled_fires_from_polled_values_and_is_deleted()
        {
            var device = await program.AddSnmpdAsync("snmpd-rules");
            // The rule is created under a different name and renamed below, so the final read
            // proves the edit was stored.
            var rule = await program.AddCpuRuleAsync(device, r => r.Name = "cpu low");
            // Name, severity and the disabled flag change in one save. The poll that follows
            // succeeds but must leave no alert for this rule.
            await program.UpdateAsync<AlertRule>(rule.Id, r => { r.Name = "cpu above -1"; r.Severity = AlertSeverity.Major; r.IsEnabled = false; });
            Assert.Equal("Success", await program.PollAsync(device));
            // Checked as soon as the poll returns, with no waiting.
            Assert.DoesNotContain(await program.AlertsAsync(device), a => a.RuleId == rule.Id);

            // After re-enabling, the next poll's CPU reading breaches -1, so an alert for this
            // rule is awaited.
            await program.UpdateAsync<AlertRule>(rule.Id, r => r.IsEnabled = true);
            Assert.Equal("Success", await program.PollAsync(device));
            var raised = await program.WaitForAlertAsync(device, a => a.RuleId == rule.Id, "the threshold alert");
            // The raised alert must be Active, carry Major from the edit, and hold the rule's
            // threshold of -1 as ThresholdValue.
            Assert.Equal((AlertState.Active, AlertSeverity.Major, -1d), (raised.State, raised.Severity, raised.ThresholdValue));

            // Reloads the rule in a new scope to confirm the stored name and that it is enabled
            // again after the earlier toggle.
            var edited = await program.InScopeAsync(sp => sp.GetRequiredService<IRepository<AlertRule>>().GetByIdAsync(rule.Id));
            Assert.Equal(("cpu above -1", true), (edited!.Name, edited.IsEnabled));
            // After the delete, GetByIdAsync for the same id must return null.
            await program.DeleteAsync<AlertRule>(rule.Id);
            Assert.Null(await program.InScopeAsync(sp => sp.GetRequiredService<IRepository<AlertRule>>().GetByIdAsync(rule.Id)));
        }
    }

    /// <summary>Alerts: a device going down raises the down alert, which is acknowledged, un-acknowledged and resolved when it is back.</summary>
    [Collection("Program")]
    public class Alerts(AlertingProgram program) : IClassFixture<AlertingProgram>
    {
        [Fact]
        public async Task A_down_device_raises_an_alert_acknowledged_and_resolved_when_it_answers_again()
        {
            var device = await program.AddSnmpdAsync("snmpd-down");
            Assert.Equal("Success", await program.PollAsync(device));
            Assert.NotEqual("Success", await program.MoveAndPollAsync(device, "snmpd-down", "127.0.0.9"));

            // Waits specifically for an Active Unreachable alert, not for any alert on the device.
            var down = await program.WaitForAlertAsync(device,
                a => a.ConditionType == AlertConditionType.Unreachable && a.State == AlertState.Active, "the down alert");
            Assert.Equal(AlertSeverity.Critical, down.Severity);
            // The open-by-severity counts must include at least one Critical; the check is at
            // least one rather than exactly one.
            var counts = await program.InScopeAsync(sp => sp.GetRequiredService<IAlertRepository>().CountOpenBySeverityAsync());
            Assert.True(counts.GetValueOrDefault(AlertSeverity.Critical) >= 1);

            // Acknowledges with a note and asserts IsSuccess inside the scope. The stored
            // AcknowledgedUtc is then set, and un-acknowledging clears it again.
            await program.InScopeAsync(async sp => Assert.True((await sp.GetRequiredService<IAlertEngine>().AcknowledgeAsync(down.Id, "looking at it")).IsSuccess));
            Assert.NotNull((await program.AlertsAsync(device)).Single(a => a.Id == down.Id).AcknowledgedUtc);
            await program.InScopeAsync(async sp => Assert.True((await sp.GetRequiredService<IAlertEngine>().UnacknowledgeAsync(down.Id)).IsSuccess));
            Assert.Null((await program.AlertsAsync(device)).Single(a => a.Id == down.Id).AcknowledgedUtc);

            Assert.Equal("Success", await program.MoveAndPollAsync(device, "snmpd-down", "127.0.0.1"));
            await program.WaitForAlertAsync(device, a => a.Id == down.Id && a.State == AlertState.Resolved, "the down alert to resolve");
        }
    }

    /// <summary>Maintenance windows: an active one-off window suppresses the down alert; the window is disabled and deleted.</summary>
    [Collection("Program")]
    public class Maintenance(AlertingProgram program) : IClassFixture<AlertingProgram>
    {
        [Fact]
        public async Task A_window_covering_the_device_suppresses_its_down_alert_and_is_disabled_and_deleted()
        {
            var device = await program.AddSnmpdAsync("snmpd-maint");
            Assert.Equal("Success", await program.PollAsync(device));
            // The window started five minutes ago and ends in an hour, so it covers the coming
            // failed poll. The device is linked through MaintenanceWindowDevice, and
            // ShowMaintenanceStatus is false.
            var window = await program.AddAsync(new MaintenanceWindow
            {
                Name = "patching", StartUtc = DateTime.UtcNow.AddMinutes(-5), EndUtc = DateTime.UtcNow.AddHours(1),
                Devices = [new MaintenanceWindowDevice { DeviceId = device }], ShowMaintenanceStatus = false,
            });

            // The failed poll happens while the window is active.
            Assert.NotEqual("Success", await program.MoveAndPollAsync(device, "snmpd-maint", "127.0.0.9"));
            var alert = await program.WaitForAlertAsync(device, a => a.ConditionType == AlertConditionType.Unreachable, "the down alert");
            // The down alert is still stored, but as Suppressed with MaintenanceWindow as the
            // reason.
            Assert.Equal((AlertState.Suppressed, SuppressionReason.MaintenanceWindow), (alert.State, alert.SuppressionReason));

            // The window is disabled and then deleted; only its absence after the delete is
            // asserted.
            await program.UpdateAsync<MaintenanceWindow>(window.Id, w => w.IsEnabled = false);
            await program.DeleteAsync<MaintenanceWindow>(window.Id);
            Assert.Null(await program.InScopeAsync(sp => sp.GetRequiredService<IRepository<MaintenanceWindow>>().GetByIdAsync(window.Id)));
        }
    }

    /// <summary>Notifications: a webhook rule's test reaches the HTTP receiver, a real down alert is delivered and counted, a bad URL fails.</summary>
    [Collection("Program")]
    public class Notifications(AlertingProgram program) : IClassFixture<AlertingProgram>
    {
        /// <summary>
        /// Reads every .json file in the receiver's directory as one request and keeps those whose
        /// "path" matches. Files left by other tests are read too; the per-test Guid in each path
        /// keeps the counts apart.
        /// </summary>
        internal static List<JsonElement> RequestsTo(string path) => Directory.GetFiles("/tmp/netmon-http-receiver", "*.json")
            .Select(f => JsonDocument.Parse(File.ReadAllText(f)).RootElement)
            .Where(r => r.GetProperty("path").GetString() == path)
            .ToList();

        [Fact]
        public async Task Send_test_and_a_real_alert_reach_the_receiver_and_a_bad_url_is_recorded_as_failed()
        {
            StandIns.Start("http-receiver");
            // The "N" format gives 32 hex digits without hyphens, which makes every hook path
            // unique to this run.
            var id = Guid.NewGuid().ToString("N");
            // Both rules are stored before anything is sent.
            var hook = await program.AddAsync(new NotificationRule
            {
                Name = "hook", Channel = NotificationChannel.Webhook, WebhookUrl = $"http://127.0.0.1:8025/hook/{id}",
            });
            var bad = await program.AddAsync(new NotificationRule
            {
                Name = "bad", Channel = NotificationChannel.Webhook, WebhookUrl = "http://127.0.0.9:1/nowhere",
            });

            // Only the good hook is test-sent. If Success is false, Error becomes the assertion
            // message.
            var test = await program.InScopeAsync(sp => sp.GetRequiredService<INotificationDispatcher>().SendTestAsync(hook));
            Assert.True(test.Success, test.Error);
            // Exactly one request has reached this hook's path at this point.
            Assert.Single(RequestsTo($"/hook/{id}"));

            var device = await program.AddSnmpdAsync("snmpd-notify");
            Assert.Equal("Success", await program.PollAsync(device));
            // A real down alert now follows the same failure path as in the Alerts test.
            Assert.NotEqual("Success", await program.MoveAndPollAsync(device, "snmpd-notify", "127.0.0.9"));

            // Waits until the good rule shows SentCount at least 1 with LastSentUtc set, and the
            // bad rule shows FailureCount at least 1; only then is LastError checked.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                var rules = await program.InScopeAsync(sp => sp.GetRequiredService<NetMonDbContext>()
                    .NotificationRules.AsNoTracking().Where(r => r.Id == hook.Id || r.Id == bad.Id).ToListAsync());
                var sent = rules.Single(r => r.Id == hook.Id);
                var failed = rules.Single(r => r.Id == bad.Id);
                if (sent.SentCount >= 1 && sent.LastSentUtc is not null && failed.FailureCount >= 1)
                {
                    Assert.False(string.IsNullOrEmpty(failed.LastError));
                    break;
                }
                Assert.True(DateTime.UtcNow < deadline, "The down alert was not delivered and counted.");
                await Task.Delay(100);
            }
            // Two requests are expected on the good path: the earlier test send plus the real
            // alert's delivery.
            Assert.Equal(2, RequestsTo($"/hook/{id}").Count);
        }
    }

    /// <summary>An alert rule's chosen notification rules: the raised alert reaches those and no other.</summary>
    [Collection("Program")]
    public class ChosenNotifications(AlertingProgram program) : IClassFixture<AlertingProgram>
    {
        [Fact]
        public async Task A_raised_alert_reaches_only_the_notification_rules_its_rule_chose()
        {
            StandIns.Start("http-receiver");
            var id = Guid.NewGuid().ToString("N");
            var hooks = new List<NotificationRule>();
            // Each URL starts with the rule's name, so RequestsTo can tell the three receivers
            // apart.
            foreach (var name in new[] { "chosen-a", "chosen-b", "other" })
            {
                hooks.Add(await program.AddAsync(new NotificationRule
                {
                    Name = name, Channel = NotificationChannel.Webhook, WebhookUrl = $"http://127.0.0.1:8025/{name}/{id}",
                }));
            }
            var device = await program.AddSnmpdAsync("snmpd-chosen");
            // NotificationRuleIds holds a comma-separated list of ids, for example "4,5" for the
            // first two hooks; "other" is left out.
            var rule = await program.AddCpuRuleAsync(device, r => r.NotificationRuleIds = $"{hooks[0].Id},{hooks[1].Id}");

            Assert.Equal("Success", await program.PollAsync(device));
            // Waits until the alert records at least one notification before reading the
            // receiver's files.
            await program.WaitForAlertAsync(device, a => a.RuleId == rule.Id && a.NotificationsSent >= 1, "the alert's notifications");
            // In hooks order, the two chosen rules got requests and "other" got none.
            Assert.Equal([true, true, false], hooks.Select(h => Notifications.RequestsTo($"/{h.Name}/{id}").Count > 0));
        }
    }

    /// <summary>Re-notification: an open alert is re-sent while its rule is enabled and no more once it is disabled.</summary>
    [Collection("Program")]
    public class Renotify(AlertingProgram program) : IClassFixture<AlertingProgram>
    {
        [Fact]
        public async Task A_disabled_rule_no_longer_re_notifies_its_open_alert()
        {
            var device = await program.AddSnmpdAsync("snmpd-renotify");
            // A one-second re-notify interval lets a short delay make the open alert due again.
            var rule = await program.AddCpuRuleAsync(device, r => r.RenotifyIntervalSeconds = 1);
            Assert.Equal("Success", await program.PollAsync(device));
            var alert = await program.WaitForAlertAsync(device, a => a.RuleId == rule.Id && a.NotificationsSent >= 1, "the alert");
            // The engine is taken from the root provider, so the sweeps below run outside any test
            // scope.
            var engine = program.Services.GetRequiredService<IAlertEngine>();
            async Task<int> SentAfterSweepAsync()
            {
                // 1100 ms passes the 1 s interval before each sweep, so an enabled rule's alert is
                // due to be re-sent.
                await Task.Delay(1100);
                await engine.RunHousekeepingAsync();
                return (await program.AlertsAsync(device)).Single(a => a.Id == alert.Id).NotificationsSent;
            }

            // After one sweep, the count must be higher than when the alert was first seen.
            var sent = await SentAfterSweepAsync();
            Assert.True(sent > alert.NotificationsSent);
            // Once the rule is disabled, a further due sweep must leave the count exactly where it
            // was.
            await program.UpdateAsync<AlertRule>(rule.Id, r => r.IsEnabled = false);
            Assert.Equal(sent, await SentAfterSweepAsync());
        }
    }

    /// <summary>
    /// Maintenance windows' options: a window that suspends polling skips the device's polls, one that
    /// shows maintenance holds it at Maintenance, and its polled status comes back after the window.
    /// </summary>
    [Collection("Program")]
    public class MaintenanceOptions(AlertingProgram program) : IClassFixture<AlertingProgram>
    {
        [Fact]
        public async Task A_window_suspends_polls_and_shows_maintenance_until_it_ends()
        {
            var device = await program.AddSnmpdAsync("snmpd-window");
            Assert.Equal("Success", await program.PollAsync(device));
            // ContinuePolling false should make polls skip, and ShowMaintenanceStatus true should
            // show Maintenance while the window covers now.
            var window = await program.AddAsync(new MaintenanceWindow
            {
                Name = "suspended", StartUtc = DateTime.UtcNow.AddMinutes(-5), EndUtc = DateTime.UtcNow.AddHours(1),
                Devices = [new MaintenanceWindowDevice { DeviceId = device }], ContinuePolling = false, ShowMaintenanceStatus = true,
            });
            // Reads the device's current JSON over the REST API.
            async Task<JsonElement> DeviceAsync() => await program.JsonAsync(await program.Client.GetAsync($"/api/v1/devices/{device}"));

            // lastPolledUtc from the successful poll made before the window existed.
            var before = (await DeviceAsync()).GetProperty("lastPolledUtc").GetDateTime();
            // Inside the window, a poll returns "Skipped" instead of running.
            Assert.Equal("Skipped", await program.PollAsync(device));
            var during = await DeviceAsync();
            // The skipped poll left lastPolledUtc unchanged, and the device reports Maintenance.
            Assert.Equal((before, "Maintenance"), (during.GetProperty("lastPolledUtc").GetDateTime(), during.GetProperty("status").GetString()));

            // Moving EndUtc a minute into the past ends the window. The next poll then runs, and
            // the status goes back to Up.
            await program.UpdateAsync<MaintenanceWindow>(window.Id, w => w.EndUtc = DateTime.UtcNow.AddMinutes(-1));
            Assert.Equal("Success", await program.PollAsync(device));
            Assert.Equal("Up", (await DeviceAsync()).GetProperty("status").GetString());
        }
    }

    /// <summary>Dependencies: a device whose parent is down gets its down alert suppressed.</summary>
    [Collection("Program")]
    public class Dependencies(AlertingProgram program) : IClassFixture<AlertingProgram>
    {
        [Fact]
        public async Task A_child_of_a_down_parent_gets_its_down_alert_suppressed()
        {
            var parent = await program.AddDeviceAsync(await program.BodyAsync("parent", "127.0.0.9"));
            var child = await program.AddDeviceAsync(await program.BodyAsync("child", "127.0.0.10"));
            // Sets the child's dependency on the parent; the endpoint must answer 204.
            Assert.Equal(HttpStatusCode.NoContent,
                (await program.Client.PutAsJsonAsync($"/api/v1/devices/{child}/dependencies", new { dependsOnDeviceIds = new[] { parent } })).StatusCode);

            // The parent is polled and its alert awaited first, so the parent is already down when
            // the child's failure is evaluated. Poll outcomes are not asserted here.
            await program.PollAsync(parent);
            var parentAlert = await program.WaitForAlertAsync(parent, a => a.ConditionType == AlertConditionType.Unreachable, "the parent's down alert");
            Assert.Equal(AlertState.Active, parentAlert.State);

            await program.PollAsync(child);
            var childAlert = await program.WaitForAlertAsync(child, a => a.ConditionType == AlertConditionType.Unreachable, "the child's down alert");
            // The child's alert exists but is Suppressed with DependencyDown as the reason.
            Assert.Equal((AlertState.Suppressed, SuppressionReason.DependencyDown), (childAlert.State, childAlert.SuppressionReason));
        }
    }

    /// <summary>Rule counters: every alert a rule raises counts on its stored row (Triggered, Last fired).</summary>
    [Collection("Program")]
    public class RuleCounters(AlertingProgram program) : IClassFixture<AlertingProgram>
    {
        [Fact]
        public async Task Each_raised_alert_adds_to_the_stored_rule_count_and_last_fired()
        {
            // With scheduling off, only the test's own polls can raise alerts, so the counter
            // moves only as the loop drives it.
            var device = await program.AddSnmpdAsync("snmpd-counters", scheduled: false);
            var rule = await program.AddCpuRuleAsync(device);
            // Two passes; each expects TriggerCount to equal the pass number (1, then 2).
            foreach (var count in new[] { 1, 2 })
            {
                Assert.Equal("Success", await program.PollAsync(device));
                // Last returns the newest of the rule's alerts by Id, which is the one this pass
                // raised.
                var alert = (await program.RuleAlertsAsync(rule.Id)).Last();
                var stored = await program.InScopeAsync(sp => sp.GetRequiredService<NetMonDbContext>().AlertRules.AsNoTracking().SingleAsync(r => r.Id == rule.Id));
                // The stored rule's LastTriggeredUtc must equal the newest alert's RaisedUtc
                // exactly.
                Assert.Equal((count, alert.RaisedUtc), (stored.TriggerCount, stored.LastTriggeredUtc));
                // The alert is closed before the next pass polls; the second pass then expects a
                // count of 2.
                await program.InScopeAsync(async sp => Assert.True((await sp.GetRequiredService<IAlertEngine>().CloseAsync(alert.Id, null)).IsSuccess));
            }
        }
    }

    /// <summary>Trap rules: a trap from an address with no device matches only rules on every device.</summary>
    [Collection("Program")]
    public class TrapScope(AlertingProgram program) : IClassFixture<AlertingProgram>
    {
        [Fact]
        public async Task A_trap_from_an_unknown_address_fires_the_rule_on_all_devices_and_not_one_scoped_to_a_device()
        {
            var device = await program.AddSnmpdAsync("snmpd-traps", scheduled: false);
            var rules = new List<AlertRule>();
            // Both rules use the same trap OID. The Device-scoped rule is bound to the device, and
            // the Global rule has a null DeviceId.
            foreach (var scope in new[] { AlertRuleScope.Device, AlertRuleScope.Global })
            {
                rules.Add(await program.AddAsync(new AlertRule
                {
                    Name = $"link down {scope}", Scope = scope, DeviceId = scope == AlertRuleScope.Device ? device : null,
                    ConditionType = AlertConditionType.TrapReceived, TrapOid = "1.3.6.1.6.3.1.1.5.3",
                }));
            }
            await program.Services.GetRequiredService<IAlertEngine>().EvaluateTrapAsync(new TrapEntry { SourceIp = "127.0.0.97", TrapOid = "1.3.6.1.6.3.1.1.5.3" });
            // The device-scoped rule raises nothing, and the global rule raises exactly one alert.
            Assert.Empty(await program.RuleAlertsAsync(rules[0].Id));
            Assert.Single(await program.RuleAlertsAsync(rules[1].Id));
        }
    }

    /// <summary>Instance suppression: an alert of a paused instance's device stays suppressed until the instance is enabled.</summary>
    [Collection("Program")]
    public class InstanceSuppression(AlertingProgram program) : IClassFixture<AlertingProgram>
    {
        [Fact]
        public async Task An_alert_of_a_paused_instance_stays_suppressed_over_sweeps_and_is_raised_once_it_is_resumed()
        {
            var device = await program.AddSnmpdAsync("snmpd-paused", scheduled: false);
            var rule = await program.AddCpuRuleAsync(device);
            // In one scope: creates the instance, moves the device into it and pauses it. The
            // created instance is returned for the later resume.
            var instance = await program.InScopeAsync(async sp =>
            {
                var instances = sp.GetRequiredService<IMonitoringInstanceService>();
                // Value is read without checking the create result's success; the move and state
                // changes below are asserted.
                var created = (await instances.CreateAsync(new MonitoringInstance { Name = "lab" })).Value;
                Assert.True((await instances.MoveDevicesAsync([device], created.Id)).IsSuccess);
                Assert.True((await instances.SetStateAsync(created.Id, InstanceState.Paused)).IsSuccess);
                return created;
            });
            // The poll breaches the CPU rule while the device's instance is paused.
            Assert.Equal("Success", await program.PollAsync(device));
            var engine = program.Services.GetRequiredService<IAlertEngine>();
            // Runs one housekeeping sweep, then reads the rule's only alert; Single fails if a
            // sweep adds a second one.
            async Task<Alert> SweptAsync()
            {
                await engine.RunHousekeepingAsync();
                return (await program.RuleAlertsAsync(rule.Id)).Single();
            }

            // Sweeps twice before checking, so the alert must still be suppressed after repeated
            // sweeps.
            await SweptAsync();
            var paused = await SweptAsync();
            Assert.Equal((AlertState.Suppressed, SuppressionReason.InstanceNotEnabled), (paused.State, paused.SuppressionReason));
            await program.InScopeAsync(async sp => Assert.True((await sp.GetRequiredService<IMonitoringInstanceService>()
                .SetStateAsync(instance.Id, InstanceState.Enabled)).IsSuccess));
            var resumed = await SweptAsync();
            // After the instance is enabled, one sweep makes the alert Active with exactly one
            // notification sent.
            Assert.Equal((AlertState.Active, 1), (resumed.State, resumed.NotificationsSent));
        }
    }

    /// <summary>Escalation: the message gives the rule's wait in whole hours and minutes.</summary>
    [Collection("Program")]
    public class Escalation(AlertingProgram program) : IClassFixture<AlertingProgram>
    {
        [Fact]
        public async Task A_25_hour_escalation_reads_25_00()
        {
            var device = await program.AddSnmpdAsync("snmpd-escalate", scheduled: false);
            // 90000 s is 25 hours (90000 / 3600), escalating to Critical.
            var rule = await program.AddCpuRuleAsync(device, r => { r.EscalateAfterSeconds = 90000; r.EscalationSeverity = AlertSeverity.Critical; });
            Assert.Equal("Success", await program.PollAsync(device));
            // ExecuteUpdateAsync moves RaisedUtc 25 hours back directly in the database. The
            // alert's age then meets the 25-hour wait without waiting.
            await program.InScopeAsync(sp => sp.GetRequiredService<NetMonDbContext>().Alerts.Where(a => a.RuleId == rule.Id)
                .ExecuteUpdateAsync(a => a.SetProperty(x => x.RaisedUtc, x => x.RaisedUtc.AddHours(-25))));
            // A housekeeping sweep on the root engine applies the escalation to the back-dated
            // alert.
            await program.Services.GetRequiredService<IAlertEngine>().RunHousekeepingAsync();
            var escalated = (await program.RuleAlertsAsync(rule.Id)).Single();
            Assert.Equal(AlertSeverity.Critical, escalated.Severity);
            // 25 hours and 0 minutes must appear as 25:00 at the end of the message.
            Assert.EndsWith(" Escalated after 25:00 without acknowledgement.", escalated.Message);
        }
    }

    /// <summary>Active hours: an unreachable rule fires only on its ticked days.</summary>
    [Collection("Program")]
    public class ActiveHours(AlertingProgram program) : IClassFixture<AlertingProgram>
    {
        [Fact]
        public async Task An_unreachable_rule_stays_silent_on_an_unticked_day_and_fires_once_the_day_is_ticked()
        {
            var device = await program.AddSnmpdAsync("snmpd-hours");
            // Active from 00:00:00 to 23:59:59, so only the day mask matters. The mask 127 sets
            // seven bits, one per DayOfWeek (Sunday 0 to Saturday 6), and today's bit is cleared:
            // on a Wednesday (3), 127 & ~8 = 119.
            var rule = await program.AddAsync(new AlertRule
            {
                Name = "down on set days", Scope = AlertRuleScope.Device, DeviceId = device, Priority = 1,
                ConditionType = AlertConditionType.Unreachable, RestrictToActiveHours = true, ActiveFrom = TimeSpan.Zero,
                ActiveTo = new TimeSpan(23, 59, 59), ActiveDaysMask = 127 & ~(1 << (int)DateTime.Now.DayOfWeek),
            });
            // The device is first seen up, then fails from 127.0.0.9.
            Assert.Equal("Success", await program.PollAsync(device));
            Assert.NotEqual("Success", await program.MoveAndPollAsync(device, "snmpd-hours", "127.0.0.9"));
            // The built-in down rule comes after this one, so its alert means this rule was evaluated.
            await program.WaitForAlertAsync(device, a => a.ConditionType == AlertConditionType.Unreachable, "the built-in down alert");
            // With today unticked, the rule raised nothing even though the device went down.
            Assert.Empty(await program.RuleAlertsAsync(rule.Id));

            // 127 ticks all seven days, today included.
            await program.UpdateAsync<AlertRule>(rule.Id, r => r.ActiveDaysMask = 127);
            Assert.Equal("Success", await program.MoveAndPollAsync(device, "snmpd-hours", "127.0.0.1"));
            Assert.NotEqual("Success", await program.MoveAndPollAsync(device, "snmpd-hours", "127.0.0.9"));
            await program.WaitForAlertAsync(device, a => a.RuleId == rule.Id, "the down alert on a ticked day");
        }
    }

    /// <summary>Rate of change: the change per minute since the series' previous sample is compared.</summary>
    [Collection("Program")]
    public class RateOfChange(AlertingProgram program) : IClassFixture<AlertingProgram>
    {
        [Fact]
        public async Task A_rising_metric_fires_on_its_change_per_minute_and_a_steady_one_does_not()
        {
            var device = await program.AddSnmpdAsync("snmpd-rate", scheduled: false);
            var rules = new List<AlertRule>();
            // Uptime is compared with GreaterThan 20 per minute. Total memory uses NotEqual 0,
            // which any change at all would meet.
            foreach (var (kind, op) in new[] { (MetricKind.UptimeSeconds, ComparisonOperator.GreaterThan), (MetricKind.MemoryTotalBytes, ComparisonOperator.NotEqual) })
            {
                rules.Add(await program.AddAsync(new AlertRule
                {
                    Name = $"{kind} changes", Scope = AlertRuleScope.Device, DeviceId = device,
                    ConditionType = AlertConditionType.RateOfChange, MetricKind = kind, Operator = op, Threshold = kind == MetricKind.UptimeSeconds ? 20 : 0,
                }));
            }
            // The first poll has no earlier sample in either series, so no rate alert is expected
            // yet.
            Assert.Equal("Success", await program.PollAsync(device));
            Assert.Empty(await program.RuleAlertsAsync(rules[0].Id));
            // Three seconds between polls. Scaled to a minute, a 3-second rise in uptime is 60 per
            // minute; the 20 to 120 range below allows for timing.
            await Task.Delay(3000);
            Assert.Equal("Success", await program.PollAsync(device));

            // Uptime grows by 60 s a minute; the total memory stays the same.
            Assert.InRange(Assert.Single(await program.RuleAlertsAsync(rules[0].Id)).TriggerValue!.Value, 20, 120);
            // Steady total memory gives a change of 0, which fails NotEqual 0.
            Assert.Empty(await program.RuleAlertsAsync(rules[1].Id));
        }
    }

    /// <summary>Flow threshold: a flow source's stored flows over the last pass are compared in the unit of the rule's metric.</summary>
    [Collection("Program")]
    public class FlowThreshold(AlertingProgram program) : IClassFixture<AlertingProgram>
    {
        [Fact]
        public async Task Flows_above_the_threshold_fire_and_below_it_do_not()
        {
            // A device with monitoring off and flow collection on; it has no SNMP credential.
            var device = await program.AddDeviceAsync(new { ipAddress = "127.0.0.1", name = "flow-source", isMonitoringEnabled = false, isFlowSourceEnabled = true });
            // The bits rule fires, since 80000 bits a second exceeds 50000.
            var bits = await program.AddAsync(new AlertRule
            {
                Name = "flow bits", Scope = AlertRuleScope.Device, DeviceId = device, ConditionType = AlertConditionType.FlowThreshold,
                MetricKind = MetricKind.IfInBitsPerSecond, Operator = ComparisonOperator.GreaterThan, Threshold = 50000,
            });
            // The bytes rule stays silent, since 10000 bytes a second does not exceed 20000.
            var bytes = await program.AddAsync(new AlertRule
            {
                Name = "flow bytes", Scope = AlertRuleScope.Device, DeviceId = device, ConditionType = AlertConditionType.FlowThreshold,
                MetricKind = MetricKind.BandwidthUsedBytesPerSecond, Operator = ComparisonOperator.GreaterThan, Threshold = 20000,
            });
            // 600000 bytes over the 60 s pass: 10000 bytes, 80000 bits a second.
            await program.InScopeAsync(sp => sp.GetRequiredService<IFlowRepository>().AppendAsync([new NetFlowRecord
            {
                DeviceId = device, ExporterIp = "127.0.0.1", SourceIp = "127.0.0.1", DestinationIp = "127.0.0.2", Bytes = 600000, Packets = 400,
            }]));
            // The flow rules are evaluated by the sweep here, not by a poll.
            await program.Services.GetRequiredService<IAlertEngine>().RunHousekeepingAsync();
            // TriggerValue must be exactly 80000, and the bytes rule must have no alert.
            Assert.Equal(80000, Assert.Single(await program.RuleAlertsAsync(bits.Id)).TriggerValue);
            Assert.Empty(await program.RuleAlertsAsync(bytes.Id));
        }
    }
}
