/*
 * Runs the real alert engine against a seeded test database and reads the outcome back as stored
 * alert rows. Each test class gets its own AlertFixture, which first creates the database and then
 * builds a service host with the alerting services added to the infrastructure. A test adds a
 * device, optionally stores a rule or maintenance window and reloads the engine, then feeds it a
 * poll result, a direct status change, a collection sample or a syslog line. Each helper opens its
 * own context or scope, so the assertions see what was committed, not tracked entities.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Core.Domain.ValueObjects;
using NetMon.Infrastructure.Data;
using NetMon.Infrastructure.Listeners;
using NetMon.Services.Alerting;
using NetMon.Services.Hosting;
using NetMon.Services.Notifications;
using NetMon.Services.Polling;
using NetMon.Tests.Infrastructure;

namespace NetMon.Tests.Services;

/// <summary>
/// The real alert engine over a seeded test database of its own (with the starter rule "Device
/// unreachable"): the infrastructure as AddNetMonInfrastructure registers it (the secret key file
/// in a temporary folder, the syslog listener on a free loopback port), the settings provider, the
/// notification dispatcher without senders, the audit service as the system user, and the
/// collection persister, which calls the engine because an IAlertEngine is registered.
/// </summary>
public sealed class AlertFixture : IAsyncLifetime
{
    /// <summary>
    /// The host owns the service provider, so Services and Engine can only be used after
    /// InitializeAsync has built it.
    /// </summary>
    private readonly ServiceHost _host = new("alerts");
    private int _nextAddress = 10;

    public TestDatabase Database { get; } = new();

    public ServiceProvider Services => _host.Services;

    /// <summary>
    /// Picked when the fixture is constructed, before InitializeAsync, so the port can go into the
    /// listener settings.
    /// </summary>
    public int SyslogPort { get; } = ListenerHost.FreePort();

    /// <summary>
    /// Resolved on each access, but the engine is registered as a singleton, so every caller gets
    /// the same instance and its loaded rules.
    /// </summary>
    public IAlertEngine Engine => Services.GetRequiredService<IAlertEngine>();

    public async Task InitializeAsync()
    {
        // The database must exist before BuildAsync, which takes it as an argument.
        await Database.InitializeAsync();
        // These configuration keys bind the syslog listener to loopback on the free port, so the
        // syslog test can reach it with logger.
        var settings = new Dictionary<string, string?>
        {
            ["Listeners:Syslog:UdpPort"] = SyslogPort.ToString(),
            ["Listeners:Syslog:BindAddress"] = "127.0.0.1",
        };
        await _host.BuildAsync(Database, "Alert-test-1!", services =>
        {
            services.AddSingleton<ISettingsProvider, SettingsProvider>();
            services.AddSingleton<IMonitorLogWriter, MonitorLogWriter>();
            services.AddSingleton<INotificationDispatcher, NotificationDispatcher>();
            // As a singleton, the engine keeps the rules it last loaded between calls;
            // AddAndReloadAsync refreshes them.
            services.AddSingleton<IAlertEngine, AlertEngine>();
            // Scoped, so PersistAsync resolves it from the same scope as the device repository.
            services.AddScoped<CollectionPersister>();
        }, settings: settings);
    }

    /// <summary>
    /// The host is disposed before the database, so no service is still using the database when it
    /// goes.
    /// </summary>
    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        await Database.DisposeAsync();
    }

    /// <summary>A device of the default instance, on an address of its own unless one is given.</summary>
    public async Task<Device> AddDeviceAsync(string name, string? ipAddress = null)
    {
        // A fresh context per call, disposed when the method returns.
        await using var db = Database.NewContext();
        // SingleAsync throws unless exactly one monitoring instance is marked as default.
        var device = new Device
        {
            Name = name,
            IpAddress = ipAddress ?? $"127.0.1.{Interlocked.Increment(ref _nextAddress)}",
            InstanceId = (await db.MonitoringInstances.SingleAsync(i => i.IsDefault)).Id,
        };
        db.Add(device);
        // SaveChangesAsync fills in device.Id, which the tests pass to later helpers.
        await db.SaveChangesAsync();
        return device;
    }

    /// <summary>Stores the rule or window and makes the engine read its rules again, as the pages do.</summary>
    public async Task<T> AddAndReloadAsync<T>(T row) where T : class
    {
        // The context sits in its own block so the row is committed and the context disposed
        // before the engine reloads.
        await using (var db = Database.NewContext())
        {
            db.Add(row);
            await db.SaveChangesAsync();
        }
        // Called after the save, so the reload can read the newly stored rule or window.
        await Engine.ReloadRulesAsync();
        return row;
    }

    /// <summary>Hands a poll result to the persister with the device loaded in the persister's scope, as PollingEngine does.</summary>
    public async Task PersistAsync(int deviceId, DeviceCollectionResult result)
    {
        // One scope for both the repository and the persister, so the device is loaded in the
        // persister's scope.
        await using var scope = Services.CreateAsyncScope();
        // The null-forgiving operator assumes the device exists; every caller passes an id from
        // AddDeviceAsync.
        var device = (await scope.ServiceProvider.GetRequiredService<IDeviceRepository>().GetByIdAsync(deviceId))!;
        // With downAfterFailures set to 1, a single failed poll is enough to mark the device down;
        // the down test relies on this.
        await scope.ServiceProvider.GetRequiredService<CollectionPersister>().PersistAsync(device, result, downAfterFailures: 1);
    }

    public async Task<List<Alert>> AlertsAsync(int deviceId)
    {
        await using var db = Database.NewContext();
        // AsNoTracking on a new context returns the stored state; ordering by Id puts the oldest
        // alert first.
        return await db.Alerts.AsNoTracking().Where(a => a.DeviceId == deviceId).OrderBy(a => a.Id).ToListAsync();
    }

    /// <summary>
    /// Only a failed outcome carries an error message; a success has none.
    /// </summary>
    public static DeviceCollectionResult Poll(int deviceId, PollOutcome outcome) =>
        new() { DeviceId = deviceId, Outcome = outcome, CompletedUtc = DateTime.UtcNow, ErrorMessage = outcome == PollOutcome.Success ? null : "no answer" };

    /// <summary>
    /// The name is built from its parts: GreaterThan 70 on temperature gives "TemperatureCelsius
    /// GreaterThan 70", and a null threshold leaves the last part empty.
    /// </summary>
    public static AlertRule ThresholdRule(int deviceId, MetricKind kind, ComparisonOperator op, double? threshold,
        double? secondary = null, double? clear = null) => new()
    {
        Name = $"{kind} {op} {threshold}",
        Scope = AlertRuleScope.Device,
        DeviceId = deviceId,
        ConditionType = AlertConditionType.Threshold,
        MetricKind = kind,
        Operator = op,
        Threshold = threshold,
        SecondaryThreshold = secondary,
        ClearThreshold = clear,
    };
}

/// <summary>A poll that finds the device down raises the starter down alert; the next answer resolves it.</summary>
public sealed class AlertDeviceDownTests(AlertFixture fixture) : IClassFixture<AlertFixture>
{
    [Fact]
    public async Task A_device_found_down_raises_the_down_alert_and_coming_back_resolves_it()
    {
        var device = await fixture.AddDeviceAsync("edge-down");

        // A timeout turns the device from up to down, which raises the starter "Device
        // unreachable" alert.
        await fixture.PersistAsync(device.Id, AlertFixture.Poll(device.Id, PollOutcome.Timeout));

        var down = Assert.Single(await fixture.AlertsAsync(device.Id));
        Assert.Equal((AlertConditionType.Unreachable, AlertState.Active, AlertSeverity.Critical, "edge-down is unreachable"),
            (down.ConditionType, down.State, down.Severity, down.Title));
        // A second failed poll changes no status, so it raises nothing more.
        await fixture.PersistAsync(device.Id, AlertFixture.Poll(device.Id, PollOutcome.Timeout));
        Assert.Single(await fixture.AlertsAsync(device.Id));

        // The successful poll updates the existing alert to resolved instead of adding a new row,
        // so there is still exactly one.
        await fixture.PersistAsync(device.Id, AlertFixture.Poll(device.Id, PollOutcome.Success));

        var resolved = Assert.Single(await fixture.AlertsAsync(device.Id));
        Assert.Equal(AlertState.Resolved, resolved.State);
        Assert.NotNull(resolved.ResolvedUtc);
    }
}

/// <summary>A threshold rule on a polled metric fires from the collection result and clears past its clear threshold.</summary>
public sealed class AlertThresholdTests(AlertFixture fixture) : IClassFixture<AlertFixture>
{
    [Fact]
    public async Task A_polled_metric_past_the_threshold_raises_and_one_past_the_clear_threshold_resolves()
    {
        var device = await fixture.AddDeviceAsync("edge-hot");
        // Raise above 70 and clear only below 60, so values between 60 and 70 leave an open alert
        // unchanged.
        var rule = await fixture.AddAndReloadAsync(
            AlertFixture.ThresholdRule(device.Id, MetricKind.TemperatureCelsius, ComparisonOperator.GreaterThan, 70, clear: 60));

        var hot = AlertFixture.Poll(device.Id, PollOutcome.Success);
        // The metric key "board" is carried over to the alert's MetricKey.
        hot.AddMetric(MetricKind.TemperatureCelsius, 75, key: "board");
        await fixture.PersistAsync(device.Id, hot);

        var raised = Assert.Single(await fixture.AlertsAsync(device.Id), a => a.RuleId == rule.Id);
        // Trigger value 75 is the polled sample and threshold value 70 comes from the rule.
        Assert.Equal((AlertState.Active, 75d, 70d, "board"), (raised.State, raised.TriggerValue, raised.ThresholdValue, raised.MetricKey));

        // 65 is below the threshold but not below the clear threshold: the alert stays open.
        var warm = AlertFixture.Poll(device.Id, PollOutcome.Success);
        warm.AddMetric(MetricKind.TemperatureCelsius, 65, key: "board");
        await fixture.PersistAsync(device.Id, warm);
        Assert.Equal(AlertState.Active, Assert.Single(await fixture.AlertsAsync(device.Id), a => a.RuleId == rule.Id).State);

        var cool = AlertFixture.Poll(device.Id, PollOutcome.Success);
        // 55 is below the clear threshold of 60, so this poll resolves the alert.
        cool.AddMetric(MetricKind.TemperatureCelsius, 55, key: "board");
        await fixture.PersistAsync(device.Id, cool);
        Assert.Equal(AlertState.Resolved, Assert.Single(await fixture.AlertsAsync(device.Id), a => a.RuleId == rule.Id).State);
    }
}

/// <summary>An active maintenance window, one-off or recurring, suppresses the down alert of a device it covers.</summary>
public sealed class AlertMaintenanceTests(AlertFixture fixture) : IClassFixture<AlertFixture>
{
    [Fact]
    public async Task One_off_and_recurring_windows_suppress_the_down_alert_while_active()
    {
        // Captured once, so every window is placed relative to the same instant.
        var now = DateTime.UtcNow;
        var oneOff = await fixture.AddDeviceAsync("in-one-off-window");
        var recurring = await fixture.AddDeviceAsync("in-recurring-window");
        var otherDays = await fixture.AddDeviceAsync("in-window-of-other-days");
        var uncovered = await fixture.AddDeviceAsync("no-window");

        // The one-off window runs from ten minutes ago until fifty minutes from now, so it covers
        // now.
        await fixture.AddAndReloadAsync(new MaintenanceWindow
        {
            Name = "one-off",
            StartUtc = now.AddMinutes(-10),
            EndUtc = now.AddMinutes(50),
            Devices = [new MaintenanceWindowDevice { DeviceId = oneOff.Id }],
        });
        // Started ten minutes ago (UTC) for an hour, on that start's weekday; the other window has
        // the same hours on every other day.
        var start = now.AddMinutes(-10);
        // One bit per weekday with Sunday as bit 0, so a Wednesday start gives 1 << 3 = 8.
        var today = 1 << (int)start.DayOfWeek;
        // With a Wednesday start, the second mask is 0b1111111 & ~8 = 0b1110111, which covers all
        // six other days and not the current one.
        foreach (var (deviceId, mask) in new[] { (recurring.Id, today), (otherDays.Id, 0b1111111 & ~today) })
        {
            await fixture.AddAndReloadAsync(new MaintenanceWindow
            {
                Name = $"recurring {mask}",
                IsRecurring = true,
                RecurrenceDaysMask = mask,
                RecurrenceStart = start.TimeOfDay,
                RecurrenceDurationMinutes = 60,
                Devices = [new MaintenanceWindowDevice { DeviceId = deviceId }],
            });
        }

        foreach (var device in new[] { oneOff, recurring, otherDays, uncovered })
        {
            // The engine is called directly with an up-to-down change, skipping the persister.
            await fixture.Engine.EvaluateDeviceStatusAsync(device, DeviceStatus.Up, DeviceStatus.Down, "no answer");
        }

        foreach (var device in new[] { oneOff, recurring })
        {
            var alert = Assert.Single(await fixture.AlertsAsync(device.Id));
            // A suppressed alert is still stored, with the reason and the id of the window that
            // covered it.
            Assert.Equal((AlertState.Suppressed, SuppressionReason.MaintenanceWindow), (alert.State, alert.SuppressionReason));
            Assert.NotNull(alert.MaintenanceWindowId);
        }
        foreach (var device in new[] { otherDays, uncovered })
        {
            // A window on other days and no window at all both leave the alert active.
            Assert.Equal(AlertState.Active, Assert.Single(await fixture.AlertsAsync(device.Id)).State);
        }
    }
}

/// <summary>Acknowledge (with a note), un-acknowledge and close an alert.</summary>
public sealed class AlertAcknowledgeTests(AlertFixture fixture) : IClassFixture<AlertFixture>
{
    [Fact]
    public async Task An_alert_is_acknowledged_unacknowledged_and_closed()
    {
        var device = await fixture.AddDeviceAsync("edge-ack");
        // A direct up-to-down change gives the device exactly one alert to act on.
        await fixture.Engine.EvaluateDeviceStatusAsync(device, DeviceStatus.Up, DeviceStatus.Down, "no answer");
        var id = Assert.Single(await fixture.AlertsAsync(device.Id)).Id;

        Assert.True((await fixture.Engine.AcknowledgeAsync(id, "looking at it")).IsSuccess);
        var acknowledged = Assert.Single(await fixture.AlertsAsync(device.Id));
        // The audit service runs as the system user, so its username is recorded as the
        // acknowledger.
        Assert.Equal((AlertState.Acknowledged, "looking at it", SystemUser.Instance.Username),
            (acknowledged.State, acknowledged.AcknowledgementNote, acknowledged.AcknowledgedByUsername));
        Assert.NotNull(acknowledged.AcknowledgedUtc);

        // Un-acknowledging clears the acknowledgement time and user and sets the alert back to
        // active.
        Assert.True((await fixture.Engine.UnacknowledgeAsync(id)).IsSuccess);
        var active = Assert.Single(await fixture.AlertsAsync(device.Id));
        Assert.Equal(AlertState.Active, active.State);
        Assert.Null(active.AcknowledgedUtc);
        Assert.Null(active.AcknowledgedByUsername);
        // A second un-acknowledge fails because the alert is no longer acknowledged.
        Assert.False((await fixture.Engine.UnacknowledgeAsync(id)).IsSuccess);

        // The closing note is stored in AcknowledgementNote, and the closing time in ResolvedUtc.
        Assert.True((await fixture.Engine.CloseAsync(id, "cable replaced")).IsSuccess);
        var closed = Assert.Single(await fixture.AlertsAsync(device.Id));
        Assert.Equal((AlertState.Closed, "cable replaced"), (closed.State, closed.AcknowledgementNote));
        Assert.NotNull(closed.ResolvedUtc);
        // A closed alert can no longer be acknowledged, and an id without a row fails as well.
        Assert.False((await fixture.Engine.AcknowledgeAsync(id, null)).IsSuccess);
        Assert.False((await fixture.Engine.AcknowledgeAsync(id + 1000, null)).IsSuccess);
    }
}

/// <summary>A syslog rule fires on a matching line that the syslog listener receives, and the stored line carries the alert.</summary>
public sealed class AlertSyslogTests(AlertFixture fixture) : IClassFixture<AlertFixture>
{
    [Fact]
    public async Task A_matching_syslog_line_raises_the_rule_alert_and_others_do_not()
    {
        var device = await fixture.AddDeviceAsync("syslog-source", "127.0.0.1");
        // The rule needs both the pattern and at least warning severity before it raises.
        var rule = await fixture.AddAndReloadAsync(new AlertRule
        {
            Name = "Disk full",
            Scope = AlertRuleScope.Device,
            DeviceId = device.Id,
            ConditionType = AlertConditionType.LogPattern,
            LogPattern = @"disk \S+ is \d+% full",
            MinimumLogSeverity = SyslogSeverity.Warning,
        });

        // The listener is taken from the hosted services and started by hand, and only in this
        // test.
        var listener = fixture.Services.GetServices<IHostedService>().OfType<SyslogListener>().Single();
        await listener.StartAsync(CancellationToken.None);
        try
        {
            // UDP datagrams sent before the socket is bound would be lost, so the test waits for
            // the port.
            await ListenerHost.WaitBoundAsync(fixture.SyslogPort);
            // The first line matches and is at warning, the second matches but is only info, and
            // the third is severe enough but does not match: exactly one alert is expected.
            foreach (var (priority, text) in new[] { ("local7.warning", "disk /var is 95% full"), ("local7.info", "disk /tmp is 99% full"), ("local7.err", "link flapped") })
            {
                // logger sends over UDP (-d) to the given server and port as RFC 5424, with the
                // tag and facility.priority given.
                ListenerHost.Run("logger", "-d", "-n", "127.0.0.1", "-P", fixture.SyslogPort.ToString(), "--rfc5424", "-t", "netmon-test",
                    "-p", priority, text);
            }
            // Polls the database until all three lines are stored and one of them carries an alert
            // id.
            var entries = await ListenerHost.WaitForAsync(fixture.Database,
                db => db.SyslogEntries.AsNoTracking().OrderBy(e => e.Id).ToListAsync(), rows => rows.Count == 3 && rows.Any(e => e.AlertId is not null));

            var alert = Assert.Single(await fixture.AlertsAsync(device.Id));
            Assert.Equal((rule.Id, AlertConditionType.LogPattern, AlertState.Active, "Disk full: syslog-source"),
                (alert.RuleId, alert.ConditionType, alert.State, alert.Title));
            var tagged = Assert.Single(entries, e => e.AlertId is not null);
            Assert.Equal(("disk /var is 95% full", alert.Id), (tagged.Message, tagged.AlertId));
            // The alert details hold the id of the syslog row that raised it.
            Assert.Contains($"\"syslogId\":{tagged.Id}", alert.DetailsJson);
        }
        finally
        {
            // Stopped in finally so the port is released even when an assertion fails.
            await listener.StopAsync(CancellationToken.None);
        }
    }
}

/// <summary>The comparison operators that threshold rules rest on, each through a rule of its own and one polled value.</summary>
public sealed class AlertOperatorTests(AlertFixture fixture) : IClassFixture<AlertFixture>
{
    [Theory]
    [InlineData(ComparisonOperator.GreaterThan, 90d, null, 95d, true)]
    [InlineData(ComparisonOperator.GreaterThan, 90d, null, 90d, false)]
    [InlineData(ComparisonOperator.GreaterThanOrEqual, 90d, null, 90d, true)]
    [InlineData(ComparisonOperator.GreaterThanOrEqual, 90d, null, 89.9d, false)]
    [InlineData(ComparisonOperator.LessThan, 10d, null, 5d, true)]
    [InlineData(ComparisonOperator.LessThan, 10d, null, 10d, false)]
    [InlineData(ComparisonOperator.LessThanOrEqual, 10d, null, 10d, true)]
    [InlineData(ComparisonOperator.LessThanOrEqual, 10d, null, 10.5d, false)]
    [InlineData(ComparisonOperator.Equal, 1d, null, 1.00001d, true)]
    [InlineData(ComparisonOperator.Equal, 1d, null, 1.1d, false)]
    [InlineData(ComparisonOperator.NotEqual, 1d, null, 2d, true)]
    [InlineData(ComparisonOperator.NotEqual, 1d, null, 1d, false)]
    [InlineData(ComparisonOperator.Between, 70d, 90d, 80d, true)]
    [InlineData(ComparisonOperator.Between, 70d, 90d, 95d, false)]
    [InlineData(ComparisonOperator.Between, 70d, null, 80d, false)]
    [InlineData(ComparisonOperator.NotBetween, 70d, 90d, 95d, true)]
    [InlineData(ComparisonOperator.NotBetween, 70d, 90d, 80d, false)]
    [InlineData(ComparisonOperator.Contains, 1d, null, 1d, false)]
    [InlineData(ComparisonOperator.GreaterThan, null, null, 1d, false)]
    public async Task A_rule_raises_exactly_when_its_operator_holds(ComparisonOperator op, double? threshold, double? secondary,
        double value, bool raises)
    {
        // The class fixture is shared by every case, so each case gets a device of its own and its
        // alerts do not mix.
        var device = await fixture.AddDeviceAsync($"op-{op}-{value}");
        var rule = await fixture.AddAndReloadAsync(
            AlertFixture.ThresholdRule(device.Id, MetricKind.TemperatureCelsius, op, threshold, secondary));
        var sample = new MetricSample { DeviceId = device.Id, Kind = MetricKind.TemperatureCelsius, Value = value, TimestampUtc = DateTime.UtcNow };

        // The sample list is passed straight to the engine, so the poll result itself carries no
        // metrics.
        await fixture.Engine.EvaluateCollectionAsync(device, AlertFixture.Poll(device.Id, PollOutcome.Success), [sample]);

        Assert.Equal(raises, (await fixture.AlertsAsync(device.Id)).Any(a => a.RuleId == rule.Id));
    }
}
