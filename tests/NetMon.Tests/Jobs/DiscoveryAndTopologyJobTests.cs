/*
 * Runs the discovery, monitoring-instance, chart and topology services inside the started program,
 * each nested class with its own database fixture. Each test starts its own host with
 * ProgramHost.Start, signs in where it needs the HTTP API, and then drives the services either
 * through the API or straight from the service provider. Some tests seed rows directly through a
 * database context or a repository, to set fields the API does not take. The static helpers
 * AddDeviceAsync, AddCommunityAsync and Until are shared by the nested classes, and Until gives
 * background work time to finish. Every class sits in the "Program" xUnit collection, so these
 * tests do not run in parallel with one another.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Services.Discovery;
using NetMon.Services.Topology;
using NetMon.Tests.Infrastructure;
using NetMon.Tests.Web;

namespace NetMon.Tests.Jobs;

/// <summary>
/// The discovery, instance, chart and topology jobs through the program: the Charts and TopologyMap PNG/PDF exports hand the rasterised
/// image (base64, about 120 KB for one chart) back through the Blazor circuit, so the circuit hub
/// must accept messages far above SignalR's 32 KB default, or the circuit drops on "Save as image".
/// </summary>
[Collection("Program")]
public class DiscoveryAndTopologyJobTests : IClassFixture<TestDatabase>, IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so each test method gets its own
    /// host, and Dispose releases it.
    /// </summary>
    private readonly WebApplicationFactory<Program> _factory;

    public DiscoveryAndTopologyJobTests(TestDatabase database)
    {
        _factory = ProgramHost.Start(database.ConnectionString);
    }

    public void Dispose() => _factory.Dispose();

    [Fact]
    public void The_circuit_hub_accepts_an_exported_chart_image()
    {
        // ComponentHub is not public, so it is looked up by name in the Components.Server
        // assembly. throwOnError makes a renamed or missing type fail the test here instead of
        // yielding null.
        var hub = typeof(CircuitOptions).Assembly.GetType("Microsoft.AspNetCore.Components.Server.ComponentHub", throwOnError: true)!;
        // The per-hub options type IOptions<HubOptions<ComponentHub>> can only be built at run
        // time, because the hub type itself is only known through reflection.
        var options = _factory.Services.GetRequiredService(
            typeof(IOptions<>).MakeGenericType(typeof(HubOptions<>).MakeGenericType(hub)));
        // HubOptions<T> derives from HubOptions, so once Value is read by reflection the cast
        // gives typed access to the size limit.
        var value = (HubOptions)options.GetType().GetProperty("Value")!.GetValue(options)!;
        // 1024 * 1024 is 1,048,576 bytes, well above the exported image payload the class summary
        // describes.
        Assert.True(value.MaximumReceiveMessageSize >= 1024 * 1024);
    }

    [Fact]
    public void Discovery_targets_expand_to_hosts_and_over_large_or_malformed_ones_are_refused()
    {
        using var scope = _factory.Services.CreateScope();
        var discovery = scope.ServiceProvider.GetRequiredService<NetMon.Core.Abstractions.IDiscoveryService>();
        Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, discovery.ExpandTarget("127.0.0.1/30", DiscoveryService.MaxAddressesPerJob));
        // A comma-separated list with spaces gives the same two hosts in the given order.
        Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, discovery.ExpandTarget("127.0.0.1, 127.0.0.2", DiscoveryService.MaxAddressesPerJob));
        // A /8 holds about 16.7 million hosts, which this test expects to exceed
        // MaxAddressesPerJob, so the call throws an ArgumentException or a subtype of it.
        Assert.ThrowsAny<ArgumentException>(() => discovery.ExpandTarget("127.0.0.0/8", DiscoveryService.MaxAddressesPerJob));
        // An octet of 300 is above 255, so the address cannot be parsed and a FormatException or a
        // subtype of it is expected.
        Assert.ThrowsAny<FormatException>(() => discovery.ExpandTarget("127.0.0.300", DiscoveryService.MaxAddressesPerJob));
    }

    internal static Task<JsonElement> Json(HttpResponseMessage response) => ProgramHost.JsonAsync(response);

    /// <summary>
    /// Posts a device and returns the id from the JSON body. A failed request surfaces as a missing
    /// "id" property.
    /// </summary>
    internal static async Task<int> AddDeviceAsync(HttpClient client, object body) =>
        (await Json(await client.PostAsJsonAsync("/api/v1/devices", body))).GetProperty("id").GetInt32();

    /// <summary>
    /// Creates an enabled SNMP v1/v2c read credential named "snmp-" plus the community, so "public"
    /// becomes "snmp-public", and returns its id.
    /// </summary>
    internal static async Task<int> AddCommunityAsync(HttpClient client, string community) =>
        (await Json(await client.PostAsJsonAsync("/api/v1/credentials", new
        {
            name = "snmp-" + community, type = "SnmpV1V2c", snmpVersion = "V2c", readCommunity = community, isEnabled = true,
        }))).GetProperty("id").GetInt32();

    /// <summary>Reads every 100 ms until the condition holds, for at most 30 seconds.</summary>
    internal static async Task<T> Until<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        // The deadline is taken once, so the 30 seconds cover every read. At 100 ms a pause, that
        // is about 300 reads, fewer if each read is slow.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            var value = await read();
            // On timeout the last value is still returned rather than an exception thrown, so the
            // caller's next assertion reports what was actually seen.
            if (done(value) || DateTime.UtcNow > deadline) return value;
            await Task.Delay(100);
        }
    }

    /// <summary>A scan of 127.0.0.1/30 finds the snmpd agent; the job is renamed, repeated and deleted, one host probed and the find added.</summary>
    [Collection("Program")]
    public class Discovery(TestDatabase database) : IClassFixture<TestDatabase>
    {
        [Fact]
        public async Task A_scan_finds_the_agent_which_is_probed_and_added_and_the_job_renamed_repeated_and_deleted()
        {
            StandIns.Start("snmp");
            using var factory = ProgramHost.Start(database.ConnectionString);
            var client = await ProgramHost.SignInAsync(factory);
            var credential = await AddCommunityAsync(client, "public");
            using var scope = factory.Services.CreateScope();
            var discovery = scope.ServiceProvider.GetRequiredService<IDiscoveryService>();
            // Builds a fresh job each run, so the repeat does not reuse the first job's entity.
            // TCP probing and auto-add are off, so the scan only uses ICMP and the one SNMP
            // credential, and the find is added later through the API.
            DiscoveryJob Job(string name) => new()
            {
                Name = name, Target = "127.0.0.1/30", UseIcmp = true, UseSnmp = true, ProbeTcpPorts = false,
                CredentialIds = credential.ToString(), AutoAddDevices = false, SnmpTimeoutMs = 1000,
            };
            // Starts a job and polls it until it leaves Pending and Running. It then requires
            // Completed, so any other final status fails here with that status shown.
            async Task<DiscoveryJob> RunAsync(string name)
            {
                var started = await discovery.StartAsync(Job(name));
                Assert.True(started.IsSuccess, started.Error);
                // Value is non-null here because IsSuccess was asserted just above.
                var job = await Until(() => discovery.GetAsync(started.Value!.Id),
                    j => j!.Status is not (DiscoveryStatus.Pending or DiscoveryStatus.Running));
                Assert.Equal(DiscoveryStatus.Completed, job!.Status);
                return job;
            }

            var first = await RunAsync("loopback");
            // Single demands exactly one result for 127.0.0.1. A duplicate or missing result for
            // that host fails the test.
            var agent = first.Results.Single(r => r.IpAddress == "127.0.0.1");
            Assert.Equal("netmon-snmpd", agent.SysName);
            // A vendor other than Unknown shows that the agent's SNMP data was read, not just its
            // ICMP reply.
            Assert.NotEqual(DeviceVendor.Unknown, agent.DetectedVendor);

            // The rename is checked by reading the job back, and then a second scan runs under a
            // new name to show a job can be repeated.
            Assert.True((await discovery.RenameAsync(first.Id, "loopback scan")).IsSuccess);
            Assert.Equal("loopback scan", (await discovery.GetAsync(first.Id))!.Name);
            var repeat = await RunAsync("loopback scan (repeat)");
            Assert.Contains(repeat.Results, r => r.IpAddress == "127.0.0.1" && r.SysName == "netmon-snmpd");
            // Probes one host outside any job with the same credential, using a collection
            // expression for the id list.
            Assert.Equal("netmon-snmpd", (await discovery.ProbeSingleAsync("127.0.0.1", [credential])).SysName);

            // The device is built from the scan result's address and sysName. The later GET checks
            // that the name came through unchanged.
            var device = await AddDeviceAsync(client, new { ipAddress = agent.IpAddress, name = agent.SysName, snmpCredentialId = credential });
            Assert.Equal("netmon-snmpd", (await Json(await client.GetAsync($"/api/v1/devices/{device}"))).GetProperty("name").GetString());
            // After a successful delete, GetAsync returns null, not a job with a deleted flag.
            Assert.True((await discovery.DeleteAsync(first.Id)).IsSuccess);
            Assert.Null(await discovery.GetAsync(first.Id));
        }
    }

    /// <summary>An instance is created, edited, made the default, paused and resumed, given a device and summarised; an empty one is deleted.</summary>
    [Collection("Program")]
    public class Instances(TestDatabase database) : IClassFixture<TestDatabase>
    {
        [Fact]
        public async Task An_instance_is_created_edited_made_default_paused_resumed_assigned_and_an_empty_one_deleted()
        {
            using var factory = ProgramHost.Start(database.ConnectionString);
            var client = await ProgramHost.SignInAsync(factory);
            using var scope = factory.Services.CreateScope();
            var instances = scope.ServiceProvider.GetRequiredService<IMonitoringInstanceService>();

            // Code is optional. The "Empty" instance below is created without one.
            var created = await instances.CreateAsync(new MonitoringInstance { Name = "Branch", Code = "BR" });
            Assert.True(created.IsSuccess, created.Error);
            var id = created.Value!.Id;
            // The entity is read, changed and passed back to UpdateAsync. The re-read on the next
            // lines confirms the change was stored.
            var edit = (await instances.GetAsync(id))!;
            edit.Description = "Branch office";
            Assert.True((await instances.UpdateAsync(edit)).IsSuccess);
            Assert.Equal("Branch office", (await instances.GetAsync(id))!.Description);

            Assert.True((await instances.SetDefaultAsync(id)).IsSuccess);
            Assert.Equal(id, (await instances.GetDefaultAsync()).Id);
            // Pausing takes a reason, and re-enabling is called without one, so the reason
            // argument is optional.
            Assert.True((await instances.SetStateAsync(id, InstanceState.Paused, "test")).IsSuccess);
            Assert.Equal(InstanceState.Paused, (await instances.GetAsync(id))!.State);
            Assert.True((await instances.SetStateAsync(id, InstanceState.Enabled)).IsSuccess);
            Assert.Equal(InstanceState.Enabled, (await instances.GetAsync(id))!.State);

            // The device is created without an instanceId and only then moved to the new instance,
            // which GetSummaryAsync counts as one device.
            var device = await AddDeviceAsync(client, new { ipAddress = "127.0.0.2", name = "branch-host" });
            var assigned = await instances.AssignDevicesAsync(id, [device]);
            Assert.True(assigned.IsSuccess, assigned.Error);
            var summary = await instances.GetSummaryAsync(id);
            Assert.Equal(("Branch", 1), (summary.Name, summary.DeviceCount));

            // This instance never gets a device, so the delete is of an empty instance and is
            // expected to succeed.
            var empty = await instances.CreateAsync(new MonitoringInstance { Name = "Empty" });
            Assert.True((await instances.DeleteAsync(empty.Value!.Id)).IsSuccess);
            Assert.Null(await instances.GetAsync(empty.Value.Id));
        }
    }

    /// <summary>The summary of all instances counts every instance's devices by the rule of an instance's own summary.</summary>
    [Collection("Program")]
    public class InstanceSummaries(TestDatabase database) : IClassFixture<TestDatabase>
    {
        [Fact]
        public async Task All_instances_are_summarised_by_the_rule_of_each_instance()
        {
            using var factory = ProgramHost.Start(database.ConnectionString);
            using var scope = factory.Services.CreateScope();
            var instances = scope.ServiceProvider.GetRequiredService<IMonitoringInstanceService>();
            // The default instance is expected to exist on a fresh fixture database, since it is
            // read without being created.
            var main = (await instances.GetDefaultAsync()).Id;
            var branch = (await instances.CreateAsync(new MonitoringInstance { Name = "Branch" })).Value!.Id;
            // The rows are written through the database context so Status, IsMonitoringEnabled and
            // LastResponseMs can be set directly, without polling.
            await using (var db = database.NewContext())
            {
                // Warning counts as reachable; an instance whose only device is not monitored is at 100 %.
                db.Devices.AddRange(
                    new Device { Name = "warned", IpAddress = "127.0.0.3", InstanceId = main, Status = DeviceStatus.Warning, LastResponseMs = 4 },
                    new Device { Name = "unwatched", IpAddress = "127.0.0.4", InstanceId = branch, IsMonitoringEnabled = false, LastResponseMs = 40 });
                await db.SaveChangesAsync();
            }

            Assert.Equal(100, (await instances.GetSummaryAsync(branch)).AvailabilityPercent);
            // A null id asks for the summary across all instances.
            var all = await instances.GetSummaryAsync(null);
            // Two devices are counted, but only the monitored one, at 4 ms, sets the average.
            // Averaging both would give (4 + 40) / 2 = 22, so the expected 4 shows that the
            // unmonitored device's latency is left out.
            Assert.Equal(("All instances", 2, 100d, (double?)4), (all.Name, all.DeviceCount, all.AvailabilityPercent, all.AverageLatencyMs));
        }
    }

    /// <summary>Instance charts through /api/v1/charts, and the series planning rules of GET /api/v1/charts/{id}/data.</summary>
    [Collection("Program")]
    public class Charts(TestDatabase database) : IClassFixture<TestDatabase>
    {
        /// <summary>
        /// Signs in and creates a fresh instance, so each chart test works on an instance with no
        /// charts of its own yet.
        /// </summary>
        private static async Task<(HttpClient Client, int InstanceId)> ArrangeAsync(WebApplicationFactory<Program> factory, string name)
        {
            var client = await ProgramHost.SignInAsync(factory);
            using var scope = factory.Services.CreateScope();
            var created = await scope.ServiceProvider.GetRequiredService<IMonitoringInstanceService>()
                .CreateAsync(new MonitoringInstance { Name = name });
            Assert.True(created.IsSuccess, created.Error);
            return (client, created.Value!.Id);
        }

        /// <summary>
        /// Builds a request body with one ICMP round-trip series. The range defaults to 360 minutes
        /// (six hours), and a null rollup lets the server choose one.
        /// </summary>
        private static object Chart(int instanceId, string name, int rangeMinutes = 360, string? rollup = null) => new
        {
            instanceId, name, rangeMinutes, rollup,
            series = new[] { new { metricKind = "IcmpRoundTripMs", metricKey = "" } },
        };

        [Fact]
        public async Task Starter_charts_and_a_chart_are_created_edited_duplicated_plotted_exported_and_deleted()
        {
            using var factory = ProgramHost.Start(database.ConnectionString);
            var (client, instance) = await ArrangeAsync(factory, "Charts");

            // The first call creates the starter charts and the second creates none, so calling it
            // again is harmless.
            var defaults = await Json(await client.PostAsync($"/api/v1/charts/instance/{instance}/defaults", null));
            Assert.True(defaults.GetProperty("created").GetInt32() > 0);
            Assert.Equal(0, (await Json(await client.PostAsync($"/api/v1/charts/instance/{instance}/defaults", null))).GetProperty("created").GetInt32());

            // A range of 0 minutes is rejected with 400 before anything is stored.
            Assert.Equal(HttpStatusCode.BadRequest,
                (await client.PostAsJsonAsync("/api/v1/charts", Chart(instance, "No range", 0))).StatusCode);
            var id = (await Json(await client.PostAsJsonAsync("/api/v1/charts", Chart(instance, "Latency")))).GetProperty("id").GetInt32();
            // The instance page links its chart with the instance, which the chart page opens it in.
            Assert.Contains($"href=\"/charts/{id}?instanceId={instance}\"", await client.GetStringAsync($"/instances/{instance}"));
            // PUT returns the updated chart, so the new name and the 60-minute range are read from
            // its response.
            var edited = await Json(await client.PutAsJsonAsync($"/api/v1/charts/{id}", Chart(instance, "Latency (ms)", 60)));
            Assert.Equal(("Latency (ms)", 60), (edited.GetProperty("name").GetString(), edited.GetProperty("rangeMinutes").GetInt32()));
            // Duplicating under a new name returns a different id, which is the chart deleted at
            // the end.
            var copy = (await Json(await client.PostAsJsonAsync($"/api/v1/charts/{id}/duplicate", new { name = "Latency copy" }))).GetProperty("id").GetInt32();
            Assert.NotEqual(id, copy);

            // The data holds one series per series definition on the chart, here one.
            var data = await Json(await client.GetAsync($"/api/v1/charts/{id}/data"));
            Assert.Equal(1, data.GetProperty("series").GetArrayLength());

            // CSV is built on the server from the chart data, and only a non-empty body is
            // required.
            var csv = await client.PostAsJsonAsync($"/api/v1/charts/{id}/export", new { format = "Csv" });
            Assert.True(csv.IsSuccessStatusCode, await csv.Content.ReadAsStringAsync());
            Assert.NotEmpty(await csv.Content.ReadAsByteArrayAsync());
            // SVG export takes the markup supplied in the request, and the response is expected to
            // contain an svg element.
            var svg = await client.PostAsJsonAsync($"/api/v1/charts/{id}/export", new { format = "Svg", svg = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"10\" height=\"10\"><g/></svg>" });
            Assert.True(svg.IsSuccessStatusCode, await svg.Content.ReadAsStringAsync());
            Assert.Contains("<svg", await svg.Content.ReadAsStringAsync());

            // Deleting answers 204, and a later GET answers 404, so the copy is gone and not just
            // hidden.
            Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/v1/charts/{copy}")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/v1/charts/{copy}")).StatusCode);
        }

        [Fact]
        public async Task Series_are_planned_over_the_charts_range_with_a_rollup_chosen_from_the_window()
        {
            using var factory = ProgramHost.Start(database.ConnectionString);
            var (client, instance) = await ArrangeAsync(factory, "Planning");
            var id = (await Json(await client.PostAsJsonAsync("/api/v1/charts", Chart(instance, "Planned")))).GetProperty("id").GetInt32();
            // A fixed UTC end point makes each requested window an exact length, whatever time the
            // test runs.
            var to = new DateTime(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);
            // Builds the query from whichever bounds are given, as round-trip ISO 8601 strings
            // escaped for the URL. It returns the window the server actually used, as toUtc minus
            // fromUtc, together with the rollup name.
            async Task<(TimeSpan Window, string Rollup)> PlanAsync(int chart, DateTime? from, DateTime? until)
            {
                var query = string.Join("&", new[] { from is { } f ? "fromUtc=" + Uri.EscapeDataString(f.ToString("o")) : null,
                    until is { } u ? "toUtc=" + Uri.EscapeDataString(u.ToString("o")) : null }.Where(q => q is not null));
                var data = await Json(await client.GetAsync($"/api/v1/charts/{chart}/data?{query}"));
                return (data.GetProperty("toUtc").GetDateTime() - data.GetProperty("fromUtc").GetDateTime(), data.GetProperty("rollup").GetString()!);
            }

            // The chart's own six hours, ending now, are plotted raw.
            Assert.Equal((TimeSpan.FromHours(6), "Raw"), await PlanAsync(id, null, null));
            // These cases place the rollup boundaries: 2 days gives FiveMinutes, 30 days still
            // gives OneHour, and 31 days moves to OneDay.
            Assert.Equal((TimeSpan.FromDays(2), "FiveMinutes"), await PlanAsync(id, to.AddDays(-2), to));
            Assert.Equal((TimeSpan.FromDays(30), "OneHour"), await PlanAsync(id, to.AddDays(-30), to));
            Assert.Equal((TimeSpan.FromDays(31), "OneDay"), await PlanAsync(id, to.AddDays(-31), to));
            // A window that ends before it starts falls back to the chart's range ending at toUtc.
            Assert.Equal((TimeSpan.FromHours(6), "Raw"), await PlanAsync(id, to.AddHours(1), to));
            // A rollup set on the chart wins over the one the window would choose.
            var hourly = (await Json(await client.PostAsJsonAsync("/api/v1/charts", Chart(instance, "Hourly", 60, "OneHour")))).GetProperty("id").GetInt32();
            // The hourly chart's own 60-minute range is used, yet its rollup stays OneHour where
            // the window alone would give Raw.
            Assert.Equal((TimeSpan.FromHours(1), "OneHour"), await PlanAsync(hourly, null, null));
        }

        [Fact]
        public async Task Series_statistics_are_taken_over_the_measured_values_whatever_the_scale()
        {
            using var factory = ProgramHost.Start(database.ConnectionString);
            var (client, instance) = await ArrangeAsync(factory, "Mirrored");
            // The device is placed in the chart's instance when it is created, so no separate
            // assign call is needed.
            var device = await AddDeviceAsync(client, new { ipAddress = "127.0.0.8", name = "uplink", instanceId = instance });
            // Samples are appended through the repository at 20 and 10 minutes ago, both inside
            // the chart's 60-minute range.
            using (var scope = factory.Services.CreateScope())
                await scope.ServiceProvider.GetRequiredService<IMetricRepository>().AppendAsync([
                    new MetricSample { DeviceId = device, Kind = MetricKind.IfOutBitsPerSecond, Value = 100, TimestampUtc = DateTime.UtcNow.AddMinutes(-20) },
                    new MetricSample { DeviceId = device, Kind = MetricKind.IfOutBitsPerSecond, Value = 300, TimestampUtc = DateTime.UtcNow.AddMinutes(-10) }]);
            // A scale of -1.0 mirrors the series below the axis.
            var id = (await Json(await client.PostAsJsonAsync("/api/v1/charts", new
            {
                instanceId = instance, name = "Outbound", rangeMinutes = 60,
                series = new[] { new { deviceId = device, metricKind = "IfOutBitsPerSecond", metricKey = "", scale = -1.0 } },
            }))).GetProperty("id").GetInt32();

            // Outbound is drawn below the axis, yet its busiest point is still its maximum.
            var series = (await Json(await client.GetAsync($"/api/v1/charts/{id}/data"))).GetProperty("series")[0];
            // The second point (300) is plotted scaled, as -300.
            Assert.Equal(-300, series.GetProperty("points")[1].GetProperty("value").GetDouble());
            // Minimum and maximum are taken from the raw values 100 and 300. Taken from the
            // plotted values they would be -300 and -100.
            Assert.Equal((100d, 300d), (series.GetProperty("minimum").GetDouble(), series.GetProperty("maximum").GetDouble()));
        }

        [Fact]
        public async Task The_starter_bandwidth_chart_takes_the_busiest_interfaces_of_its_own_instance()
        {
            using var factory = ProgramHost.Start(database.ConnectionString);
            var (client, instance) = await ArrangeAsync(factory, "Quiet");
            // The busy device gets no instanceId, so it lands in the default instance and not in
            // the "Quiet" one.
            var busy = await AddDeviceAsync(client, new { ipAddress = "127.0.0.6", name = "busy" });
            var quiet = await AddDeviceAsync(client, new { ipAddress = "127.0.0.7", name = "quiet", instanceId = instance });
            // 48 interfaces of the default instance are busier than the three of this one.
            await using (var db = database.NewContext())
            {
                // Interfaces 1 to 48 go to the busy device at 90 % inbound use, and 49 to 51 go to
                // the quiet device at 10 %.
                db.Interfaces.AddRange(Enumerable.Range(1, 51).Select(i => new NetworkInterface
                {
                    DeviceId = i <= 48 ? busy : quiet, IfIndex = i, Name = "port" + i,
                    OperStatus = InterfaceOperStatus.Up, InUtilizationPercent = i <= 48 ? 90 : 10,
                }));
                await db.SaveChangesAsync();
            }

            // Only the response's success matters here. The charts are read back through the list
            // below.
            await Json(await client.PostAsync($"/api/v1/charts/instance/{instance}/defaults", null));
            var bandwidth = (await Json(await client.GetAsync($"/api/v1/charts/instance/{instance}"))).EnumerateArray()
                .Single(c => c.GetProperty("name").GetString() == "Top interface bandwidth");
            // The expected six series come from the quiet instance's three interfaces. None of the
            // 48 busier interfaces in the default instance may take their place.
            Assert.Equal(6, bandwidth.GetProperty("series").GetArrayLength());
        }
    }

    /// <summary>The snmpsim Cisco agent's neighbours become links; positions are saved and a manual link added, edited and deleted.</summary>
    [Collection("Program")]
    public class TopologyMap(TestDatabase database) : IClassFixture<TestDatabase>
    {
        [Fact]
        public async Task Neighbours_are_learned_positions_saved_and_a_manual_link_added_edited_and_deleted()
        {
            // The SNMP service must be running before the poll, so the device at port 1161 can
            // report its LLDP or CDP neighbours.
            StandIns.Start("snmp");
            using var factory = ProgramHost.Start(database.ConnectionString);
            var client = await ProgramHost.SignInAsync(factory);
            var topology = factory.Services.GetRequiredService<TopologyService>();
            var cisco = await AddDeviceAsync(client, new { ipAddress = "127.0.0.1", name = "cisco", snmpPort = 1161, snmpCredentialId = await AddCommunityAsync(client, "cisco") });
            var peer = await AddDeviceAsync(client, new { ipAddress = "127.0.0.2", name = "peer" });

            // The poll starts collection, and neighbour links appear later, so the links are
            // polled with Until rather than read once.
            await Json(await client.PostAsync($"/api/v1/devices/{cisco}/poll", null));
            var learned = await Until(() => topology.ListLinksAsync(true),
                links => links.Any(l => l.LocalDeviceId == cisco && l.Protocol is TopologyProtocol.Lldp or TopologyProtocol.Cdp));
            Assert.Contains(learned, l => l.LocalDeviceId == cisco && l.Protocol is TopologyProtocol.Lldp or TopologyProtocol.Cdp);
            // The neighbour's six-character port name stays a name, not a MAC address.
            Assert.Contains(learned, l => l.LocalDeviceId == cisco && l.RemotePortName == "Gi0/24");

            // Positions are saved under the layout name "main", with only the first device pinned.
            // BuildMapAsync is expected to return them.
            await topology.SavePositionsAsync("main", [
                new MapNodePosition { Layout = "main", DeviceId = cisco, X = 100, Y = 200, IsPinned = true },
                new MapNodePosition { Layout = "main", DeviceId = peer, X = 300, Y = 200 },
            ]);
            // The manual link is created with ports and a note. The update then moves the local
            // port from Gi0/1 to Gi0/2.
            var added = await topology.AddManualLinkAsync(cisco, peer, "Gi0/1", "eth0", "lab cable");
            Assert.True(added.IsSuccess, added.Error);
            Assert.True((await topology.UpdateLinkAsync(added.Value!.Id, "Gi0/2", "eth0", "moved")).IsSuccess);

            var map = await topology.BuildMapAsync();
            // The node takes the saved coordinates and pin flag rather than a computed position.
            var node = map.Nodes.Single(n => n.DeviceId == cisco);
            Assert.Equal((100d, 200d, true), (node.X, node.Y, node.Pinned));
            var edge = map.Edges.Single(e => e.LinkId == added.Value.Id);
            // The edge's FromPort is the updated local port, and the link keeps the Manual
            // protocol.
            Assert.Equal(("Gi0/2", TopologyProtocol.Manual), (edge.FromPort, edge.Protocol));

            Assert.True((await topology.DeleteLinkAsync(added.Value.Id)).IsSuccess);
            // After a successful delete, the link is missing from the list.
            Assert.DoesNotContain(await topology.ListLinksAsync(false), l => l.Id == added.Value.Id);
        }

        [Fact]
        public async Task A_manual_link_over_an_inactive_one_makes_that_link_active_and_drawn()
        {
            using var factory = ProgramHost.Start(database.ConnectionString);
            var client = await ProgramHost.SignInAsync(factory);
            var topology = factory.Services.GetRequiredService<TopologyService>();
            var a = await AddDeviceAsync(client, new { ipAddress = "127.0.0.4", name = "access-a" });
            var b = await AddDeviceAsync(client, new { ipAddress = "127.0.0.5", name = "access-b" });
            // The inactive LLDP link from a to b is seeded through the repository. The test relies
            // on AddLinkAsync filling in stale.Id.
            var stale = new TopologyLink { LocalDeviceId = a, RemoteDeviceId = b, Protocol = TopologyProtocol.Lldp, IsActive = false };
            using (var scope = factory.Services.CreateScope())
                await scope.ServiceProvider.GetRequiredService<ITopologyRepository>().AddLinkAsync(stale);

            // The manual link is requested from b to a, the reverse of the stale one. It still
            // resolves to the same link, which is reactivated and marked manual rather than added
            // as a second row.
            var added = await topology.AddManualLinkAsync(b, a, "eth1", null, null);
            Assert.True(added.IsSuccess, added.Error);
            Assert.Equal((stale.Id, true, true), (added.Value!.Id, added.Value.IsActive, added.Value.IsManual));
            // Only active links become edges, so the stale link appearing on the map confirms the
            // reactivation.
            Assert.Contains((await topology.BuildMapAsync()).Edges, e => e.LinkId == stale.Id);
            // Once active, the pair is linked and a second link is refused.
            Assert.True((await topology.AddManualLinkAsync(a, b, null, null, null)).IsFailure);
        }
    }

    /// <summary>The map page's first drawing, on a database with no saved layout.</summary>
    [Collection("Program")]
    public class TopologyMapLayout(TestDatabase database) : IClassFixture<TestDatabase>
    {
        /// <summary>With no saved layout, a dozen devices are drawn on a circle inside the canvas's margin band.</summary>
        [Fact]
        public async Task A_map_without_a_saved_layout_draws_every_node_inside_the_canvas()
        {
            using var factory = ProgramHost.Start(database.ConnectionString);
            var client = await ProgramHost.SignInAsync(factory);
            foreach (var host in Enumerable.Range(20, 12))
            {
                await AddDeviceAsync(client, new { ipAddress = $"127.0.0.{host}", name = $"ring-{host}", isMonitoringEnabled = false });
            }

            // The map is rendered as server-side HTML, and node positions are read back from the
            // markup.
            var page = await client.GetStringAsync("/map");

            // Each node element is expected to begin with its circle, so the pattern captures that
            // circle's cx and cy. They are parsed with the invariant culture so the test machine's
            // decimal separator cannot change the numbers.
            var centres = Regex.Matches(page, "class=\"nm-map-node\"[^>]*><circle cx=\"([^\"]+)\" cy=\"([^\"]+)\"")
                .Select(m => (X: double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), Y: double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)))
                .ToList();
            // One circle per device, so no node is missing or drawn twice.
            Assert.Equal(12, centres.Count);
            // Every centre must lie within x 70 to 1130 and y 70 to 650. The failure message
            // prints the offending point.
            Assert.All(centres, c => Assert.True(c.X is >= 70 and <= 1130 && c.Y is >= 70 and <= 650, $"({c.X}, {c.Y})"));
        }
    }

    /// <summary>The map's link merging: a link reported from both ends is one edge, a neighbour not in the inventory is listed apart.</summary>
    [Collection("Program")]
    public class TopologyLinks(TestDatabase database) : IClassFixture<TestDatabase>
    {
        [Fact]
        public async Task Links_from_both_ends_merge_into_one_edge_and_unknown_neighbours_stay_apart()
        {
            using var factory = ProgramHost.Start(database.ConnectionString);
            var client = await ProgramHost.SignInAsync(factory);
            var topology = factory.Services.GetRequiredService<TopologyService>();
            var a = await AddDeviceAsync(client, new { ipAddress = "127.0.0.2", name = "switch-a" });
            var b = await AddDeviceAsync(client, new { ipAddress = "127.0.0.3", name = "switch-b" });

            using (var scope = factory.Services.CreateScope())
            {
                var links = scope.ServiceProvider.GetRequiredService<ITopologyRepository>();
                // The same a–b connection is reported from both ends, by LLDP and by CDP, with the
                // port names mirrored.
                await links.AddLinkAsync(new TopologyLink { LocalDeviceId = a, RemoteDeviceId = b, LocalPortName = "1", RemotePortName = "2", Protocol = TopologyProtocol.Lldp });
                await links.AddLinkAsync(new TopologyLink { LocalDeviceId = b, RemoteDeviceId = a, LocalPortName = "2", RemotePortName = "1", Protocol = TopologyProtocol.Cdp });
                // No RemoteDeviceId is set, only a system name, so this neighbour is not in the
                // inventory.
                await links.AddLinkAsync(new TopologyLink { LocalDeviceId = a, LocalPortName = "3", RemoteSystemName = "edge-router", Protocol = TopologyProtocol.Lldp });
                // An inactive b-to-a link for the same pair must add no edge of its own.
                await links.AddLinkAsync(new TopologyLink { LocalDeviceId = b, RemoteDeviceId = a, Protocol = TopologyProtocol.Lldp, IsActive = false });
            }

            var map = await topology.BuildMapAsync();
            // The two active reports and the inactive one together yield exactly one edge.
            var edge = Assert.Single(map.Edges);
            // Endpoints are compared as an unordered pair, because the merged edge may run in
            // either direction.
            Assert.Equal((Math.Min(a, b), Math.Max(a, b)), (Math.Min(edge.FromDeviceId, edge.ToDeviceId), Math.Max(edge.FromDeviceId, edge.ToDeviceId)));
            var neighbour = Assert.Single(map.Unmanaged);
            // The unmanaged neighbour keeps its reported name and the device that saw it.
            Assert.Equal(("edge-router", a), (neighbour.SystemName, neighbour.SeenFromDeviceId));

            // A link from a device to itself is refused, as is one with device id 0.
            Assert.True((await topology.AddManualLinkAsync(a, a, null, null, null)).IsFailure);
            Assert.True((await topology.AddManualLinkAsync(0, b, null, null, null)).IsFailure);
        }
    }
}
