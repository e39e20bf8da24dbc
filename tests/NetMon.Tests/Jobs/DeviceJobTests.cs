using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using System.Net.Sockets;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Tests.Infrastructure;
using NetMon.Tests.Web;

namespace NetMon.Tests.Jobs;

/// <summary>
/// The device jobs through the program: a device polled from the snmpd stand-in gets its HOST-RESOURCES CPU
/// (the seeded hrProcessorLoad template metric), a blank name on edit falls back to the address,
/// and a vendor device left on the generic template is polled with the template its sysObjectID
/// matches (the Cisco environment readings).
/// </summary>
[Collection("Program")]
public class DeviceJobTests(TestDatabase database) : DeviceJob(database)
{
    /// <summary>
    /// One test runs three steps in order against the same address: poll the first agent, rename it
    /// and purge it, then add a second agent on another port.
    /// </summary>
    [Fact]
    public async Task Polled_devices_get_host_cpu_and_matched_vendor_metrics_and_a_blank_name_falls_back()
    {
        StandIns.Start("snmp");
        var snmpd = await AddDevice(new { ipAddress = "127.0.0.1", name = "snmpd", snmpCredentialId = await Credential("public") });
        // The poll endpoint returns a JSON body whose "outcome" is "Success" only when the SNMP
        // poll got answers.
        Assert.Equal("Success", (await Json(await Client.PostAsync($"/api/v1/devices/{snmpd}/poll", null))).GetProperty("outcome").GetString());
        // A 200 for the latest CPU reading shows the poll stored a CpuUtilizationPercent sample;
        // the value itself is not checked.
        var cpu = await Client.GetAsync($"/api/v1/metrics/latest?deviceId={snmpd}&kind=CpuUtilizationPercent");
        Assert.Equal(HttpStatusCode.OK, cpu.StatusCode);

        // The name is a single space; the response returns the IP address as the name, so a blank
        // name is replaced on edit.
        var renamed = await Json(await Client.PutAsJsonAsync($"/api/v1/devices/{snmpd}", new { ipAddress = "127.0.0.1", name = " " }));
        Assert.Equal("127.0.0.1", renamed.GetProperty("name").GetString());
        Assert.Equal(HttpStatusCode.NoContent, (await Client.DeleteAsync($"/api/v1/devices/{snmpd}?purgeHistory=true")).StatusCode);

        // A second agent on port 1161, reached with its own community, so it differs from the
        // first device only in port and credential.
        var cisco = await AddDevice(new { ipAddress = "127.0.0.1", name = "cisco", snmpPort = 1161, snmpCredentialId = await Credential("cisco") });
        // A new device without a template set starts on the generic template.
        Assert.Equal("Generic SNMP Device", (await Json(await Client.GetAsync($"/api/v1/devices/{cisco}"))).GetProperty("templateName").GetString());
        // The first poll learns the sysObjectID and keeps the template it matches; the next poll uses it.
        await Json(await Client.PostAsync($"/api/v1/devices/{cisco}/poll", null));
        // Checked after one poll: the template has switched by the time the first poll returns.
        Assert.Equal("Cisco IOS", (await Json(await Client.GetAsync($"/api/v1/devices/{cisco}"))).GetProperty("templateName").GetString());
        // The second poll is the first one that runs with the matched template, so only it
        // collects the template's temperature readings.
        await Json(await Client.PostAsync($"/api/v1/devices/{cisco}/poll", null));
        // key=Inlet selects one sensor among the TemperatureCelsius samples.
        var temperature = await Json(await Client.GetAsync($"/api/v1/metrics/latest?deviceId={cisco}&kind=TemperatureCelsius&key=Inlet"));
        Assert.Equal(34, temperature.GetProperty("value").GetDouble());
    }
}

/// <summary>
/// The program of the device jobs on a test database of its own: listeners off, the administrator set up
/// and signed in, and small helpers over the REST API. One subclass per job, so each job has its
/// own database and no two tests share a device address.
/// </summary>
public abstract class DeviceJob : IClassFixture<TestDatabase>, IDisposable
{
    /// <summary>
    /// Each test class builds its own host, and Dispose tears it down after the class's tests.
    /// </summary>
    protected readonly WebApplicationFactory<Program> Factory;
    protected readonly HttpClient Client;
    protected readonly TestDatabase Database;

    /// <summary>
    /// xUnit passes the class fixture, so all tests in one subclass share one TestDatabase.
    /// </summary>
    protected DeviceJob(TestDatabase database)
    {
        Database = database;
        // The host is pointed at the fixture's connection string, so the program's writes land in
        // the database that tests also read through NewContext.
        Factory = ProgramHost.Start(database.ConnectionString);
        // Constructors cannot await, so the sign-in is blocked on; the returned client carries the
        // signed-in session for every request.
        Client = ProgramHost.SignInAsync(Factory).GetAwaiter().GetResult();
    }

