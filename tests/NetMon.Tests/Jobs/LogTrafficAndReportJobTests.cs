using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Infrastructure.Data;
using NetMon.Services.Reporting;
using NetMon.Tests.Infrastructure;
using NetMon.Tests.Web;
using NetMon.Tests.Services;

namespace NetMon.Tests.Jobs;

/// <summary>Rules the syslog, trap, traffic, purge and report jobs rest on.</summary>
[Collection("Program")]
public sealed class ReportDeliveryTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    /// <summary>The Reports page asks for a comma separated list of addresses; each one gets the mail.</summary>
    [Fact]
    public async Task A_due_scheduled_report_is_mailed_to_a_comma_separated_list()
    {
        StandIns.Start("smtp");
        await using var host = await ReportHost.StartAsync(database);
        var settings = host.Services.GetRequiredService<ISettingsProvider>();
        // These values are written through the settings provider after the host has started. They
        // are not part of the host configuration.
        await settings.SetAsync("Smtp.Host", "127.0.0.1");
        await settings.SetAsync("Smtp.Port", "2525");
        await settings.SetAsync("Smtp.UseStartTls", "False");
        // The first eight hex characters of a fresh GUID. They let this test pick out its own
        // report, run and mail among rows and files that other tests have left in the shared
        // database and mail folder.
        var tag = Guid.NewGuid().ToString("N")[..8];
        var report = await host.InScopeAsync(async sp =>
        {
            // NextRunUtc is one minute in the past, so the report is already due. EmailTo holds
            // two addresses with a space after the comma, so the addresses must be trimmed after
            // the split for both to be accepted.
            var entity = new Report
            {
                Name = $"Inventory {tag}", Type = ReportType.DeviceInventory, Format = ReportFormat.Csv,
                Schedule = ReportSchedule.Daily, NextRunUtc = DateTime.UtcNow.AddMinutes(-1),
                EmailTo = $"ops-{tag}@localhost, noc-{tag}@localhost",
            };
            await sp.GetRequiredService<IRepository<Report>>().AddAsync(entity);
            await sp.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
            return entity;
        });

        // Expecting exactly 1 run relies on this report being the only one due in this class's
        // database.
        Assert.Equal(1, await host.Services.GetRequiredService<ReportService>().RunDueAsync());

        // SingleAsync also proves that the due pass created exactly one run row for this report.
        var run = await host.InScopeAsync(sp => sp.GetRequiredService<NetMonDbContext>().ReportRuns.AsNoTracking().SingleAsync(r => r.ReportId == report.Id));
        Assert.True(run.WasDelivered);
        // Single means exactly one file mentions this report's name. So both recipients are on one
        // message, not on a separate mail each.
        var mail = Directory.GetFiles("/tmp/netmon-smtp/new").Select(File.ReadAllText).Single(m => m.Contains($"Inventory {tag}"));
        Assert.Contains($"ops-{tag}@localhost", mail);
        Assert.Contains($"noc-{tag}@localhost", mail);
    }
}

/// <summary>The program on a database of its own with its listeners on free loopback ports, set up,
/// signed in, and 127.0.0.1 added as a flow source.</summary>
public sealed class LogTrafficAndReportProgram : ProgramFixture
{
    /// <summary>
    /// Each port is chosen once, when the fixture is constructed. Settings reads the same values
    /// when it configures the listeners.
    /// </summary>
    public int SyslogPort { get; } = FreeUdpPort();
    public int TrapPort { get; } = FreeUdpPort();
    public int NetFlowPort { get; } = FreeUdpPort();
    public int IpfixPort { get; } = FreeUdpPort();
    public int SFlowPort { get; } = FreeUdpPort();
    public int DeviceId { get; private set; }

