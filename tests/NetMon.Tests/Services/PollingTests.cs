using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Core.Domain.ValueObjects;
using NetMon.Infrastructure.Data;
using NetMon.Infrastructure.Network;
using NetMon.Infrastructure.Security;
using NetMon.Infrastructure.Snmp;
using NetMon.Services.Hosting;
using NetMon.Services.Polling;
using NetMon.Services.Polling.Collectors;
using NetMon.Tests.Infrastructure;

namespace NetMon.Tests.Services;

/// <summary>
/// The services the polling tests use, over a seeded test database: the infrastructure as
/// AddNetMonInfrastructure registers it (the secret key file in a temporary folder), the settings
/// provider, template matcher, monitor-log writer, persister and engine, and the collectors given.
/// </summary>
internal sealed class PollingHost() : ServiceHost("polling")
{
    /// <summary>
    /// Resolved from the root provider on each access; because the engine is registered as a
    /// singleton, every access yields the same instance, which is why counters such as TotalPolls
    /// add up across calls.
    /// </summary>
    public PollingEngine Engine => Services.GetRequiredService<PollingEngine>();

    /// <summary>
    /// With snmpCollectors false no IMetricCollector is registered at all, so the schedule and
    /// settings tests need no SNMP agent.
    /// </summary>
    public static async Task<PollingHost> StartAsync(TestDatabase database, bool snmpCollectors = false)
    {
        var host = new PollingHost();
        await host.BuildAsync(database, "Polling-test-1!", services =>
        {
            services.AddSingleton<ISettingsProvider, SettingsProvider>();
            services.AddSingleton<ITemplateMatcher, TemplateMatcher>();
            services.AddSingleton<IMonitorLogWriter, MonitorLogWriter>();
            // Scoped, unlike the singletons around it, so each scope resolves its own instance.
            services.AddScoped<CollectionPersister>();
            services.AddSingleton<PollingEngine>();
            // Registering several implementations under one interface makes all four available to
            // code resolving IEnumerable<IMetricCollector>, in this order; a single
            // GetRequiredService<IMetricCollector> would return only the last one.
            if (snmpCollectors)
            {
                services.AddSingleton<IMetricCollector, IcmpCollector>();
                services.AddSingleton<IMetricCollector, SystemInfoCollector>();
                services.AddSingleton<IMetricCollector, InterfaceCollector>();
                services.AddSingleton<IMetricCollector, TemplateMetricCollector>();
            }
        }, systemAudit: false);
        return host;
    }

    /// <summary>
    /// An InstanceId of 0 means none was chosen and is replaced by the default instance's id, while
    /// a nonzero id, like the paused and disabled instances in the schedule test, is kept. The same
    /// device object is returned, carrying the id the save assigned.
    /// </summary>
    public Task<Device> AddDeviceAsync(Device device, DeviceCredential? credential = null) => InScopeAsync(async sp =>
    {
        device.InstanceId = device.InstanceId != 0
            ? device.InstanceId
            : (await sp.GetRequiredService<IMonitoringInstanceRepository>().GetDefaultAsync())!.Id;
        device.SnmpCredential = credential;
        await sp.GetRequiredService<IDeviceRepository>().AddAsync(device);
        await sp.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
        return device;
    });

    /// <summary>
    /// Read in a new scope so the result reflects the database; the null-forgiving operator assumes
    /// the id exists.
    /// </summary>
    public Task<Device> ReloadAsync(int deviceId) =>
        InScopeAsync(async sp => (await sp.GetRequiredService<IDeviceRepository>().GetByIdAsync(deviceId))!);
}