    public void Dispose() => Factory.Dispose();

    /// <summary>
    /// Shared by all helpers so every JSON response is parsed the same way.
    /// </summary>
    protected static Task<JsonElement> Json(HttpResponseMessage response) => ProgramHost.JsonAsync(response);

    protected async Task<JsonElement> Get(string path) => await Json(await Client.GetAsync(path));

    /// <summary>
    /// Creates an enabled SNMP v2c credential named "snmp-" plus the community, and returns its id
    /// for a device's snmpCredentialId.
    /// </summary>
    protected async Task<int> Credential(string community) => (await Json(await Client.PostAsJsonAsync("/api/v1/credentials", new
    {
        name = "snmp-" + community, type = "SnmpV1V2c", snmpVersion = "V2c", readCommunity = community, isEnabled = true,
    }))).GetProperty("id").GetInt32();

    /// <summary>
    /// body is an anonymous object serialized as the device JSON; the id of the created device is
    /// returned.
    /// </summary>
    protected async Task<int> AddDevice(object body) =>
        (await Json(await Client.PostAsJsonAsync("/api/v1/devices", body))).GetProperty("id").GetInt32();

    /// <summary>The snmpd stand-in at 127.0.0.1, polled once.</summary>
    protected async Task<int> PolledSnmpd()
    {
        // Starts the agent before adding the device, because the poll below must reach it to
        // return "Success".
        StandIns.Start("snmp");
        var id = await AddDevice(new { ipAddress = "127.0.0.1", name = "snmpd", snmpCredentialId = await Credential("public") });
        Assert.Equal("Success", (await Json(await Client.PostAsync($"/api/v1/devices/{id}/poll", null))).GetProperty("outcome").GetString());
        return id;
    }

    /// <summary>Polls <paramref name="check"/> every 100 ms for up to 30 s.</summary>
    protected static async Task Eventually(Func<Task<bool>> check, string what)
    {
        // The deadline is fixed once, before the first check.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        // The check runs before the deadline is compared, so a condition that already holds
        // returns at once without any delay.
        while (!await check())
        {
            // Fails the test with the waited-for description once 30 seconds have passed and the
            // check still does not hold.
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for " + what);
            await Task.Delay(100);
        }
    }
}

