/*
 * Integration tests that drive the syslog parser and the UDP syslog and flow listeners, wired
 * through AddNetMonInfrastructure, against the test database. ListenerHost builds the service
 * provider, seeds a flow source and a second device, picks free loopback ports, runs outside
 * programs (logger, softflowd, python3) and polls until a port is bound or rows appear.
 * ListenerAlertEngine replaces the alert engine with a proxy that marks matching syslog entries
 * and records their ids in a static queue that the syslog test reads. The parser tests need no
 * network and check each envelope and vendor form against fixed input.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Infrastructure;
using NetMon.Infrastructure.Flow;
using NetMon.Infrastructure.Listeners;
using NetMon.Infrastructure.Syslog;

namespace NetMon.Tests.Infrastructure;

/// <summary>
/// Stands in for the Services layer's alert engine: it raises alert 4242
/// for every syslog message that contains "full", as AlertEngine does for a matching rule, and
/// notes the entry ids it saw.
/// </summary>
public class ListenerAlertEngine : DispatchProxy
{
    /// <summary>
    /// Static because DispatchProxy.Create builds the instance and the test holds only an
    /// IAlertEngine; every proxy in the run adds to this one queue.
    /// </summary>
    public static readonly ConcurrentQueue<long> Evaluated = new();

    /// <summary>
    /// Every call on the proxied interface arrives here and gets a completed Task back, whatever
    /// the method; only EvaluateSyslogAsync with a SyslogEntry argument has any effect.
    /// </summary>
    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        if (method!.Name == nameof(IAlertEngine.EvaluateSyslogAsync) && args![0] is SyslogEntry entry)
        {
            Evaluated.Enqueue(entry.Id);
            // Setting AlertId on the entry passed in is how the stored row ends up carrying 4242
            // in the syslog test.
            if (entry.Message.Contains("full")) entry.AlertId = 4242;
        }
        return Task.CompletedTask;
    }
}

/// <summary>
/// The listeners as AddNetMonInfrastructure's caller would build them, on free loopback ports,
/// with the parser, the decoder and a stand-in alert engine.
/// </summary>
internal static class ListenerHost
{
    public static ServiceProvider Build(TestDatabase database, Dictionary<string, string?> settings)
    {
        // The test database's connection string is written into the settings before
        // AddNetMonInfrastructure reads the configuration.
        settings["ConnectionStrings:NetMon"] = database.ConnectionString;
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddLogging();
        services.AddNetMonInfrastructure(configuration);
        // Registered after AddNetMonInfrastructure, so resolving a single IAlertEngine returns
        // this proxy, as the last registration wins in Microsoft dependency injection.
        services.AddSingleton(DispatchProxy.Create<IAlertEngine, ListenerAlertEngine>());
        services.AddSingleton<ISyslogParser, SyslogParser>();
        services.AddSingleton<IFlowDecoder, FlowDecoder>();
        // The listeners are plain singletons, so each test starts and stops them by hand.
        services.AddSingleton<SyslogListener>();
        services.AddSingleton<FlowListener>();
        return services.BuildServiceProvider();
    }

    /// <summary>127.0.0.1 is a flow source with interface ifIndex 3; 127.0.0.2 is a device that is not.</summary>
    public static async Task<(int Device, int Interface)> AddDevicesAsync(TestDatabase database)
    {
        await using var db = database.NewContext();
        var instance = new MonitoringInstance { Name = "lab" };
        var source = new Device { Name = "edge", IpAddress = "127.0.0.1", Instance = instance, IsFlowSourceEnabled = true };
        var iface = new NetworkInterface { Device = source, IfIndex = 3, Name = "ether3" };
        db.AddRange(instance, source, iface, new Device { Name = "quiet", IpAddress = "127.0.0.2", Instance = instance });
        await db.SaveChangesAsync();
        return (source.Id, iface.Id);
    }

    public static int FreePort()
    {
        // Port 0 lets the system pick a free port, and disposing the client on return releases it
        // for a listener to bind.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
    }

    /// <summary>
    /// Waits until something has bound udp <paramref name="port"/>. It looks at the system's list of
    /// UDP listeners rather than trying to bind the port itself, which could take it away from the
    /// listener that is starting.
    /// </summary>
    public static async Task WaitBoundAsync(int port)
    {
        // 300 tries 100 ms apart, about 30 seconds before the TimeoutException.
        for (var i = 0; i < 300; i++)
        {
            if (System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(e => e.Port == port))
            {
                return;
            }
            await Task.Delay(100);
        }
        throw new TimeoutException($"nothing bound udp port {port}");
    }

    public static async Task<T> WaitForAsync<T>(TestDatabase database, Func<NetMon.Infrastructure.Data.NetMonDbContext, Task<T>> read, Func<T, bool> done)
    {
        // Each try reads through a new context so earlier results are not reused; after the try
        // with i == 100 (101 reads, about 10 seconds) the last value is returned even when done is
        // false, leaving the caller's assertions to report what was found.
        for (var i = 0; ; i++)
        {
            await using var db = database.NewContext();
            var value = await read(db);
            if (done(value) || i == 100) return value;
            await Task.Delay(100);
        }
    }

    public static void Run(string file, params string[] arguments)
    {
        // Standard error is read asynchronously while standard output is drained, so neither pipe
        // can fill up and stall the child before it exits.
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        // The child gets 30 seconds; a non-zero exit code fails with the captured error output in
        // the message.
        Assert.True(process.WaitForExit(30_000), $"{file} did not finish");
        Assert.True(process.ExitCode == 0, $"{file} failed: {error.Result}");
    }
}

public class ListenerSyslogParserTests
{
    /// <summary>
    /// A fixed receive time in March 2024; stamps without a year take theirs from here.
    /// </summary>
    private static readonly DateTime Received = new(2024, 3, 1, 12, 0, 0, DateTimeKind.Utc);
    private readonly SyslogParser _parser = new();

    private static DateTime Utc(int year, int month, int day, int hour, int minute, int second, int ms = 0) =>
        new(year, month, day, hour, minute, second, ms, DateTimeKind.Utc);

    [Fact]
    public void Rfc3164_and_rfc5424_envelopes()
    {
        // PRI 187 = local7 (23) x 8 + error (3); the year is the receive time's.
        var bsd = _parser.Parse("<187>Feb 29 23:59:58 core-sw sshd[4242]: Failed password for root\n", "10.0.0.1", Received);
        Assert.Equal((SyslogFormat.Rfc3164, SyslogFacility.Local7, SyslogSeverity.Error, 187), (bsd.Format, bsd.Facility, bsd.Severity, bsd.Priority));
        Assert.Equal(("core-sw", "sshd", "4242", "Failed password for root"), (bsd.Hostname, bsd.AppName, bsd.ProcessId, bsd.Message));
        // Feb 29 is valid because the year comes from Received, 2024.
        Assert.Equal((Utc(2024, 2, 29, 23, 59, 58), Received, "10.0.0.1"), (bsd.DeviceTimestampUtc, bsd.ReceivedUtc, bsd.SourceIp));
        Assert.Equal("<187>Feb 29 23:59:58 core-sw sshd[4242]: Failed password for root\n", bsd.RawMessage);
        // A December stamp received in March is last year's; no host name before the tag.
        var december = _parser.Parse("<13>Dec 31 23:00:00 cron: tick", "10.0.0.1", Received);
        // PRI 13 is user (1) x 8 + notice (5).
        Assert.Equal((Utc(2023, 12, 31, 23, 0, 0), null, "cron", "tick"), (december.DeviceTimestampUtc, december.Hostname, december.AppName, december.Message));

        // RFC 5424: structured data (with an escaped bracket) is skipped, the BOM dropped, the offset applied.
        var ietf = _parser.Parse("<165>1 2024-03-01T12:30:00.5+01:00 web01 nginx 77 ID47 [origin@32473 ip=\"10.0.0.9\" note=\"a\\]b\"][x@1 a=\"b\"] \uFEFFupstream timed out",
            "10.0.0.1", Received);
        // PRI 165 is local4 (20) x 8 + notice (5).
        Assert.Equal((SyslogFormat.Rfc5424, SyslogFacility.Local4, SyslogSeverity.Notice), (ietf.Format, ietf.Facility, ietf.Severity));
        Assert.Equal(("web01", "nginx", "77", "ID47", "upstream timed out"), (ietf.Hostname, ietf.AppName, ietf.ProcessId, ietf.MessageId, ietf.Message));
        // 12:30:00.5 at +01:00 is 11:30:00.500 UTC.
        Assert.Equal(Utc(2024, 3, 1, 11, 30, 0, 500), ietf.DeviceTimestampUtc);
        var nil = _parser.Parse("<14>1 - - - - - -", "10.0.0.1", Received);
        // Every header field is the nil value "-", the last one standing for empty structured
        // data, which leaves an empty message.
        Assert.Equal((SyslogFormat.Rfc5424, null, null, null, ""), (nil.Format, nil.DeviceTimestampUtc, nil.Hostname, nil.AppName, nil.Message));

        // Without a PRI, or with nothing recognisable after it: Unknown, user.notice for the former.
        var unknown = _parser.Parse("just some text", "10.0.0.1", Received);
        // 13 is user (1) x 8 + notice (5), the priority given to text without a PRI.
        Assert.Equal((SyslogFormat.Unknown, 13, "just some text", "just some text"), (unknown.Format, unknown.Priority, unknown.Message, unknown.RawMessage));
        var bare = _parser.Parse("<11>hello there", "10.0.0.1", Received);
        // PRI 11 is user (1) x 8 + error (3); nothing after it parses as a header, so the whole
        // text is the message.
        Assert.Equal((SyslogFormat.Unknown, SyslogSeverity.Error, "hello there"), (bare.Format, bare.Severity, bare.Message));
    }

    [Fact]
    public void Cisco_and_routeros_vendor_forms()
    {
        var cisco = _parser.Parse("<189>123: core-rtr: *Mar  1 00:01:23.456 UTC: %LINK-3-UPDOWN: Interface GigabitEthernet0/1, changed state to down",
            "10.0.0.1", Received);
        // PRI 189 is local7 (23) x 8 + notice (5); the 123 before the host name is the sequence
        // number.
        Assert.Equal((SyslogFormat.CiscoIos, 123L, "core-rtr", SyslogSeverity.Notice), (cisco.Format, cisco.SequenceNumber, cisco.Hostname, cisco.Severity));
        Assert.Equal(("LINK-3-UPDOWN", "LINK", "GigabitEthernet0/1"), (cisco.Mnemonic, cisco.Category, cisco.InterfaceName));
        // The leading * and the UTC stamp still yield 2024-03-01 00:01:23.456, the year taken from
        // Received.
        Assert.Equal(("Interface GigabitEthernet0/1, changed state to down", Utc(2024, 3, 1, 0, 1, 23, 456)), (cisco.Message, cisco.DeviceTimestampUtc));

        // Relayed behind an RFC 3164 header; a stamp in another zone leaves the header's time.
        var relayed = _parser.Parse("<187>Mar  1 00:01:24 10.0.0.9 124: Mar  1 01:01:24 CET: %LINEPROTO-5-UPDOWN: Line protocol on Interface Vlan10, changed state to up",
            "10.0.0.9", Received);
        Assert.Equal((SyslogFormat.CiscoIos, 124L, "10.0.0.9", "LINEPROTO-5-UPDOWN", "Vlan10"), (relayed.Format, relayed.SequenceNumber, relayed.Hostname, relayed.Mnemonic, relayed.InterfaceName));
        // Severity comes from PRI 187 (error) although the mnemonic holds 5, and the CET stamp is
        // not used, so the RFC 3164 header's 00:01:24 stands.
        Assert.Equal((SyslogSeverity.Error, Utc(2024, 3, 1, 0, 1, 24)), (relayed.Severity, relayed.DeviceTimestampUtc));
        // Without a PRI the tag's severity counts.
        var noPri = _parser.Parse("%SYS-5-CONFIG_I: Configured from console by vty0", "10.0.0.9", Received);
        // The 5 in SYS-5-CONFIG_I is notice.
        Assert.Equal((SyslogFormat.CiscoIos, SyslogSeverity.Notice, "SYS-5-CONFIG_I"), (noPri.Format, noPri.Severity, noPri.Mnemonic));

        var ros = _parser.Parse("<30>Mar  1 11:00:00 MikroTik interface,info ether1 link down", "10.0.0.2", Received);
        // PRI 30 is daemon (3) x 8 + info (6); the topic list gives the category, its first topic,
        // and ether1 at the start of the message is taken as the interface.
        Assert.Equal((SyslogFormat.RouterOs, "MikroTik", "interface,info", "interface", "ether1", "ether1 link down"),
            (ros.Format, ros.Hostname, ros.Topics, ros.Category, ros.InterfaceName, ros.Message));
        var rosBare = _parser.Parse("<28>system,error,critical login failure for user admin", "10.0.0.2", Received);
        // PRI 28 is daemon (3) x 8 + warning (4), which outranks the error and critical topics; no
        // interface name is found.
        Assert.Equal((SyslogFormat.RouterOs, "system", SyslogSeverity.Warning, null), (rosBare.Format, rosBare.Category, rosBare.Severity, rosBare.InterfaceName));
        var rosIetf = _parser.Parse("<30>1 2024-03-01T11:00:00Z MikroTik - - - [meta topics=\"dhcp,info\"] lease assigned", "10.0.0.2", Received);
        // Topics can also come from the meta structured data of an RFC 5424 message.
        Assert.Equal((SyslogFormat.RouterOs, "dhcp,info", "lease assigned"), (rosIetf.Format, rosIetf.Topics, rosIetf.Message));
    }
}

public class ListenerSyslogTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    [Fact]
    public async Task A_logger_line_is_stored_for_its_device_tagged_with_its_alert_and_announced()
    {
        var port = ListenerHost.FreePort();
        await using var services = ListenerHost.Build(database, new()
        {
            ["Listeners:Syslog:UdpPort"] = port.ToString(),
            ["Listeners:Syslog:BindAddress"] = "127.0.0.1",
        });
        var (deviceId, _) = await ListenerHost.AddDevicesAsync(database);
        var published = new ConcurrentQueue<SyslogReceivedEvent>();
        // Events published while the test runs are collected for the final check.
        using var subscription = services.GetRequiredService<IEventBus>().Subscribe<SyslogReceivedEvent>(published.Enqueue);

        var listener = services.GetRequiredService<SyslogListener>();
        await listener.StartAsync(CancellationToken.None);
        try
        {
            // logger sends one datagram, so it must not go out before the listener has bound the
            // port.
            await ListenerHost.WaitBoundAsync(port);
            ListenerHost.Run("logger", "-d", "-n", "127.0.0.1", "-P", port.ToString(), "--rfc5424", "-t", "netmon-test",
                "-p", "local7.warning", "disk /var is 95% full");
            // Polls until a stored row carries an alert id, the state every assertion below relies
            // on.
            var entries = await ListenerHost.WaitForAsync(database,
                db => db.SyslogEntries.AsNoTracking().ToListAsync(), rows => rows.Any(e => e.AlertId is not null));

            var entry = Assert.Single(entries);
            Assert.Equal((SyslogFormat.Rfc5424, SyslogFacility.Local7, SyslogSeverity.Warning, "netmon-test", "disk /var is 95% full"),
                (entry.Format, entry.Facility, entry.Severity, entry.AppName, entry.Message));
            Assert.Equal(("127.0.0.1", deviceId, "edge", 4242L), (entry.SourceIp, entry.DeviceId, entry.DeviceName, entry.AlertId));
            // The alert engine saw the stored row.
            Assert.Contains(entry.Id, ListenerAlertEngine.Evaluated);
            var announced = Assert.Single(published);
            // Exactly one event, carrying the stored row's id.
            Assert.Equal((entry.Id, deviceId, SyslogSeverity.Warning), (announced.EntryId, announced.DeviceId, announced.Severity));
        }
        finally
        {
            await listener.StopAsync(CancellationToken.None);
        }
    }
}

public class ListenerFlowTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    [Fact]
    public async Task Softflowd_exports_and_an_sflow_sample_are_stored_for_the_flow_source_only()
    {
        // stub is a directory holding the make-pcap.py and sflow-send.py scripts used below.
        var stub = StandIns.Start("flows");
        var (netflow, ipfix, sflow) = (ListenerHost.FreePort(), ListenerHost.FreePort(), ListenerHost.FreePort());
        await using var services = ListenerHost.Build(database, new()
        {
            ["Listeners:Flow:NetFlowPort"] = netflow.ToString(),
            ["Listeners:Flow:IpfixPort"] = ipfix.ToString(),
            ["Listeners:Flow:SFlowPort"] = sflow.ToString(),
            ["Listeners:Flow:BindAddress"] = "127.0.0.1",
        });
        var (deviceId, interfaceId) = await ListenerHost.AddDevicesAsync(database);
        var work = Directory.CreateTempSubdirectory("netmon-flows-").FullName;
        var pcap = Path.Combine(work, "conversations.pcap");
        // Writes the capture that softflowd replays for each export below.
        ListenerHost.Run("python3", Path.Combine(stub, "make-pcap.py"), pcap);

        var listener = services.GetRequiredService<FlowListener>();
        await listener.StartAsync(CancellationToken.None);
        try
        {
            // All three ports must be bound before anything is sent.
            foreach (var port in new[] { netflow, ipfix, sflow }) await ListenerHost.WaitBoundAsync(port);
            // First from a device that is not a flow source: the queue keeps order, so it has been
            // handled once the later datagrams are stored.
            ListenerHost.Run("python3", Path.Combine(stub, "sflow-send.py"), sflow.ToString(), "127.0.0.2");
            // Versions 5 and 9 go to the NetFlow port, version 10 (IPFIX) to the IPFIX port.
            foreach (var (version, port) in new[] { ("5", netflow), ("9", netflow), ("10", ipfix) })
            {
                // -r implies no control socket; a -c after it would open one that softflowd then
                // may block on. -p keeps it from removing the system's pid file on exit.
                ListenerHost.Run("softflowd", "-a", "-d", "-r", pcap, "-n", $"127.0.0.1:{port}", "-v", version,
                    "-p", Path.Combine(work, "softflowd.pid"));
            }
            ListenerHost.Run("python3", Path.Combine(stub, "sflow-send.py"), sflow.ToString());

            var rows = await ListenerHost.WaitForAsync(database, db => db.FlowRecords.AsNoTracking().ToListAsync(), r => r.Count >= 19);
            Assert.Equal(19, rows.Count);
            Assert.All(rows, r => Assert.Equal(("127.0.0.1", deviceId), (r.ExporterIp, r.DeviceId)));

            // Each softflowd export holds the pcap's six one-way flows.
            var start = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            foreach (var protocol in new[] { FlowProtocol.NetFlowV5, FlowProtocol.NetFlowV9, FlowProtocol.IpfixV10 })
            {
                var flows = rows.Where(r => r.Protocol == protocol).ToList();
                Assert.Equal(6, flows.Count);
                // In each export the six flows add up to 1676 bytes in 12 packets.
                Assert.Equal((1676L, 12L), (flows.Sum(f => f.Bytes), flows.Sum(f => f.Packets)));
                var web = Assert.Single(flows, f => f.SourcePort == 40001);
                Assert.Equal(("127.0.0.1", "127.0.0.1", 80, 6, "tcp", 300L, 5L, 1), (web.SourceIp, web.DestinationIp, web.DestinationPort,
                    web.IpProtocol, web.ApplicationName, web.Bytes, web.Packets, web.SamplingRate));
                Assert.InRange(web.FlowStartUtc, start.AddSeconds(-1), start.AddSeconds(1));
                // Compared to three decimal places.
                Assert.Equal(0.7, web.DurationSeconds, 3);
                Assert.Equal(0x1B, web.TcpFlags); // FIN, SYN, PSH, ACK
                // The UDP flow to port 53 with 68 bytes appears once per export.
                Assert.Single(flows, f => f.DestinationPort == 53 && f.IpProtocol == 17 && f.Bytes == 68);
            }

            var sampled = Assert.Single(rows, r => r.Protocol == FlowProtocol.SFlowV5);
            // Bytes and Packets are the single sampled packet's 62 and 1, not scaled by the
            // sampling rate of 512.
            Assert.Equal((40001, 80, 6, 2, 62L, 1L, 512, 10), (sampled.SourcePort, sampled.DestinationPort, sampled.IpProtocol,
                sampled.TcpFlags, sampled.Bytes, sampled.Packets, sampled.SamplingRate, sampled.VlanId));
            // Input ifIndex 3 maps to edge's seeded interface; output ifIndex 7 has no interface
            // row, so its id stays null.
            Assert.Equal((FlowDirection.Ingress, 3, interfaceId, 7, (int?)null, 0x10),
                (sampled.Direction, sampled.InputIfIndex, sampled.InputInterfaceId, sampled.OutputIfIndex, sampled.OutputInterfaceId, sampled.TypeOfService));
        }
        finally
        {
            // Stops the listener and removes the temp directory with the capture and pid file,
            // also when an assertion has failed.
            await listener.StopAsync(CancellationToken.None);
            Directory.Delete(work, recursive: true);
        }
    }
}