/// <summary>A poll of the snmpd stand-in (127.0.0.1:161, community public) through the real collectors.</summary>
public sealed class PollingSnmpTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    [Fact]
    public async Task A_poll_stores_the_facts_interfaces_metrics_and_status_and_the_second_poll_gives_rates()
    {
        StandIns.Start("snmp");
        await using var host = await PollingHost.StartAsync(database, snmpCollectors: true);
        var protector = host.Services.GetRequiredService<ISecretProtector>();
        // The community is protected with the host's own protector, the form in which credentials
        // are stored.
        var device = await host.AddDeviceAsync(new Device { Name = "loopback", IpAddress = "127.0.0.1" },
            new DeviceCredential { Name = "public", Type = CredentialType.SnmpV1V2c, ReadCommunityProtected = protector.Protect("public") });

        var first = await host.Engine.PollNowAsync(device.Id, fullInventory: true);

        Assert.Equal(PollOutcome.Success, first.Outcome);
        var stored = await host.ReloadAsync(device.Id);
        Assert.Equal(DeviceStatus.Up, stored.Status);
        Assert.Equal("netmon-snmpd", stored.SysName);
        Assert.NotNull(stored.UptimeSeconds);
        Assert.NotNull(stored.LastResponseMs);
        var interfaces = await host.InScopeAsync(sp => sp.GetRequiredService<IInterfaceRepository>().ListByDeviceAsync(device.Id));
        // Exactly one interface named lo must exist after the first poll.
        var lo = Assert.Single(interfaces, i => i.Name == "lo");
        Assert.Equal(InterfaceOperStatus.Up, lo.OperStatus);
        Assert.NotNull(lo.LastInOctets);
        // Still null after one poll: a rate needs two counter readings to difference.
        Assert.Null(lo.InBitsPerSecond);

        // The second poll differences the counters into rates, stored on the row and as samples.
        await Task.Delay(1100);
        var second = await host.Engine.PollNowAsync(device.Id);
        Assert.Equal(PollOutcome.Success, second.Outcome);
        // The window is widened by a minute on each side so samples stamped near the start of the
        // first poll or the end of the second still fall inside.
        var from = first.StartedUtc.AddMinutes(-1);
        var to = DateTime.UtcNow.AddMinutes(1);
        var (uptime, reachable, inBps) = await host.InScopeAsync(async sp =>
        {
            var metrics = sp.GetRequiredService<IMetricRepository>();
            return (await metrics.QueryAsync(device.Id, MetricKind.UptimeSeconds, from, to),
                await metrics.QueryAsync(device.Id, MetricKind.IcmpReachable, from, to),
                await metrics.QueryAsync(device.Id, MetricKind.IfInBitsPerSecond, from, to, interfaceId: lo.Id));
        });
        // One uptime sample per poll, but only one bits-per-second sample, since the first poll
        // had no earlier counter to compare with.
        Assert.Equal(2, uptime.Count);
        Assert.All(reachable, p => Assert.Equal(1, p.Value));
        Assert.Single(inBps);
        Assert.NotNull((await host.InScopeAsync(sp => sp.GetRequiredService<IInterfaceRepository>().GetByIdAsync(lo.Id)))!.InBitsPerSecond);
        // Both PollNowAsync calls went through the same singleton engine, so its count is 2.
        Assert.Equal(2, host.Engine.GetStatus().TotalPolls);
    }

}

/// <summary>DownAfterFailures: a device that stops answering the snmpd stand-in is marked down late, and up at once.</summary>
public sealed class PollingDownAfterFailuresTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    [Fact]
    public async Task A_silent_device_goes_down_only_after_the_set_number_of_failed_polls_and_comes_back_up()
    {
        StandIns.Start("snmp");
        await using var host = await PollingHost.StartAsync(database, snmpCollectors: true);
        var protector = host.Services.GetRequiredService<ISecretProtector>();
        // Nothing listens on udp 127.0.0.1:9, and ping is off, so no poll gets an answer.
        var device = await host.AddDeviceAsync(
            new Device { Name = "silent", IpAddress = "127.0.0.1", SnmpPort = 9, SnmpTimeoutMs = 200, IsIcmpEnabled = false, DownAfterFailures = 3 },
            new DeviceCredential { Name = "public", Type = CredentialType.SnmpV1V2c, ReadCommunityProtected = protector.Protect("public") });
        // A concurrent queue, since events may be raised on other threads; the subscription is
        // disposed when the test ends.
        var changes = new ConcurrentQueue<DeviceStatusChangedEvent>();
        using var subscription = host.Services.GetRequiredService<IEventBus>().Subscribe<DeviceStatusChangedEvent>(changes.Enqueue);

        // With DownAfterFailures = 3, failures 1 and 2 only raise ConsecutiveFailures to 1 and
        // then 2, the status stays Unknown and no change event is published.
        for (var poll = 1; poll <= 2; poll++)
        {
            Assert.NotEqual(PollOutcome.Success, (await host.Engine.PollNowAsync(device.Id)).Outcome);
            var stored = await host.ReloadAsync(device.Id);
            Assert.Equal(DeviceStatus.Unknown, stored.Status);
            Assert.Equal(poll, stored.ConsecutiveFailures);
        }
        Assert.Empty(changes);

        // The third failure reaches the threshold of 3: the status becomes Down and exactly one
        // Unknown to Down event appears.
        await host.Engine.PollNowAsync(device.Id);
        Assert.Equal(DeviceStatus.Down, (await host.ReloadAsync(device.Id)).Status);
        var down = Assert.Single(changes);
        Assert.Equal((device.Id, DeviceStatus.Unknown, DeviceStatus.Down), (down.DeviceId, down.From, down.To));

        // Pointed at the agent, the next answer brings it straight back up.
        await host.InScopeAsync(async sp =>
        {
            // Changed through the repository and saved in its own scope, so the next poll reads
            // port 161 from the database.
            var row = (await sp.GetRequiredService<IDeviceRepository>().GetByIdAsync(device.Id))!;
            row.SnmpPort = 161;
            return await sp.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
        });
        Assert.Equal(PollOutcome.Success, (await host.Engine.PollNowAsync(device.Id)).Outcome);
        // A single successful poll is enough to go from Down to Up; there is no threshold on
        // recovery.
        Assert.Equal((DeviceStatus.Down, DeviceStatus.Up), (changes.Last().From, changes.Last().To));
        // The success resets the failure counter to 0.
        Assert.Equal(0, (await host.ReloadAsync(device.Id)).ConsecutiveFailures);
    }
}