[Collection("Program")]
public class DeviceJobTests_AddEditDelete(TestDatabase database) : DeviceJob(database)
{
    [Fact]
    public async Task Devices_are_added_validated_renamed_and_deleted()
    {
        // The last octet is 300, above 255, so the address is rejected.
        Assert.Equal(HttpStatusCode.BadRequest, (await Client.PostAsJsonAsync("/api/v1/devices", new { ipAddress = "127.0.0.300", name = "bad" })).StatusCode);
        // An empty address is rejected too.
        Assert.Equal(HttpStatusCode.BadRequest, (await Client.PostAsJsonAsync("/api/v1/devices", new { ipAddress = "", name = "none" })).StatusCode);

        var kept = await AddDevice(new { ipAddress = "127.0.0.2", name = "kept" });
        var purged = await AddDevice(new { ipAddress = "127.0.0.3", name = "purged" });
        // A second device with the address of kept is refused with 409 Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await Client.PostAsJsonAsync("/api/v1/devices", new { ipAddress = "127.0.0.2", name = "twin" })).StatusCode);

        var renamed = await Json(await Client.PutAsJsonAsync($"/api/v1/devices/{kept}", new { ipAddress = "127.0.0.2", name = "renamed" }));
        Assert.Equal("renamed", renamed.GetProperty("name").GetString());

        // Deleted without purgeHistory.
        Assert.Equal(HttpStatusCode.NoContent, (await Client.DeleteAsync($"/api/v1/devices/{kept}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await Client.DeleteAsync($"/api/v1/devices/{purged}?purgeHistory=true")).StatusCode);
        // Without purgeHistory the device is kept, soft-deleted, for its history; with it, it is gone.
        Assert.Equal(0, (await Get("/api/v1/devices")).GetProperty("totalCount").GetInt32());
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync($"/api/v1/devices/{purged}")).StatusCode);
        await using var db = Database.NewContext();
        // IgnoreQueryFilters is needed to see the soft-deleted row, since the filter hides it from
        // normal queries.
        Assert.True((await db.Devices.IgnoreQueryFilters().SingleAsync(d => d.Id == kept)).IsDeleted);
        // With IgnoreQueryFilters still no row matches, so the purge removed it from the table.
        Assert.False(await db.Devices.IgnoreQueryFilters().AnyAsync(d => d.Id == purged));
    }
}

[Collection("Program")]
public class DeviceJobTests_Import(TestDatabase database) : DeviceJob(database)
{
    [Fact]
    public async Task A_csv_import_adds_the_good_row_and_reports_the_bad_one()
    {
        // Three lines: a header, a valid row and a row whose address does not parse.
        var csv = new MultipartFormDataContent
        {
            { new ByteArrayContent("ip,name\n127.0.0.4,good\nnot-an-ip,bad\n"u8.ToArray()), "file", "devices.csv" },
        };
        var response = await Client.PostAsync("/api/v1/devices/import", csv);
        var body = await response.Content.ReadAsStringAsync();
        // Accepts either a success status or a body that names the bad address, the body being
        // shown when neither holds.
        Assert.True(response.IsSuccessStatusCode || body.Contains("not-an-ip"), body);
        var devices = await Get("/api/v1/devices?pageSize=50");
        var names = devices.GetProperty("items").EnumerateArray().Select(d => d.GetProperty("ipAddress").GetString()).ToList();
        // Only the valid row became a device; the bad one added nothing.
        Assert.Equal(["127.0.0.4"], names);
    }
}

[Collection("Program")]
public class DeviceJobTests_Connectivity(TestDatabase database) : DeviceJob(database)
{
    [Fact]
    public async Task Test_connectivity_reaches_snmpd_and_reports_a_wrong_community()
    {
        StandIns.Start("snmp");
        var id = await AddDevice(new { ipAddress = "127.0.0.1", name = "snmpd", snmpCredentialId = await Credential("public") });
        // The test endpoint returns readable text per protocol rather than JSON, so it is read as
        // a string.
        var ok = await Client.PostAsync($"/api/v1/devices/{id}/test", null);
        var okText = await ok.Content.ReadAsStringAsync();
        Assert.True(ok.IsSuccessStatusCode, okText);
        Assert.Contains("SNMP V2c: OK", okText);

        // A community the agent does not answer to.
        var wrong = await Credential("unused-community");
        // Switches the device to the wrong credential while keeping address and name.
        await Json(await Client.PutAsJsonAsync($"/api/v1/devices/{id}", new { ipAddress = "127.0.0.1", name = "snmpd", snmpCredentialId = wrong }));
        var failed = await Client.PostAsync($"/api/v1/devices/{id}/test", null);
        var failedText = await failed.Content.ReadAsStringAsync();
        // The SNMP V2c line is still reported, but with a result other than OK.
        Assert.Contains("SNMP V2c:", failedText);
        Assert.DoesNotContain("SNMP V2c: OK", failedText);
    }
}

[Collection("Program")]
public class DeviceJobTests_Polling(TestDatabase database) : DeviceJob(database)
{
    [Fact]
    public async Task Poll_now_brings_snmpd_up_with_system_interfaces_and_host_resources()
    {
        // PolledSnmpd has already polled once with success.
        var id = await PolledSnmpd();
        var device = await Get($"/api/v1/devices/{id}");
        Assert.Equal("Up", device.GetProperty("status").GetString());
        Assert.False(string.IsNullOrEmpty(device.GetProperty("sysName").GetString()));
        Assert.False(string.IsNullOrEmpty(device.GetProperty("sysDescription").GetString()));
        // The device JSON is the failure message, so a missing uptime shows the whole record.
        Assert.True(device.GetProperty("uptimeSeconds").GetInt64() > 0, device.ToString());

        var interfaces = (await Get($"/api/v1/interfaces/device/{id}")).EnumerateArray().ToList();
        // Assert.Single with a predicate both asserts exactly one interface is named lo and
        // returns it.
        var loId = Assert.Single(interfaces, i => i.GetProperty("name").GetString() == "lo").GetProperty("id").GetInt32();
        // Totals grow by the delta between polls; the polls' own SNMP traffic crosses lo.
        await Eventually(async () =>
        {
            await Json(await Client.PostAsync($"/api/v1/devices/{id}/poll", null));
            return (await Get($"/api/v1/interfaces/{loId}")).GetProperty("totalInOctets").GetInt64() > 0;
        }, "lo counters");
        // The poll also stored memory and storage percentages; each latest endpoint must return
        // 200.
        foreach (var kind in new[] { "MemoryUsedPercent", "StorageUsedPercent" })
            Assert.Equal(HttpStatusCode.OK, (await Client.GetAsync($"/api/v1/metrics/latest?deviceId={id}&kind={kind}")).StatusCode);
    }
}

[Collection("Program")]
public class DeviceJobTests_ScheduledPolling(TestDatabase database) : DeviceJob(database)
{
    [Fact]
    public async Task The_scheduler_polls_a_new_device_without_poll_now()
    {
        StandIns.Start("snmp");
        // No poll is requested; the device has a 30-second interval and the test waits for the
        // scheduler.
        var id = await AddDevice(new { ipAddress = "127.0.0.1", name = "snmpd", snmpCredentialId = await Credential("public"), pollIntervalSeconds = 30 });
        await Eventually(async () =>
        {
            var device = await Get($"/api/v1/devices/{id}");
            // Status Up alone is not enough; sysName being a string rather than null shows the
            // SNMP data was filled in.
            return device.GetProperty("status").GetString() == "Up" && device.GetProperty("sysName").ValueKind == JsonValueKind.String;
        }, "the scheduled poll");
    }
}

[Collection("Program")]
public class DeviceJobTests_DeviceDetail(TestDatabase database) : DeviceJob(database)
{
    [Fact]
    public async Task Device_detail_has_overview_interfaces_and_a_metric_range()
    {
        var id = await PolledSnmpd();
        // A second poll, so there are samples from more than one poll.
        await Json(await Client.PostAsync($"/api/v1/devices/{id}/poll", null));
        Assert.Equal("snmpd", (await Get($"/api/v1/devices/{id}")).GetProperty("name").GetString());
        Assert.NotEmpty((await Get($"/api/v1/interfaces/device/{id}")).EnumerateArray());
        // The window runs from an hour ago to five minutes ahead so samples stamped just now fall
        // inside it.
        var from = DateTime.UtcNow.AddHours(-1).ToString("O");
        var to = DateTime.UtcNow.AddMinutes(5).ToString("O");
        // The ISO 8601 "O" timestamps contain characters such as ':' and '+', hence the escaping.
        var series = await Get($"/api/v1/metrics/query?deviceId={id}&kind=CpuUtilizationPercent&fromUtc={Uri.EscapeDataString(from)}&toUtc={Uri.EscapeDataString(to)}");
        Assert.True(series.GetProperty("count").GetInt32() >= 1);
        // The round-trip tile draws the ICMP round-trip samples as its trend.
        Assert.Contains("class=\"nm-sparkline\"", await Client.GetStringAsync($"/devices/{id}"));
    }
}

[Collection("Program")]
public class DeviceJobTests_PingBetweenPolls(TestDatabase database) : DeviceJob(database)
{
    [Fact]
    public async Task A_ping_between_polls_leaves_the_warning_of_a_failing_snmp_poll()
    {
        StandIns.Start("snmp");
        // The wrong community makes SNMP fail while ping still answers; polling is hourly and
        // pinging every 2 seconds.
        var id = await AddDevice(new { ipAddress = "127.0.0.1", name = "snmpd", snmpCredentialId = await Credential("wrong"), pollIntervalSeconds = 3600, pingIntervalSeconds = 2 });
        JsonElement device = default;
        // The lambda assigns device on each try, so after the wait it holds the response that
        // showed Warning.
        await Eventually(async () => (device = await Get($"/api/v1/devices/{id}")).GetProperty("status").GetString() == "Warning", "the poll's Warning");
        // The time of the poll that set Warning.
        var polled = device.GetProperty("lastPolledUtc").GetDateTime();
        // With an hourly poll interval, a later lastPolledUtc within the wait comes from a ping.
        await Eventually(async () => (await Get($"/api/v1/devices/{id}")).GetProperty("lastPolledUtc").GetDateTime() > polled, "a ping between polls");
        // After that ping the status is still Warning, not Up.
        Assert.Equal("Warning", (await Get($"/api/v1/devices/{id}")).GetProperty("status").GetString());
    }
}

[Collection("Program")]
public class DeviceJobTests_Interfaces(TestDatabase database) : DeviceJob(database)
{
    [Fact]
    public async Task Interfaces_list_filter_page_detail_and_an_audited_edit()
    {
        var id = await PolledSnmpd();
        // pageSize=1 returns one item even when the total is larger.
        var all = await Get($"/api/v1/interfaces?deviceId={id}&sortBy=Name&pageSize=1&page=1");
        Assert.True(all.GetProperty("totalCount").GetInt32() >= 1);
        Assert.Single(all.GetProperty("items").EnumerateArray());
        // An id with no device gives an empty result.
        Assert.Equal(0, (await Get("/api/v1/interfaces?deviceId=999999")).GetProperty("totalCount").GetInt32());
        // Only requested; the problemsOnly result is not checked.
        await Get($"/api/v1/interfaces?deviceId={id}&problemsOnly=true");

        var lo = (await Get($"/api/v1/interfaces/device/{id}")).EnumerateArray().First(i => i.GetProperty("name").GetString() == "lo");
        var loId = lo.GetProperty("id").GetInt32();
        // Notes carry surrounding spaces and a 1 Gbit/s speed override to check trimming and the
        // effective speed.
        await Json(await Client.PutAsJsonAsync($"/api/v1/interfaces/{loId}", new
        {
            isMonitored = true, isUplink = true, areAlertsSuppressed = false, notes = "  loopback  ", speedOverrideBps = 1_000_000_000L,
        }));
        var edited = await Get($"/api/v1/interfaces/{loId}");
        Assert.True(edited.GetProperty("isUplink").GetBoolean());
        // The stored notes are trimmed.
        Assert.Equal("loopback", edited.GetProperty("notes").GetString());
        // effectiveSpeedBps reports the override.
        Assert.Equal(1_000_000_000L, edited.GetProperty("effectiveSpeedBps").GetInt64());
        // The edit wrote an audit row for this interface, with the id stored as a string.
        await using (var db = Database.NewContext())
            Assert.True(await db.AuditLogs.AnyAsync(a => a.EntityType == "Interface" && a.EntityId == loId.ToString()));

        Assert.Equal(JsonValueKind.Array, (await Get("/api/v1/interfaces/top?count=5")).ValueKind);
        Assert.True((await Get("/api/v1/interfaces/down-count")).GetProperty("count").GetInt32() >= 0);
        // A count of 0 is rejected.
        Assert.Equal(HttpStatusCode.BadRequest, (await Client.GetAsync("/api/v1/interfaces/top?count=0")).StatusCode);
    }
}

[Collection("Program")]
public class DeviceJobTests_Metrics(TestDatabase database) : DeviceJob(database)
{
    [Fact]
    public async Task Metrics_query_latest_and_top_return_the_polled_values()
    {
        var id = await PolledSnmpd();
        var latest = await Get($"/api/v1/metrics/latest?deviceId={id}&kind=MemoryUsedPercent");
        // A percentage, so the value lies between 0 and 100.
        Assert.InRange(latest.GetProperty("value").GetDouble(), 0, 100);
        var from = Uri.EscapeDataString(DateTime.UtcNow.AddHours(-1).ToString("O"));
        var to = Uri.EscapeDataString(DateTime.UtcNow.AddMinutes(5).ToString("O"));
        Assert.True((await Get($"/api/v1/metrics/query?deviceId={id}&kind=MemoryUsedPercent&fromUtc={from}&toUtc={to}")).GetProperty("count").GetInt32() >= 1);
        // from and to are swapped, so the range ends before it starts and is rejected.
        Assert.Equal(HttpStatusCode.BadRequest, (await Client.GetAsync($"/api/v1/metrics/query?deviceId={id}&kind=MemoryUsedPercent&fromUtc={to}&toUtc={from}")).StatusCode);
        // The top list across devices includes at least the polled device's memory value.
        var top = (await Get("/api/v1/metrics/top?kind=MemoryUsedPercent&count=5")).EnumerateArray().ToList();
        Assert.NotEmpty(top);
        // A sensor key with no samples gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync($"/api/v1/metrics/latest?deviceId={id}&kind=TemperatureCelsius&key=NoSuchSensor")).StatusCode);
    }
}

[Collection("Program")]
public class DeviceJobTests_Dashboard(TestDatabase database) : DeviceJob(database)
{
    [Fact]
    public async Task The_dashboard_data_shows_the_polled_device()
    {
        await PolledSnmpd();
        var summary = await Get("/api/v1/devices/status-summary");
        // This class has its own database, so the one polled device is the whole total and is Up.
        Assert.Equal(1, summary.GetProperty("total").GetInt32());
        Assert.Equal(1, summary.GetProperty("byStatus").GetProperty("Up").GetInt32());
        // The dashboard page itself renders with 200.
        var page = await Client.GetAsync("/");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
    }
}

[Collection("Program")]
public class DeviceJobTests_MonitorLog(TestDatabase database) : DeviceJob(database)
{
    [Fact]
    public async Task The_monitor_log_filters_and_exports_polling_entries()
    {
        var id = await PolledSnmpd();
        // The first poll turns the device Up; the default profile logs status changes.
        var changes = await Get($"/api/v1/metrics/monitor-log?deviceId={id}&entryType=StatusChange&success=true");
        Assert.True(changes.GetProperty("totalCount").GetInt32() >= 1, changes.ToString());
        // Every returned entry belongs to the requested device.
        Assert.All(changes.GetProperty("items").EnumerateArray(), e => Assert.Equal(id, e.GetProperty("deviceId").GetInt32()));
        // The status change was logged as a success, so no failed ones exist.
        Assert.Equal(0, (await Get($"/api/v1/metrics/monitor-log?deviceId={id}&entryType=StatusChange&success=false")).GetProperty("totalCount").GetInt32());
        // An id with no device has no entries.
        Assert.Equal(0, (await Get($"/api/v1/metrics/monitor-log?deviceId={id + 1}")).GetProperty("totalCount").GetInt32());

        var export = await Client.GetAsync($"/api/v1/metrics/monitor-log/export?deviceId={id}&entryType=StatusChange");
        Assert.Equal(HttpStatusCode.OK, export.StatusCode);
        // The export is CSV, checked by the media type without parameters.
        Assert.Equal("text/csv", export.Content.Headers.ContentType?.MediaType);
        var lines = (await export.Content.ReadAsStringAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // At least a header line plus one entry.
        Assert.True(lines.Length >= 2, string.Join("\n", lines));
        await using var db = Database.NewContext();
        // The export wrote an audit row whose description starts with "Exported".
        Assert.True(await db.AuditLogs.AnyAsync(a => a.Description.StartsWith("Exported")), "export audited");
    }
}

[Collection("Program")]
public class DeviceJobTests_MonitorLogEvents(TestDatabase database) : DeviceJob(database)
{
    [Fact]
    public async Task The_monitor_log_records_snmp_polls_threshold_breaches_and_discovery_finds()
    {
        await using (var db = Database.NewContext())
        {
            // SingleAsync asserts the fresh database holds exactly one seeded profile.
            var profile = await db.MonitorLogProfiles.SingleAsync();
            (profile.LogSnmpPolls, profile.LogDiscoveryEvents, profile.LossWarningPercent) = (true, true, -1);
            await db.SaveChangesAsync();
        }
        // The profile was changed straight in the database, so the change event is published
        // before anything is polled.
        Factory.Services.GetRequiredService<IEventBus>().Publish(new RulesChangedEvent("monitorlog"));
        var snmpd = await PolledSnmpd();
        // A device at an address with no agent and with ICMP off, so its poll fails and logs a
        // failed SnmpPoll entry.
        var silent = await AddDevice(new { ipAddress = "127.0.0.9", name = "silent", snmpCredentialId = await Credential("silent"), isIcmpEnabled = false });
        await Json(await Client.PostAsync($"/api/v1/devices/{silent}/poll", null));
        using (var scope = Factory.Services.CreateScope())
        {
            var discovery = scope.ServiceProvider.GetRequiredService<IDiscoveryService>();
            var started = await discovery.StartAsync(new DiscoveryJob { Name = "loopback", Target = "127.0.0.1/32", UseSnmp = false, ProbeTcpPorts = false });
            Assert.True(started.IsSuccess, started.Error);
            // Waits until the scan reports Completed, so its discovery entry has been logged.
            await Eventually(async () => (await discovery.GetAsync(started.Value!.Id))!.Status == DiscoveryStatus.Completed, "the scan");
        }

        // Reads the monitor log for one entry type across all devices.
        async Task<List<JsonElement>> Entries(string type) =>
            (await Get($"/api/v1/metrics/monitor-log?entryType={type}")).GetProperty("items").EnumerateArray().ToList();
        var polls = await Entries("SnmpPoll");
        Assert.Contains(polls, e => e.GetProperty("deviceId").GetInt32() == snmpd && e.GetProperty("success").GetBoolean());
        Assert.Contains(polls, e => e.GetProperty("deviceId").GetInt32() == silent && !e.GetProperty("success").GetBoolean()
            && !string.IsNullOrEmpty(e.GetProperty("message").GetString()));
        // 0 percent loss exceeds the -1 percent threshold set above, giving a message starting
        // "loss 0% > -1%".
        Assert.Contains(await Entries("ThresholdBreach"), e => e.GetProperty("message").GetString()!.StartsWith("loss 0% > -1%"));
        // The discovery scan above found the address it scanned.
        Assert.Contains(await Entries("DiscoveryEvent"), e => e.GetProperty("message").GetString()!.Contains("found 127.0.0.1"));
    }
}

[Collection("Program")]
public class DeviceJobTests_MonitorLogRetention(TestDatabase database) : DeviceJob(database)
{
    [Fact]
    public async Task The_retention_pass_leaves_the_rows_of_a_profile_that_keeps_its_own_days()
    {
        await using var db = Database.NewContext();
        // The seeded profile, which falls under the global 30-day retention.
        var seeded = await db.MonitorLogProfiles.SingleAsync();
        // A second profile that keeps its rows for 90 days.
        var keep90 = new MonitorLogProfile { Name = "Keep 90 days", RetentionDays = 90 };
        db.MonitorLogProfiles.Add(keep90);
        await db.SaveChangesAsync();
        // 40 days old: past 30 days but within 90, so only the seeded profile's row is due for
        // removal.
        MonitorLogEntry Aged(int profileId) => new() { ProfileId = profileId, DeviceName = "aged", TimestampUtc = DateTime.UtcNow.AddDays(-40) };
        db.MonitorLogEntries.AddRange(Aged(seeded.Id), Aged(keep90.Id));
        await db.SaveChangesAsync();

        // The first maintenance pass runs 15 s after the start; the global 30 days do not apply to keep90.
        await Eventually(async () => !await db.MonitorLogEntries.AnyAsync(e => e.ProfileId == seeded.Id), "the retention pass");
        // The keep90 row is still there after the seeded one was removed.
        Assert.True(await db.MonitorLogEntries.AnyAsync(e => e.ProfileId == keep90.Id));
    }
}

[Collection("Program")]
public class DeviceJobTests_MonitorLogFile(TestDatabase database) : DeviceJob(database)
{
    [Fact]
    public async Task The_monitor_log_file_is_named_by_the_profiles_date_quotes_every_field_and_heads_each_layout()
    {
        // A zone whose date at this hour is not the UTC date.
        var zone = DateTime.UtcNow.Hour < 12 ? "Etc/GMT+12" : "Etc/GMT-14";
        // For example at 05:00 UTC, Etc/GMT+12 is 17:00 on the previous day; at 15:00 UTC,
        // Etc/GMT-14 is 05:00 on the next day.
        var date = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById(zone)).ToString("yyyy-MM-dd");
        // A unique name per run, and a file name built from the profile name and its own local
        // date.
        var profile = new MonitorLogProfile { Name = $"job-{Guid.NewGuid():N}", WriteToFile = true, FileNameTemplate = "{profile}-{date}.log", TimeZoneId = zone };
        await using var db = Database.NewContext();
        db.MonitorLogProfiles.Add(profile);
        await db.SaveChangesAsync();
        // Added with monitoring off; the in-memory Device copies id, name and address for the
        // writer, and the name holds a comma so CSV quoting shows.
        var device = new Device { Id = await AddDevice(new { ipAddress = "127.0.0.2", name = "Core, Rack 1", isMonitoringEnabled = false }), Name = "Core, Rack 1", IpAddress = "127.0.0.2" };
        async Task WriteAsync()
        {
            // Published before each write so the writer uses the profile as currently stored,
            // including the column change made between the writes.
            Factory.Services.GetRequiredService<IEventBus>().Publish(new RulesChangedEvent("monitorlog"));
            await Factory.Services.GetRequiredService<IMonitorLogWriter>().WriteEventAsync(device, MonitorLogEntryType.ConfigBackup, true, "saved");
        }