    /// <summary>
    /// Binds a UDP socket to port 0 so the operating system picks a free port, reads back the port
    /// it picked, and then releases the socket on dispose so the program can bind it.
    /// </summary>
    private static int FreeUdpPort()
    {
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    protected override (string Key, string Value)[] Settings =>
    [
        ("Listeners:Syslog:Enabled", "true"), ("Listeners:Syslog:UdpPort", SyslogPort.ToString()), ("Listeners:Syslog:BindAddress", "127.0.0.1"),
        ("Listeners:Traps:Enabled", "true"), ("Listeners:Traps:UdpPort", TrapPort.ToString()), ("Listeners:Traps:BindAddress", "127.0.0.1"),
        ("Listeners:Flow:Enabled", "true"), ("Listeners:Flow:NetFlowPort", NetFlowPort.ToString()), ("Listeners:Flow:IpfixPort", IpfixPort.ToString()),
        ("Listeners:Flow:SFlowPort", SFlowPort.ToString()), ("Listeners:Flow:BindAddress", "127.0.0.1"),
    ];

    /// <summary>
    /// The base setup has to finish first, because Client is only usable once the program is set up
    /// and signed in.
    /// </summary>
    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        var device = await JsonAsync(await Client.PostAsJsonAsync("/api/v1/devices", new
        {
            ipAddress = "127.0.0.1", name = "reports-loopback", isMonitoringEnabled = false, isIcmpEnabled = false,
            isSnmpEnabled = false, isInterfaceMonitoringEnabled = false, isFlowSourceEnabled = true,
        }));
        DeviceId = device.GetProperty("id").GetInt32();
    }

    /// <summary>GETs <paramref name="path"/> every 100 ms for up to 30 s until <paramref name="done"/> holds.</summary>
    public async Task<JsonElement> PollAsync(string path, Func<JsonElement, bool> done)
    {
        // After the deadline, one more GET and check still happen before the assertion fails. This
        // is because done is tested before the deadline is.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            var json = await JsonAsync(await Client.GetAsync(path));
            if (done(json)) return json;
            // Fails the test with the last response in the message, so a timeout shows what the
            // API actually returned.
            Assert.True(DateTime.UtcNow < deadline, $"{path} did not show the expected rows within 30 s: {json}");
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Starts an external tool with StandIns.Root as its working directory. That is why relative
    /// script paths such as stubs/flows/… resolve. It returns the exit code together with stdout
    /// followed by stderr.
    /// </summary>
    public static async Task<(int Code, string Output)> RunAsync(string file, params string[] args)
    {
        using var process = Process.Start(new ProcessStartInfo(file, args)
        {
            RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = StandIns.Root,
        })!;
        // Both streams start draining before the wait. Otherwise a child that fills a pipe buffer
        // would block and never exit.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // If the tool is still running after 60 seconds, WaitForExitAsync throws
        // OperationCanceledException and the test fails.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await process.WaitForExitAsync(cts.Token);
        return (process.ExitCode, await output + await error);
    }
}

/// <summary>The log, traffic and report jobs through the program: syslog, traps, traffic, purge and reports.</summary>
[Collection("Program")]
public sealed class LogTrafficAndReportJobTests(LogTrafficAndReportProgram program) : IClassFixture<LogTrafficAndReportProgram>
{
    private HttpClient Client => program.Client;

    /// <summary>
    /// Counts the rows in the items array of a paged API response.
    /// </summary>
    private static int Items(JsonElement page) => page.GetProperty("items").GetArrayLength();

    [Fact]
    public async Task Syslog_lines_in_both_forms_are_stored_listed_filtered_summarised_and_exported()
    {
        var tag = Guid.NewGuid().ToString("N")[..8];
        using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            // One line in BSD form and one in IETF form, where the 1 after the priority is the
            // version. The priority encodes facility*8+severity: <13> is 1*8+5, the User facility
            // at Notice, and <11> is 1*8+3, User at Error.
            foreach (var line in new[]
            {
                $"<13>Dec 14 05:00:00 edge1 app[42]: bsd-{tag} link up",
                $"<11>1 2026-12-14T05:00:00Z edge1 app 42 ID7 - ietf-{tag} link down",
            })
            {
                var bytes = Encoding.UTF8.GetBytes(line);
                await udp.SendAsync(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, program.SyslogPort));
            }
        }