/// <summary>The background schedule, without collectors: every due device gets a (skipped) poll cycle.</summary>
public sealed class PollingScheduleTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    [Fact]
    public async Task The_schedule_follows_each_interval_and_polls_only_devices_of_polling_instances()
    {
        await using var host = await PollingHost.StartAsync(database);
        // A paused and a disabled instance are created first; only their ids leave the scope.
        var (paused, disabled) = await host.InScopeAsync(async sp =>
        {
            var instances = sp.GetRequiredService<IMonitoringInstanceRepository>();
            var pausedInstance = new MonitoringInstance { Name = "Paused", State = InstanceState.Paused };
            var disabledInstance = new MonitoringInstance { Name = "Off", State = InstanceState.Disabled };
            await instances.AddAsync(pausedInstance);
            await instances.AddAsync(disabledInstance);
            await sp.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
            return (pausedInstance.Id, disabledInstance.Id);
        });

        // ICMP and SNMP are off so a poll cycle contacts nothing; instanceId 0 lets AddDeviceAsync
        // pick the default instance.
        Device Quiet(string name, string ip, int interval, int instanceId = 0) => new()
        {
            Name = name, IpAddress = ip, PollIntervalSeconds = interval, InstanceId = instanceId, IsIcmpEnabled = false, IsSnmpEnabled = false,
        };
        var fast = await host.AddDeviceAsync(Quiet("fast", "127.0.0.2", 1));
        var slow = await host.AddDeviceAsync(Quiet("slow", "127.0.0.3", 3600));
        var inPaused = await host.AddDeviceAsync(Quiet("paused", "127.0.0.4", 1, paused));
        var inDisabled = await host.AddDeviceAsync(Quiet("disabled", "127.0.0.5", 1, disabled));
        var unmonitored = Quiet("unmonitored", "127.0.0.6", 1);
        unmonitored.IsMonitoringEnabled = false;
        unmonitored = await host.AddDeviceAsync(unmonitored);

        var engine = host.Engine;
        await engine.RefreshScheduleAsync();
        // Three devices are scheduled: fast, slow and the one in the paused instance; the disabled
        // instance's device and the device with monitoring off are left out.
        Assert.Equal(3, engine.GetStatus().ScheduledDevices);

        // Counts polls per device id: the first event stores 1, each later one adds 1.
        var polls = new ConcurrentDictionary<int, int>();
        using var subscription = host.Services.GetRequiredService<IEventBus>()
            .Subscribe<DevicePolledEvent>(e => polls.AddOrUpdate(e.DeviceId, 1, (_, n) => n + 1));
        // A device never polled has no entry and counts as 0.
        int Count(Device d) => polls.GetValueOrDefault(d.Id);
        await engine.StartAsync(CancellationToken.None);
        // The one-second devices come round again and again while the hourly one is polled once;
        // the wait ends as soon as both fast devices had three polls (a loaded machine is slower).
        for (var waited = 0; waited < 30 && (Count(fast) < 3 || Count(inPaused) < 3); waited++)
        {
            // At most 30 waits of 500 ms, so the loop gives up after about 15 seconds.
            await Task.Delay(500);
        }
        // Checked before stopping; the check after StopAsync expects false.
        Assert.True(engine.GetStatus().IsRunning);
        await engine.StopAsync(CancellationToken.None);

        Assert.True(Count(fast) >= 3);
        // The hourly device is polled once within the window, its next turn being an hour away.
        Assert.Equal(1, Count(slow));
        // A paused instance still has its devices polled, unlike a disabled one.
        Assert.True(Count(inPaused) >= 3);
        Assert.Equal(0, Count(inDisabled));
        Assert.Equal(0, Count(unmonitored));
        Assert.False(engine.GetStatus().IsRunning);
        // That single poll stamped LastPolledUtc on the stored row.
        Assert.NotNull((await host.ReloadAsync(slow.Id)).LastPolledUtc);
    }
}

