/*
 * Tests for network discovery. A file-local host registers the discovery service, its worker and
 * the SSH identity probe over the test database. Its helpers add SNMP v1/v2c credentials through
 * the scoped credential service and poll a job until it leaves Pending and Running.
 * Target-expansion tests call ExpandTarget on a service built with no dependencies. Job tests scan
 * loopback against an SNMP agent and check counts, outcomes, cancellation, rename, delete and the
 * worker's marking of stranded jobs. The SSH test identifies two device shells on port 2222. Tests
 * that need the local agents return early, passing, when their start files are absent.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Infrastructure.Data;
using NetMon.Infrastructure.Network;
using NetMon.Infrastructure.RouterOs;
using NetMon.Infrastructure.Security;
using NetMon.Infrastructure.Snmp;
using NetMon.Infrastructure.Ssh;
using NetMon.Services.Discovery;
using NetMon.Services.Polling;
using NetMon.Services.Security;
using NetMon.Tests.Infrastructure;

namespace NetMon.Tests.Services;

/// <summary>
/// Discovery over a seeded test database: the infrastructure as AddNetMonInfrastructure registers
/// it (the secret key file in a temporary folder), the template matcher, the SSH identity probe, the credential service for the
/// profiles, and the discovery service with its worker.
/// </summary>
file sealed class DiscoveryHost() : ServiceHost("discovery")
{
    /// <summary>
    /// Resolved from the host's provider; as a singleton it is the same instance that the tests and
    /// the worker's host share.
    /// </summary>
    public IDiscoveryService Discovery => Services.GetRequiredService<IDiscoveryService>();

    public static async Task<DiscoveryHost> StartAsync(TestDatabase database)
    {
        var host = new DiscoveryHost();
        await host.BuildAsync(database, "Discovery-test-1!", services =>
        {
            services.AddSingleton<ITemplateMatcher, TemplateMatcher>();
            services.AddSingleton<ISshIdentityProbe, SshIdentityProbe>();
            // Scoped, so callers outside a request create a scope, as AddCommunityAsync does.
            services.AddScoped<ICredentialService, CredentialService>();
            services.AddSingleton<IMonitorLogWriter, MonitorLogWriter>();
            services.AddSingleton<IDiscoveryService, DiscoveryService>();
            services.AddHostedService<DiscoveryHostedService>();
        });
        return host;
    }

    /// <summary>The discovery worker, started as the host would start it.</summary>
    public IHostedService Worker => Services.GetServices<IHostedService>().OfType<DiscoveryHostedService>().Single();

    /// <summary>
    /// Creates an SNMP v1/v2c credential with only a read community and a priority of 100 by
    /// default. Jobs name it by putting its Id in the comma-separated CredentialIds.
    /// </summary>
    public async Task<DeviceCredential> AddCommunityAsync(string name, string community, int priority = 100)
    {
        await using var scope = Services.CreateAsyncScope();
        var result = await scope.ServiceProvider.GetRequiredService<ICredentialService>().CreateAsync(new CredentialInput
        {
            Name = name,
            Type = CredentialType.SnmpV1V2c,
            ReadCommunity = community,
            DiscoveryPriority = priority,
        });
        return result.Value;
    }

    /// <summary>Reads the job until it has ended.</summary>
    public async Task<DiscoveryJob> WaitForEndAsync(int jobId, TimeSpan within)
    {
        var deadline = DateTime.UtcNow + within;
        while (true)
        {
            var job = await Discovery.GetAsync(jobId);
            // Any status other than Pending or Running counts as ended. On timeout the last job
            // read is returned anyway.
            if (job!.Status is not (DiscoveryStatus.Pending or DiscoveryStatus.Running) || DateTime.UtcNow > deadline) return job;
            await Task.Delay(100);
        }
    }
}

/// <summary>
/// Unit tests with no host or database; the only method called is ExpandTarget.
/// </summary>
public class DiscoveryTargetTests
{
    /// <summary>
    /// Null is passed for the eight dependencies, and the logger is a null logger.
    /// </summary>
    private readonly DiscoveryService _discovery = new(null!, null!, null!, null!, null!, null!, null!, null!, NullLogger<DiscoveryService>.Instance);

    [Fact]
    public void Addresses_blocks_ranges_and_lists_expand_in_order_without_repeats()
    {
        Assert.Equal(new[] { "10.0.0.7" }, _discovery.ExpandTarget(" 10.0.0.7 ", 10));
        // A /30 leaves out its network and broadcast address, whatever host it is written with.
        Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, _discovery.ExpandTarget("127.0.0.1/30", 10));
        Assert.Equal(new[] { "127.0.0.4", "127.0.0.5" }, _discovery.ExpandTarget("127.0.0.4/31", 10));
        Assert.Equal(new[] { "127.0.0.9" }, _discovery.ExpandTarget("127.0.0.9/32", 10));
        // A /24 holds 256 addresses, minus network and broadcast gives 254, so a limit of 254 is
        // met exactly and passes.
        Assert.Equal(254, _discovery.ExpandTarget("192.168.1.0/24", 254).Count);
        // Ranges carry across octets: .0.254 to .1.1 gives four addresses.
        Assert.Equal(new[] { "10.0.0.254", "10.0.0.255", "10.0.1.0", "10.0.1.1" }, _discovery.ExpandTarget("10.0.0.254-10.0.1.1", 10));
        Assert.Equal(new[] { "127.0.0.1", "127.0.0.2", "::1", "127.0.0.3" },
            _discovery.ExpandTarget("127.0.0.1/30, 127.0.0.2 ,::1,127.0.0.1-127.0.0.3", 10));
    }

    [Fact]
    public void Malformed_backwards_and_over_large_targets_are_refused_with_a_message()
    {
        // Syntax problems throw FormatException: three octets, a host name, a prefix above 32, an
        // octet of 300, and an IPv6 block (although a single IPv6 address is accepted).
        // Well-formed but unusable targets throw ArgumentException instead.
        Assert.Throws<FormatException>(() => _discovery.ExpandTarget("10.0.0", 10));
        Assert.Throws<FormatException>(() => _discovery.ExpandTarget("printer.local", 10));
        Assert.Throws<FormatException>(() => _discovery.ExpandTarget("10.0.0.0/33", 10));
        Assert.Throws<FormatException>(() => _discovery.ExpandTarget("10.0.0.1-10.0.0.300", 10));
        Assert.Throws<FormatException>(() => _discovery.ExpandTarget("fe80::/64", 10));
        Assert.Contains("ends before it starts", Assert.Throws<ArgumentException>(() => _discovery.ExpandTarget("10.0.0.9-10.0.0.1", 10)).Message);
        Assert.Throws<ArgumentException>(() => _discovery.ExpandTarget(" , ", 10));

        // Counted before anything is built: a /8 fails at once.
        var tooLarge = Assert.Throws<ArgumentException>(() => _discovery.ExpandTarget("10.0.0.0/8", DiscoveryService.MaxAddressesPerJob));
        // A /8 holds 16,777,216 addresses, and the message must mention 65,536.
        Assert.Contains("65,536", tooLarge.Message);
        Assert.Throws<ArgumentException>(() => _discovery.ExpandTarget("10.0.0.1/30,10.0.0.5", 2));
    }
}

public class DiscoveryJobTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    [Fact]
    public async Task A_scan_of_127_0_0_1_slash_30_finds_the_agent_and_adds_it()
    {
        // Returns with no assertions when the snmp start file is missing.
        if (!File.Exists(Path.Combine(StandIns.Root, "stubs", "snmp", "start"))) return;
        StandIns.Start("snmp");
        await using var host = await DiscoveryHost.StartAsync(database);
        var credential = await host.AddCommunityAsync("scan-public", "public");
        // The worker is started after the credential exists and before the job is queued.
        await host.Worker.StartAsync(CancellationToken.None);

        var started = await host.Discovery.StartAsync(new DiscoveryJob
        {
            Name = "loopback",
            Target = "127.0.0.1/30",
            UseIcmp = true,
            UseSnmp = true,
            ProbeTcpPorts = false,
            CredentialIds = credential.Id.ToString(),
            AutoAddDevices = true,
            RequireSnmpForAdd = true,
            AssignSite = "Lab",
            SnmpTimeoutMs = 1000,
        });
        Assert.True(started.IsSuccess, started.Error);
        // TotalAddresses is the /30 expanded to its two usable addresses.
        Assert.Equal(2, started.Value.TotalAddresses);

        var job = await host.WaitForEndAsync(started.Value.Id, TimeSpan.FromSeconds(60));
        Assert.Equal(DiscoveryStatus.Completed, job.Status);
        // Ordered before comparing, so the check does not depend on the order the results were
        // stored in.
        Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, job.Results.Select(r => r.IpAddress).Order());
        Assert.Equal((2, 1, 1), (job.ScannedCount, job.SnmpCount, job.CreatedCount));

        var agent = job.Results.Single(r => r.IpAddress == "127.0.0.1");
        Assert.True(agent.SnmpResponded);
        Assert.Equal(SnmpProbeOutcome.Answered, agent.SnmpOutcome);
        Assert.Equal("netmon-snmpd", agent.SysName);
        Assert.Equal(credential.Id, agent.CredentialId);
        Assert.Equal("Created", agent.Outcome);
        var other = job.Results.Single(r => r.IpAddress == "127.0.0.2");
        Assert.False(other.SnmpResponded);
        Assert.NotEqual("Created", other.Outcome);

        await using var scope = host.Services.CreateAsyncScope();
        var device = await scope.ServiceProvider.GetRequiredService<IDeviceRepository>().GetByIpAsync("127.0.0.1");
        // The created device takes its name from the agent's sysName and the site from AssignSite.
        // It is linked to the job and to the credential that answered.
        Assert.Equal(("netmon-snmpd", DeviceSource.Discovery, job.Id, "Lab", credential.Id),
            (device!.Name, device.Source, device.DiscoveryJobId, device.Site, device.SnmpCredentialId));

        // A second scan of the same address finds the device already there.
        var again = await host.Discovery.StartAsync(new DiscoveryJob { Target = "127.0.0.1", UseIcmp = false, ProbeTcpPorts = false, CredentialIds = credential.Id.ToString() });
        var repeated = await host.WaitForEndAsync(again.Value.Id, TimeSpan.FromSeconds(30));
        Assert.Equal((1, 0), (repeated.DuplicateCount, repeated.CreatedCount));
        Assert.Equal(device.Id, repeated.Results.Single().DeviceId);

        await host.Worker.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task A_queued_or_running_scan_can_be_stopped_and_a_finished_one_renamed_and_deleted()
    {
        if (!File.Exists(Path.Combine(StandIns.Root, "stubs", "snmp", "start"))) return;
        StandIns.Start("snmp");
        await using var host = await DiscoveryHost.StartAsync(database);

        // Communities the agent does not take: each try waits out its timeout.
        var ids = new List<int>();
        for (var i = 0; i < 3; i++) ids.Add((await host.AddCommunityAsync("wrong-" + i, "wrong-community-" + i)).Id);
        var slow = new DiscoveryJob
        {
            Target = "127.0.0.1",
            UseIcmp = false,
            ProbeTcpPorts = false,
            CredentialIds = string.Join(',', ids),
            AutoAddDevices = false,
            SnmpTimeoutMs = 2000,
            MaxConcurrency = 1,
        };

        // Queued: the worker is not running yet.
        var queued = (await host.Discovery.StartAsync(slow)).Value;
        // Cancelling a job that is still queued sets it to Cancelled without the worker.
        Assert.True((await host.Discovery.CancelAsync(queued.Id)).IsSuccess);
        Assert.Equal(DiscoveryStatus.Cancelled, (await host.Discovery.GetAsync(queued.Id))!.Status);

        await host.Worker.StartAsync(CancellationToken.None);
        // A new job with the same settings is queued once the worker is running.
        var running = (await host.Discovery.StartAsync(new DiscoveryJob
        {
            Target = slow.Target, UseIcmp = false, ProbeTcpPorts = false, CredentialIds = slow.CredentialIds,
            AutoAddDevices = false, SnmpTimeoutMs = 2000, MaxConcurrency = 1,
        })).Value;
        // Polls in 50 ms steps for up to 10 s until the worker picks the job up, then cancels it.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while ((await host.Discovery.GetAsync(running.Id))!.Status == DiscoveryStatus.Pending && DateTime.UtcNow < deadline)
        {
            await Task.Delay(50);
        }
        Assert.True((await host.Discovery.CancelAsync(running.Id)).IsSuccess);
        var stopped = await host.Discovery.GetAsync(running.Id);
        Assert.Equal(DiscoveryStatus.Cancelled, stopped!.Status);
        // The address still being probed is not counted as scanned. Cancelling again gives
        // Conflict.
        Assert.Equal(0, stopped.ScannedCount);
        Assert.Equal(ResultErrorKind.Conflict, (await host.Discovery.CancelAsync(running.Id)).ErrorKind);

        // The name is trimmed, and a whitespace name is refused.
        Assert.True((await host.Discovery.RenameAsync(running.Id, "  stopped scan ")).IsSuccess);
        Assert.Equal("stopped scan", (await host.Discovery.GetAsync(running.Id))!.Name);
        Assert.False((await host.Discovery.RenameAsync(running.Id, " ")).IsSuccess);
        // ListRecentAsync(1) returns only this job as the most recent one.
        Assert.Equal(running.Id, (await host.Discovery.ListRecentAsync(1)).Single().Id);
        Assert.True((await host.Discovery.DeleteAsync(running.Id)).IsSuccess);
        Assert.Null(await host.Discovery.GetAsync(running.Id));

        await host.Worker.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task Scans_left_running_by_an_earlier_run_are_marked_interrupted_at_start()
    {
        await using var host = await DiscoveryHost.StartAsync(database);
        await using (var db = database.NewContext())
        {
            // Inserted as Running and an hour old, as if the previous process had ended mid-scan.
            db.DiscoveryJobs.Add(new DiscoveryJob { Name = "stranded", Target = "127.0.0.1", Status = DiscoveryStatus.Running, CreatedUtc = DateTime.UtcNow.AddHours(-1) });
            await db.SaveChangesAsync();
        }

        await host.Worker.StartAsync(CancellationToken.None);
        DiscoveryJob stranded;
        // The loop reads at most 101 times, about 10 s. If the job is still Running after that,
        // the status assertion below fails.
        for (var i = 0; ; i++)
        {
            stranded = (await host.Discovery.ListRecentAsync(50)).Single(j => j.Name == "stranded");
            if (stranded.Status != DiscoveryStatus.Running || i == 100) break;
            await Task.Delay(100);
        }
        await host.Worker.StopAsync(CancellationToken.None);

        Assert.Equal(DiscoveryStatus.Failed, stranded.Status);
        Assert.StartsWith("Interrupted", stranded.ErrorMessage);
    }
}

public class DiscoverySshIdentityTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    [Fact]
    public async Task The_ssh_probe_reads_a_cisco_and_a_mikrotik_shell_and_a_refused_login_gives_null()
    {
        // Returns with no assertions when the ssh start file is missing.
        if (!File.Exists(Path.Combine(StandIns.Root, "stubs", "ssh", "start"))) return;
        StandIns.Start("ssh");
        await using var host = await DiscoveryHost.StartAsync(database);
        var probe = host.Services.GetRequiredService<ISshIdentityProbe>();

        // The login name picks which shell answers on 2222, and the probe maps that shell's output
        // to vendor, category and the identity fields.
        var cisco = await probe.IdentifyAsync(new SshConnection("127.0.0.1", 2222, "netmon-cisco", "device-secret"));
        Assert.Equal((DeviceVendor.Cisco, DeviceCategory.Switch, "router", "WS-C2960X-24TS-L", "15.2(7)E4", "FOC1932X1AB"),
            (cisco.Vendor, cisco.Category, cisco.Hostname, cisco.Model, cisco.SoftwareVersion, cisco.SerialNumber));
        // The uptime must exceed twelve weeks, 12 × 7 × 86,400 = 7,257,600 seconds.
        Assert.True(cisco.UptimeSeconds > 12 * 7 * 86400);

        // The second shell also yields CPU at 3 percent and memory use at 17.5 percent.
        var mikrotik = await probe.IdentifyAsync(new SshConnection("127.0.0.1", 2222, "netmon-mikrotik", "device-secret"));
        Assert.Equal((DeviceVendor.MikroTik, "MikroTik", "RB4011iGS+", "7.14.3", "HD9083F1AB2"),
            (mikrotik.Vendor, mikrotik.Hostname, mikrotik.Model, mikrotik.SoftwareVersion, mikrotik.SerialNumber));
        Assert.Equal(3, mikrotik.CpuPercent);
        Assert.Equal(17.5, mikrotik.MemoryUsedPercent);

        // A refused login gives null rather than an exception.
        Assert.Null(await probe.IdentifyAsync(new SshConnection("127.0.0.1", 2222, "netmon-cisco", "wrong-secret")));
    }
}