        // Waits for both lines, because the listener stores them asynchronously.
        var page = await program.PollAsync($"/api/v1/logs/syslog?search={tag}&pageSize=10", p => Items(p) == 2);
        var rows = page.GetProperty("items").EnumerateArray().ToList();
        var bsd = rows.Single(r => r.GetProperty("message").GetString()!.Contains($"bsd-{tag}"));
        var ietf = rows.Single(r => r.GetProperty("message").GetString()!.Contains($"ietf-{tag}"));
        Assert.Equal("Notice", bsd.GetProperty("severity").GetString());
        Assert.Equal("User", bsd.GetProperty("facility").GetString(), ignoreCase: true);
        Assert.Equal("edge1", bsd.GetProperty("hostname").GetString());
        Assert.Equal("Error", ietf.GetProperty("severity").GetString());
        Assert.All(rows, r => Assert.Equal(program.DeviceId, r.GetProperty("deviceId").GetInt32()));

        // Filters: by device, by the worst severity, by text.
        Assert.Equal(1, Items(await program.JsonAsync(await Client.GetAsync($"/api/v1/logs/syslog?search={tag}&maxSeverity=Error"))));
        // The maxSeverity=Error query above keeps only the IETF line, because Notice (5) is less
        // severe than Error (3). The device filter, by contrast, keeps both lines.
        Assert.Equal(2, Items(await program.JsonAsync(await Client.GetAsync($"/api/v1/logs/syslog?search={tag}&deviceId={program.DeviceId}"))));
        Assert.Equal(1, Items(await program.JsonAsync(await Client.GetAsync($"/api/v1/logs/syslog?search=ietf-{tag}"))));