/// <summary>The settings provider: a cache over the settings table, secrets protected at rest, environment overrides.</summary>
public sealed class PollingSettingsProviderTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    [Fact]
    public async Task Values_are_cached_until_reloaded_and_writes_take_effect_at_once()
    {
        await using var host = await PollingHost.StartAsync(database);
        var settings = host.Services.GetRequiredService<ISettingsProvider>();
        var changed = new ConcurrentQueue<string>();
        // Keys are recorded in the order the event reports them.
        settings.SettingChanged += (_, key) => changed.Enqueue(key);

        // Values come from the seeded settings rows; an absent key returns the caller's default,
        // here -1.
        Assert.Equal(4, settings.GetInt("Polling.PingCount", -1));
        Assert.Equal(TimeSpan.FromHours(2), settings.GetTimeSpan("Backup.ScheduleTime", TimeSpan.Zero));
        Assert.Equal(-1, settings.GetInt("No.Such.Key", -1));

        // A change made behind the provider's back shows only after a reload, which reports it.
        await host.InScopeAsync(async sp =>
        {
            (await sp.GetRequiredService<ISettingRepository>().GetAsync("Polling.PingCount"))!.Value = "9";
            // Written through the repository in another scope, bypassing the provider and its
            // cache.
            return await sp.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
        });
        // Still 4: the provider answers from its cache until reloaded.
        Assert.Equal(4, settings.GetInt("Polling.PingCount", -1));
        await settings.ReloadAsync();
        Assert.Equal(9, settings.GetInt("Polling.PingCount", -1));
        // The reload reports only the key whose value differs, once.
        Assert.Equal(["Polling.PingCount"], changed.ToArray());

        // SetAsync updates a row or creates a missing one, and the cache follows without a reload.
        await settings.SetAsync("Setup.Completed", "true");
        // No row has this key, so SetAsync creates one.
        await settings.SetAsync("Custom.Flag", "yes");
        Assert.True(settings.GetBool("Setup.Completed", false));
        Assert.Equal("yes", settings.GetString("Custom.Flag"));
        // The two writes are reported in the order they were made, after the earlier reload.
        Assert.Equal(["Polling.PingCount", "Setup.Completed", "Custom.Flag"], changed.ToArray());
        var created = await host.InScopeAsync(sp => sp.GetRequiredService<ISettingRepository>().GetAsync("Custom.Flag"));
        // Here the new row's category is the part of the key before the dot: "Custom.Flag" gives
        // "Custom".
        Assert.Equal(("Custom", "yes"), (created!.Category, created.Value));
    }

    [Fact]
    public async Task Secrets_are_stored_protected_and_environment_overrides_win()
    {
        await using var host = await PollingHost.StartAsync(database);
        var settings = host.Services.GetRequiredService<ISettingsProvider>();

        await settings.SetSecretAsync("Smtp.Password", "hunter2");
        var stored = await host.InScopeAsync(sp => sp.GetRequiredService<ISettingRepository>().GetAsync("Smtp.Password"));
        // The stored value is in protected form and does not contain the plain text.
        Assert.True(host.Services.GetRequiredService<ISecretProtector>().IsProtected(stored!.Value!));
        Assert.DoesNotContain("hunter2", stored.Value);
        Assert.Equal("hunter2", settings.GetSecret("Smtp.Password"));
        // GetString returns the raw stored value, while GetSecret returns it unprotected.
        Assert.Equal(stored.Value, settings.GetString("Smtp.Password"));
        await settings.ReloadAsync();
        // After a reload from the database the secret still unprotects to the same text.
        Assert.Equal("hunter2", settings.GetSecret("Smtp.Password"));

        // The variable name is the prefix NETMON_Settings__ followed by the key with each dot
        // replaced by a double underscore: Polling.PingPayloadBytes becomes
        // Polling__PingPayloadBytes.
        const string variable = "NETMON_Settings__Polling__PingPayloadBytes";
        Environment.SetEnvironmentVariable(variable, "64");
        try
        {
            // The override is seen without a reload, so the environment is consulted when the
            // value is read.
            Assert.Equal(64, settings.GetInt("Polling.PingPayloadBytes", -1));
        }
        finally
        {
            // Cleared in finally so the process-wide variable cannot leak into later tests.
            Environment.SetEnvironmentVariable(variable, null);
        }
        // With the variable gone, the stored value of 32 applies again.
        Assert.Equal(32, settings.GetInt("Polling.PingPayloadBytes", -1));
    }
}