        await WriteAsync();
        // Turns on the Sent and Received columns, changing the layout for the second write.
        await db.MonitorLogProfiles.Where(p => p.Id == profile.Id).ExecuteUpdateAsync(p => p.SetProperty(x => x.ColumnSentReceived, true));
        await WriteAsync();

        // The expected file lies under the log directory's monitor folder and uses the zone's
        // date, not the UTC date.
        var path = Path.Combine(NetMon.Core.Common.PlatformPaths.LogDirectory, "monitor", $"{profile.Name}-{date}.log");
        var lines = File.ReadAllLines(path);
        // The file is removed before the assertions so it does not stay behind when one fails.
        File.Delete(path);
        // Four lines: a header and a row for each of the two layouts.
        Assert.Equal(4, lines.Length);
        // The first row quotes the name containing the comma.
        Assert.Contains(",\"Core, Rack 1\",127.0.0.2,", lines[1]);
        // The second header ends with the added Sent and Received columns before Message.
        Assert.EndsWith(",Sent,Received,Message", lines[2]);
    }
}

[Collection("Program")]
public class DeviceJobTests_CredentialUse(TestDatabase database) : DeviceJob(database)
{
    [Fact]
    public async Task A_profile_lists_how_many_devices_use_it_and_when_it_was_last_used()
    {
        StandIns.Start("snmp");
        var credential = await Credential("public");
        var snmpd = await AddDevice(new { ipAddress = "127.0.0.1", name = "snmpd", snmpCredentialId = credential });
        // A second device using the same credential, never polled.
        await AddDevice(new { ipAddress = "127.0.0.9", name = "silent", snmpCredentialId = credential });
        // Taken just before the poll, so the credential's last-use time must not be earlier.
        var before = DateTime.UtcNow;
        await Json(await Client.PostAsync($"/api/v1/devices/{snmpd}/poll", null));

        var listed = (await Get("/api/v1/credentials")).EnumerateArray().Single(c => c.GetProperty("id").GetInt32() == credential);
        // Both devices count as users, whether polled or not.
        Assert.Equal(2, listed.GetProperty("usageCount").GetInt32());
        Assert.True(listed.GetProperty("lastUsedUtc").GetDateTime().ToUniversalTime() >= before, listed.ToString());
    }
}

[Collection("Program")]
public class DeviceJobTests_Tools(TestDatabase database) : DeviceJob(database)
{
    [Fact]
    public async Task Ping_traceroute_and_port_probe_of_localhost()
    {
        var tools = Factory.Services.GetRequiredService<IPingService>();
        Assert.True((await tools.ProbeAsync("127.0.0.1")).IsReachable);
        // The loopback address is reached within three hops.
        var hops = await tools.TraceRouteAsync("127.0.0.1", maxHops: 3);
        Assert.Contains(hops, h => h.Address == "127.0.0.1");

        // Port 0 lets the system pick a free port.
        var open = new TcpListener(System.Net.IPAddress.Loopback, 0);
        open.Start();
        // A second listener only reserves a free port number.
        var closed = new TcpListener(System.Net.IPAddress.Loopback, 0);
        closed.Start();
        var openPort = ((IPEndPoint)open.LocalEndpoint).Port;
        var closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        // Stopped at once, so nothing listens on closedPort when the probe runs.
        closed.Stop();
        try
        {
            var probes = await tools.ProbePortsAsync("127.0.0.1", [openPort, closedPort]);
            Assert.True(probes.Single(p => p.Port == openPort).IsOpen);
            Assert.False(probes.Single(p => p.Port == closedPort).IsOpen);
        }
        finally { open.Stop(); }
    }
}

[Collection("Program")]
public class DeviceJobTests_MonitoringAndDependencies(TestDatabase database) : DeviceJob(database)
{
    [Fact]
    public async Task Monitoring_toggles_and_dependencies_are_saved()
    {
        var core = await AddDevice(new { ipAddress = "127.0.0.5", name = "core" });
        var edge = await AddDevice(new { ipAddress = "127.0.0.6", name = "edge" });

        Assert.True((await Client.PostAsJsonAsync($"/api/v1/devices/{edge}/monitoring", new { enabled = false })).IsSuccessStatusCode);
        Assert.False((await Get($"/api/v1/devices/{edge}")).GetProperty("isMonitoringEnabled").GetBoolean());
        Assert.True((await Client.PostAsJsonAsync($"/api/v1/devices/{edge}/monitoring", new { enabled = true })).IsSuccessStatusCode);
        Assert.True((await Get($"/api/v1/devices/{edge}")).GetProperty("isMonitoringEnabled").GetBoolean());

        // The same dependency is listed twice.
        Assert.True((await Client.PutAsJsonAsync($"/api/v1/devices/{edge}/dependencies", new { dependsOnDeviceIds = new[] { core, core } })).IsSuccessStatusCode);
        await using (var db = Database.NewContext())
            Assert.Equal([core], await db.DeviceDependencies.Where(d => d.DeviceId == edge).Select(d => d.DependsOnDeviceId).ToListAsync());
        // A device may not depend on itself.
        Assert.False((await Client.PutAsJsonAsync($"/api/v1/devices/{core}/dependencies", new { dependsOnDeviceIds = new[] { core } })).IsSuccessStatusCode);
        // An empty list clears the dependencies.
        Assert.True((await Client.PutAsJsonAsync($"/api/v1/devices/{edge}/dependencies", new { dependsOnDeviceIds = Array.Empty<int>() })).IsSuccessStatusCode);
        await using (var db = Database.NewContext())
            Assert.False(await db.DeviceDependencies.AnyAsync(d => d.DeviceId == edge && d.IsEnabled));
    }

    [Fact]
    public async Task An_update_keeps_the_stored_allow_configuration_changes()
    {
        var id = await AddDevice(new { ipAddress = "127.0.0.7", name = "changeable" });
        await using (var db = Database.NewContext())
        {
            (await db.Devices.SingleAsync(d => d.Id == id)).AllowConfigurationChanges = true;
            await db.SaveChangesAsync();
        }
        await Json(await Client.PutAsJsonAsync($"/api/v1/devices/{id}", new { ipAddress = "127.0.0.7", name = "changed" }));
        await using (var db = Database.NewContext())
            Assert.True((await db.Devices.SingleAsync(d => d.Id == id)).AllowConfigurationChanges);
    }
}