        // A large count is used so this test's line is still among the recent rows even when other
        // tests have added lines for the same device.
        var recent = await program.JsonAsync(await Client.GetAsync($"/api/v1/logs/syslog/recent?deviceId={program.DeviceId}&count=500"));
        Assert.Contains(recent.EnumerateArray(), r => r.GetProperty("message").GetString()!.Contains(tag));
        Assert.True((await Client.GetAsync("/api/v1/logs/syslog/summary")).IsSuccessStatusCode);
        var sources = await program.JsonAsync(await Client.GetAsync("/api/v1/logs/syslog/top-sources"));
        Assert.Contains(sources.EnumerateArray(), s => s.GetProperty("sourceIp").GetString() == "127.0.0.1");
        // The export applies the same search filter as the list and returns CSV text.
        var csv = await Client.GetStringAsync($"/api/v1/logs/syslog/export?search={tag}");
        Assert.Contains($"bsd-{tag}", csv);
        Assert.Contains($"ietf-{tag}", csv);
    }

    [Fact]
    public async Task The_syslog_export_keeps_the_instance_filter()
    {
        var tag = Guid.NewGuid().ToString("N")[..8];
        // The row is inserted straight into the database, so only the export's filtering is under
        // test here.
        await AddSyslogAsync(new SyslogEntry { ReceivedUtc = DateTime.UtcNow, SourceIp = "127.0.0.1", DeviceId = program.DeviceId, Message = $"instance-{tag}" });
        var instanceId = (await program.JsonAsync(await Client.GetAsync($"/api/v1/devices/{program.DeviceId}"))).GetProperty("instanceId").GetInt32();
        Assert.Contains(tag, await Client.GetStringAsync($"/api/v1/logs/syslog/export?search={tag}&instanceId={instanceId}"));
        // instanceId + 1 is a different instance id, so the same search must come back without the
        // row.
        Assert.DoesNotContain(tag, await Client.GetStringAsync($"/api/v1/logs/syslog/export?search={tag}&instanceId={instanceId + 1}"));
    }

    [Fact]
    public async Task A_v2c_trap_a_v1_trap_and_an_answered_inform_are_stored_and_a_trap_rule_fires()
    {
        // The rule matches only the warmStart notification OID from SNMPv2-MIB. ReloadRulesAsync
        // makes the alert engine pick the rule up before any trap is sent.
        using (var scope = program.Services.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<IRepository<AlertRule>>().AddAsync(new AlertRule
            {
                Name = "traps coldStart... warmStart", Scope = AlertRuleScope.Device, DeviceId = program.DeviceId,
                ConditionType = AlertConditionType.TrapReceived, TrapOid = "1.3.6.1.6.3.1.1.5.2", Severity = AlertSeverity.Major,
            });
            await scope.ServiceProvider.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
            await scope.ServiceProvider.GetRequiredService<IAlertEngine>().ReloadRulesAsync();
        }
        var target = $"127.0.0.1:{program.TrapPort}";
        // The empty argument is the uptime, which snmptrap fills in itself. The last argument is
        // the trap OID.
        var warm = await LogTrafficAndReportProgram.RunAsync("snmptrap", "-v", "2c", "-c", "public", target, "", "1.3.6.1.6.3.1.1.5.2");
        Assert.True(warm.Code == 0, warm.Output);
        var v2 = await LogTrafficAndReportProgram.RunAsync("snmptrap", "-v", "2c", "-c", "public", target, "", "1.3.6.1.6.3.1.1.5.3");
        Assert.True(v2.Code == 0, v2.Output);
        // In v1 form the arguments are the enterprise OID, the agent address, generic trap 6
        // (enterprise-specific), specific trap 17 and an empty uptime.
        var v1 = await LogTrafficAndReportProgram.RunAsync("snmptrap", "-v", "1", "-c", "public", target, "1.3.6.1.4.1.8072", "127.0.0.1", "6", "17", "");
        Assert.True(v1.Code == 0, v1.Output);
        // snmpinform waits for an acknowledgement, with a 5-second timeout and 2 retries. An exit
        // code of 0 therefore shows the listener answered the inform.
        var inform = await LogTrafficAndReportProgram.RunAsync("snmpinform", "-v", "2c", "-c", "public", "-t", "5", "-r", "2", target, "", "1.3.6.1.6.3.1.1.5.4");
        Assert.True(inform.Code == 0, inform.Output);

        // Polls until all four kinds of row are present: a v1 trap with a numeric specificTrap, an
        // inform, a linkDown trap, and a warmStart trap linked to an alert.
        var page = await program.PollAsync($"/api/v1/logs/traps?deviceId={program.DeviceId}&pageSize=100", p =>
        {
            var rows = p.GetProperty("items").EnumerateArray().ToList();
            return rows.Any(r => r.GetProperty("version").GetString() == "V1" && r.GetProperty("specificTrap").ValueKind == JsonValueKind.Number)
                && rows.Any(r => r.GetProperty("isInform").GetBoolean())
                && rows.Any(r => r.GetProperty("trapOid").GetString() == "1.3.6.1.6.3.1.1.5.3")
                && rows.Any(r => r.GetProperty("trapOid").GetString() == "1.3.6.1.6.3.1.1.5.2" && r.GetProperty("alertId").ValueKind == JsonValueKind.Number);
        });
        // The linkDown trap has no alert, because the rule matches on the trap OID only.
        Assert.Contains(page.GetProperty("items").EnumerateArray(), r => r.GetProperty("trapOid").GetString() == "1.3.6.1.6.3.1.1.5.3"
            && r.GetProperty("alertId").ValueKind == JsonValueKind.Null);
    }

    [Fact]
    public async Task An_sflow_datagram_is_stored_for_the_flow_source_and_aggregated()
    {
        StandIns.Start("flows");
        var sflow = await LogTrafficAndReportProgram.RunAsync("python3", "stubs/flows/sflow-send.py", program.SFlowPort.ToString());
        Assert.True(sflow.Code == 0, sflow.Output);

        // The port filter picks out the records from the script's datagram among other flow rows
        // in the database.
        var query = $"deviceId={program.DeviceId}&port=40001";
        var page = await program.PollAsync($"/api/v1/flow?{query}", p => p.GetProperty("items").EnumerateArray()
            .Any(r => r.GetProperty("protocol").GetString() == "SFlowV5"));
        var record = page.GetProperty("items").EnumerateArray().First(r => r.GetProperty("protocol").GetString() == "SFlowV5");
        Assert.Equal(80, record.GetProperty("destinationPort").GetInt32());
        Assert.Equal(512, record.GetProperty("samplingRate").GetInt32());

        // The top-talkers, top-conversation and trend queries must each return something for the
        // same filtered records.
        Assert.NotEmpty((await program.JsonAsync(await Client.GetAsync($"/api/v1/flow/top-talkers?{query}"))).EnumerateArray());
        Assert.NotEmpty((await program.JsonAsync(await Client.GetAsync($"/api/v1/flow/top?field=Conversation&{query}"))).EnumerateArray());
        var trend = await program.JsonAsync(await Client.GetAsync($"/api/v1/flow/trend?bucketSeconds=60&{query}"));
        Assert.NotEmpty(trend.GetProperty("points").EnumerateArray());
    }

    [Fact]
    public async Task Netflow_v5_v9_and_ipfix_exports_from_softflowd_are_stored_for_the_flow_source()
    {
        StandIns.Start("flows");
        // A unique temporary capture file. The finally block deletes it even when building or
        // sending fails.
        var pcap = Path.Combine(Path.GetTempPath(), $"flows-{Guid.NewGuid():N}.pcap");
        try
        {
            var made = await LogTrafficAndReportProgram.RunAsync("python3", "stubs/flows/make-pcap.py", pcap);
            Assert.True(made.Code == 0, made.Output);
            // NetFlow v5 and v9 both go to the NetFlow port; version 10 (IPFIX) goes to the IPFIX
            // port.
            foreach (var (version, port) in new[] { ("5", program.NetFlowPort), ("9", program.NetFlowPort), ("10", program.IpfixPort) })
            {
                // softflowd -r replays the capture offline and exports the flows to the collector
                // given by -n.
                var sent = await LogTrafficAndReportProgram.RunAsync("softflowd", "-r", pcap, "-n", $"127.0.0.1:{port}", "-v", version);
                Assert.True(sent.Code == 0, sent.Output);
            }
        }
        finally
        {
            File.Delete(pcap);
        }

        // Polls until at least one record of each of the three export protocols is stored for the
        // device on port 40003.
        var page = await program.PollAsync($"/api/v1/flow?deviceId={program.DeviceId}&port=40003&pageSize=100", p =>
        {
            var protocols = p.GetProperty("items").EnumerateArray().Select(r => r.GetProperty("protocol").GetString()).ToHashSet();
            return protocols.IsSupersetOf(["NetFlowV5", "NetFlowV9", "IpfixV10"]);
        });
        // When destinationPort is 53, the test compares 53 to 53; otherwise it compares 53 to
        // sourcePort. So every row must have port 53 on one side or the other.
        Assert.All(page.GetProperty("items").EnumerateArray(), r => Assert.Equal(53, r.GetProperty("destinationPort").GetInt32() == 53
            ? 53 : r.GetProperty("sourcePort").GetInt32()));
    }

    [Fact]
    public async Task The_purge_preview_counts_old_syslog_rows_and_the_purge_removes_them()
    {
        using var scope = program.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<NetMonDbContext>();
        // A row 400 days old, which is past the 365-day age passed to the purge below.
        db.SyslogEntries.Add(new SyslogEntry
        {
            ReceivedUtc = DateTime.UtcNow.AddDays(-400), SourceIp = "127.0.0.1", Message = "purge old line",
            Severity = SyslogSeverity.Informational, Facility = SyslogFacility.User,
        });
        await db.SaveChangesAsync();

        var purge = scope.ServiceProvider.GetRequiredService<IRecordPurgeService>();
        var preview = await purge.CountAsync(PurgeScope.Syslog, TimeSpan.FromDays(365));
        // The check is at least 1, because other tests share this database and may have left old
        // rows too.
        Assert.True(preview.Matching >= 1);
        var purged = await purge.PurgeAsync(PurgeScope.Syslog, TimeSpan.FromDays(365));
        Assert.True(purged.IsSuccess, purged.Error);
        // The purge removes exactly as many rows as the preview counted.
        Assert.Equal(preview.Matching, purged.Value);
        Assert.Equal(0, (await purge.CountAsync(PurgeScope.Syslog, TimeSpan.FromDays(365))).Matching);
    }

    [Fact]
    public async Task A_report_is_refused_without_a_name_created_edited_run_in_each_format_downloaded_and_deleted()
    {
        // A name made only of whitespace is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest,
            (await Client.PostAsJsonAsync("/api/v1/reports", new { name = " ", type = "DeviceInventory", format = "Csv" })).StatusCode);
        var created = await Client.PostAsJsonAsync("/api/v1/reports", new { name = "reports inventory", type = "DeviceInventory", format = "Csv" });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = (await program.JsonAsync(created)).GetProperty("id").GetInt32();
        var edited = await program.JsonAsync(await Client.PutAsJsonAsync($"/api/v1/reports/{id}",
            new { name = "reports inventory (edited)", type = "DeviceInventory", format = "Csv" }));
        Assert.Equal("reports inventory (edited)", edited.GetProperty("name").GetString());

        // With no format given, the run uses the report's own Csv format. The response already
        // shows Completed along with a download URL.
        var run = await program.JsonAsync(await Client.PostAsync($"/api/v1/reports/{id}/run", null));
        Assert.Equal("Completed", run.GetProperty("status").GetString());
        var csv = await Client.GetStringAsync(run.GetProperty("downloadUrl").GetString());
        Assert.Contains("reports-loopback", csv);
        // A marker each format's output must contain, compared case-insensitively: the device name
        // in the text formats, an html tag, and the PDF header.
        foreach (var (format, marker) in new[] { ("Json", "reports-loopback"), ("Html", "<html"), ("Text", "reports-loopback"), ("Pdf", "%PDF") })
        {
            var other = await program.JsonAsync(await Client.PostAsync($"/api/v1/reports/{id}/run?format={format}", null));
            Assert.Equal(format, other.GetProperty("format").GetString());
            var bytes = await Client.GetByteArrayAsync(other.GetProperty("downloadUrl").GetString());
            Assert.Contains(marker, Encoding.UTF8.GetString(bytes), StringComparison.OrdinalIgnoreCase);
        }

        Assert.Equal(HttpStatusCode.NoContent, (await Client.DeleteAsync($"/api/v1/reports/{id}")).StatusCode);
        // Once deleted, the report is gone from the API too.
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync($"/api/v1/reports/{id}")).StatusCode);
    }

    [Fact]
    public async Task A_monthly_report_takes_a_day_from_1_to_28_as_the_reports_page_does()
    {
        var day31 = await Client.PostAsJsonAsync("/api/v1/reports", new
        {
            name = "reports day 31", type = "DeviceInventory", format = "Csv", schedule = "Monthly", scheduleTime = "06:00:00", scheduleDay = 31,
        });
        Assert.Equal(HttpStatusCode.BadRequest, day31.StatusCode);
        Assert.Contains("Limited to 28 so the report runs in every month", await day31.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_syslog_summary_counts_only_the_sources_and_severities_of_its_range()
    {
        // Midnight, 30 days ago (UTC). The first row is 10 minutes after it and the second 2 hours
        // after; the run's range below is one hour, so only the first row falls inside it.
        var from = DateTime.UtcNow.Date.AddDays(-30);
        await AddSyslogAsync(new SyslogEntry { ReceivedUtc = from.AddMinutes(10), SourceIp = "127.0.0.21", Message = "in the range" },
            new SyslogEntry { ReceivedUtc = from.AddHours(2), SourceIp = "127.0.0.22", Message = "after the range" });
        var id = (await program.JsonAsync(await Client.PostAsJsonAsync("/api/v1/reports",
            new { name = "reports syslog summary", type = "SyslogSummary", format = "Csv" }))).GetProperty("id").GetInt32();

        var run = await program.JsonAsync(await Client.PostAsync(
            $"/api/v1/reports/{id}/run?from={from:O}&to={from.AddHours(1):O}", null));
        var csv = await Client.GetStringAsync(run.GetProperty("downloadUrl").GetString());
        // An exact CSV row for the in-range source.
        Assert.Contains("127.0.0.21,,1,0,1,0,0", csv);
        Assert.DoesNotContain("127.0.0.22", csv);
    }

    /// <summary>Stores syslog rows as received, each an Error from the User facility.</summary>
    private async Task AddSyslogAsync(params SyslogEntry[] entries)
    {
        using var scope = program.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<NetMonDbContext>();
        foreach (var entry in entries) (entry.Severity, entry.Facility) = (SyslogSeverity.Error, SyslogFacility.User);
        db.SyslogEntries.AddRange(entries);
        await db.SaveChangesAsync();
    }
}