/// <summary>The system collector when a request to the agent cannot be sent at all.</summary>
public sealed class SystemInfoCollectorTests
{
    /// <summary>A device that still answered ping is reachable but degraded; one that did not is unreachable.</summary>
    [Fact]
    public async Task An_snmp_network_error_degrades_a_device_that_answers_ping_and_marks_a_silent_one_unreachable()
    {
        var collector = new SystemInfoCollector(new UnsendableSnmpClient(), null!);
        // Two cases: a reply that succeeded must give PartialSuccess, one that timed out must give
        // Unreachable.
        foreach (var (answered, expected) in new[] { (true, PollOutcome.PartialSuccess), (false, PollOutcome.Unreachable) })
        {
            // A fresh result each round, holding only a ping with one reply whose success flag is
            // the case's answered value.
            var result = new DeviceCollectionResult
            {
                DeviceId = 1,
                Ping = new PingProbeResult { Host = "127.0.0.1", Replies = [new PingReply(answered, 1, 64, answered ? "Success" : "TimedOut")] },
            };

            // Device and template are empty; the outcome is read back from the result object the
            // collector writes to.
            await collector.CollectAsync(new CollectorContext
            {
                Device = new Device(), Template = new DeviceTemplate(), SnmpTarget = new SnmpTarget { Host = "127.0.0.1" }, Result = result,
            });

            Assert.Equal(expected, result.Outcome);
        }
    }

    /// <summary>Fails every get the way a send the network refuses does.</summary>
    private sealed class UnsendableSnmpClient : ISnmpClient
    {
        /// <summary>
        /// The only member implemented: every get fails with error kind Network.
        /// </summary>
        public Task<SnmpResponse> GetAsync(SnmpTarget target, IReadOnlyList<string> oids, CancellationToken ct = default) =>
            Task.FromResult(new SnmpResponse { Success = false, ErrorKind = SnmpErrorKind.Network, Error = "Network is unreachable" });

        /// <summary>
        /// Any call to this or the members below throws NotSupportedException, so the test fails if
        /// the collector uses anything but GetAsync.
        /// </summary>
        public Task<SnmpVarBind> GetOneAsync(SnmpTarget target, string oid, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<SnmpResponse> GetNextAsync(SnmpTarget target, IReadOnlyList<string> oids, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<SnmpResponse> GetBulkAsync(SnmpTarget target, IReadOnlyList<string> oids, int maxRepetitions, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<SnmpResponse> WalkAsync(SnmpTarget target, string rootOid, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<SnmpTable> WalkTableAsync(SnmpTarget target, IReadOnlyList<string> columnOids, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<SnmpResponse> SetAsync(SnmpTarget target, IReadOnlyList<SnmpVarBind> varBinds, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<SnmpResponse> ProbeAsync(SnmpTarget target, CancellationToken ct = default) => throw new NotSupportedException();
    }
}
