/*
 * Integration tests that drive SnmpClient and TrapListener against the SNMP agents that
 * StandIns.Start("snmp") brings up on loopback. SnmpStandIn holds one baseline v2c target and
 * builds v3 targets from it with record with-copies, so each test changes only the fields it
 * checks. The community tests cover GET, GETBULK and GETNEXT walks, table walks, SET, timeouts and
 * cancellation. The v3 tests cover every configured auth and privacy pair and report-driven
 * failures, and the vendor tests read OIDs from the snmpsim devices on port 1161. The trap test
 * builds the infrastructure service graph on a per-class PostgreSQL database, sends traps with the
 * command-line tools, then polls both the database and the event bus.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Core.Domain.ValueObjects;
using NetMon.Infrastructure;
using NetMon.Infrastructure.Listeners;
using NetMon.Infrastructure.Snmp;

namespace NetMon.Tests.Infrastructure;

/// <summary>
/// The SNMP client against the stand-ins of stubs/snmp: Debian snmpd on 127.0.0.1:161 (community
/// public, read-write community netmon-rw, v3 users of snmpd.conf) and snmpsim on 127.0.0.1:1161
/// (community = device file).
/// </summary>
internal static class SnmpStandIn
{
    /// <summary>
    /// Baseline target: 1500 ms per attempt with one retry. Tests derive their variants with
    /// with-expressions, which copy the record, so this shared instance keeps its values across
    /// tests.
    /// </summary>
    public static readonly SnmpTarget Agent = new() { Host = "127.0.0.1", Community = "public", TimeoutMs = 1500, Retries = 1 };

    /// <summary>
    /// The security level follows the privacy protocol. For example, ("netmonauth", Sha256, None)
    /// gives AuthNoPriv with a null privacy passphrase, and any other privacy gives AuthPriv with
    /// the shared privacy passphrase. Community is cleared because v3 authenticates by user.
    /// Callers override AuthPassphrase or SecurityName with with-copies to provoke report PDUs.
    /// </summary>
    public static SnmpTarget V3(string user, SnmpAuthProtocol auth, SnmpPrivacyProtocol privacy, string authPassphrase = "netmon-auth-pass") => Agent with
    {
        Version = SnmpVersion.V3,
        Community = null,
        SecurityName = user,
        SecurityLevel = privacy == SnmpPrivacyProtocol.None ? SnmpSecurityLevel.AuthNoPriv : SnmpSecurityLevel.AuthPriv,
        AuthProtocol = auth,
        AuthPassphrase = authPassphrase,
        PrivacyProtocol = privacy,
        PrivacyPassphrase = privacy == SnmpPrivacyProtocol.None ? null : "netmon-priv-pass",
    };

    /// <summary>
    /// Ensures the agents are running before a client is handed out. Each test class calls this
    /// from a field initializer, so every test instance starts with the agents up.
    /// </summary>
    public static SnmpClient Start()
    {
        StandIns.Start("snmp");
        return new SnmpClient();
    }
}

public class SnmpCommunityTests
{
    private readonly SnmpClient _client = SnmpStandIn.Start();

    [Fact]
    public async Task Get_walk_table_and_set_over_v2c_and_v1()
    {
        // Find looks a varbind up by OID. The next assertion passes a leading dot, so Find also
        // has to match the same instance written as ".1.3…".
        var probe = await _client.ProbeAsync(SnmpStandIn.Agent);
        Assert.True(probe.Success, probe.Error);
        Assert.Equal("netmon-snmpd", probe.Find("1.3.6.1.2.1.1.5.0")?.AsString());
        Assert.StartsWith("1.3.6.1.4.1.8072.", probe.Find(".1.3.6.1.2.1.1.2.0")?.AsString());
        // The decoded Value keeps the wire type: the time-ticks varbind comes back as ulong, and
        // an octet string stays a byte[] that AsString turns into text.
        Assert.IsType<ulong>(probe.Find("1.3.6.1.2.1.1.3.0")?.Value);
        Assert.IsType<byte[]>(probe.Find("1.3.6.1.2.1.1.1.0")?.Value);

        // v2c reports a missing instance as an exception marker; v1 fails the request with noSuchName.
        Assert.Equal(SnmpDataType.NoSuchObject, (await _client.GetOneAsync(SnmpStandIn.Agent, "1.3.6.1.2.1.1.99.0")).Type);
        // Same agent and community, but v1. The GET that v2c answers with a NoSuchObject varbind
        // fails here as a whole response with ErrorKind NoSuchObject.
        var v1 = SnmpStandIn.Agent with { Version = SnmpVersion.V1 };
        Assert.Equal(SnmpErrorKind.NoSuchObject, (await _client.GetAsync(v1, ["1.3.6.1.2.1.1.99.0"])).ErrorKind);

        // GETBULK (v2c) and GETNEXT (v1) walks see the same subtree, in order, and stop at its end.
        var bulk = await _client.WalkAsync(SnmpStandIn.Agent, "1.3.6.1.2.1.1");
        var next = await _client.WalkAsync(v1, "1.3.6.1.2.1.1");
        Assert.True(bulk.Success && next.Success);
        // Comparing the two OID sequences element by element proves that GETBULK and GETNEXT
        // return the same order and stop at the same subtree boundary. The count check keeps two
        // empty walks from passing.
        Assert.True(bulk.VarBinds.Count > 8);
        Assert.Equal(bulk.VarBinds.Select(v => v.Oid), next.VarBinds.Select(v => v.Oid));
        Assert.All(bulk.VarBinds, v => Assert.StartsWith("1.3.6.1.2.1.1.", v.Oid));

        // ifTable: rows keyed by the index after each column, cells under the caller's column OIDs.
        var table = await _client.WalkTableAsync(SnmpStandIn.Agent, ["1.3.6.1.2.1.2.2.1.2", "1.3.6.1.2.1.2.2.1.10"]);
        Assert.Equal("lo", table.Get("1", "1.3.6.1.2.1.2.2.1.2")?.AsString());
        Assert.Equal(SnmpDataType.Counter32, table.Get("1", "1.3.6.1.2.1.2.2.1.10")?.Type);

        // SET needs the write community; the read community is refused by the agent.
        var contact = $"ops-{Guid.NewGuid():N}@netmon.test";
        // The agent does answer the read community, with an error status. That surfaces as
        // AgentError, not Timeout.
        var refused = await _client.SetAsync(SnmpStandIn.Agent, [new SnmpVarBind("1.3.6.1.2.1.1.4.0", SnmpDataType.OctetString, "x")]);
        Assert.Equal(SnmpErrorKind.AgentError, refused.ErrorKind);
        var set = await _client.SetAsync(SnmpStandIn.Agent with { Community = "netmon-rw" },
            [new SnmpVarBind("1.3.6.1.2.1.1.4.0", SnmpDataType.OctetString, contact)]);
        Assert.True(set.Success, set.Error);
        Assert.Equal(contact, (await _client.GetOneAsync(SnmpStandIn.Agent, "1.3.6.1.2.1.1.4.0")).AsString());
    }

    [Fact]
    public async Task An_unused_community_times_out_after_its_retries_and_cancellation_is_reported()
    {
        // No agent view answers this community, so every attempt waits out its timeout. 300 ms ×
        // (1 + 1 retry) gives about 600 ms, hence the 550 ms lower bound with slack for timers and
        // the generous 3000 ms upper bound.
        var target = SnmpStandIn.Agent with { Community = "not-configured", TimeoutMs = 300, Retries = 1 };
        var watch = Stopwatch.StartNew();
        var response = await _client.GetAsync(target, ["1.3.6.1.2.1.1.5.0"]);
        Assert.Equal((false, SnmpErrorKind.Timeout), (response.Success, response.ErrorKind));
        Assert.InRange(watch.ElapsedMilliseconds, 550, 3000);
        // A table walk against a silent target yields an empty table (RowCount 0) instead of
        // throwing.
        Assert.Equal(0, (await _client.WalkTableAsync(target, ["1.3.6.1.2.1.2.2.1.2"])).RowCount);

        // The token fires at 100 ms, well before the 5000 ms timeout. The result therefore has to
        // be Cancelled, not Timeout, and it is reported through ErrorKind rather than as an
        // exception.
        using var cancel = new CancellationTokenSource(100);
        var cancelled = await _client.GetAsync(target with { TimeoutMs = 5000 }, ["1.3.6.1.2.1.1.5.0"], cancel.Token);
        Assert.Equal(SnmpErrorKind.Cancelled, cancelled.ErrorKind);
    }
}

public class SnmpV3Tests
{
    private readonly SnmpClient _client = SnmpStandIn.Start();

    /// <summary>
    /// One row per v3 user, pairing the auth and privacy protocols that user is set up with. None
    /// of these targets carries an EngineId, so each GET has to learn the engine before it can
    /// read.
    /// </summary>
    [Theory]
    [InlineData("netmonv3", SnmpAuthProtocol.Sha1, SnmpPrivacyProtocol.Aes128)]
    [InlineData("netmonsha512", SnmpAuthProtocol.Sha512, SnmpPrivacyProtocol.Aes256)]
    [InlineData("netmonaes256", SnmpAuthProtocol.Sha1, SnmpPrivacyProtocol.Aes256)]
    [InlineData("netmonmd5", SnmpAuthProtocol.Md5, SnmpPrivacyProtocol.Des)]
    [InlineData("netmonauth", SnmpAuthProtocol.Sha256, SnmpPrivacyProtocol.None)]
    public async Task Each_protocol_pair_discovers_the_engine_and_reads(string user, SnmpAuthProtocol auth, SnmpPrivacyProtocol privacy)
    {
        var response = await _client.GetAsync(SnmpStandIn.V3(user, auth, privacy), ["1.3.6.1.2.1.1.5.0"]);
        Assert.True(response.Success, response.Error);
        Assert.Equal("netmon-snmpd", response.VarBinds.Single().AsString());
    }

    [Fact]
    public async Task AuthPriv_walks_tables_and_wrong_keys_are_authentication_failures()
    {
        var target = SnmpStandIn.V3("netmonv3", SnmpAuthProtocol.Sha1, SnmpPrivacyProtocol.Aes128);
        // The walk goes over AuthPriv. Its varbind count must equal the plain v2c walk of the same
        // subtree, so encryption must not cut the walk short.
        var walk = await _client.WalkAsync(target, "1.3.6.1.2.1.1");
        Assert.True(walk.Success, walk.Error);
        Assert.Equal((await _client.WalkAsync(SnmpStandIn.Agent, "1.3.6.1.2.1.1")).VarBinds.Count, walk.VarBinds.Count);
        var table = await _client.WalkTableAsync(target, ["1.3.6.1.2.1.2.2.1.2", "1.3.6.1.2.1.2.2.1.3"]);
        Assert.Equal("lo", table.Get("1", "1.3.6.1.2.1.2.2.1.2")?.AsString());
        Assert.Equal(24L, table.Get("1", "1.3.6.1.2.1.2.2.1.3")?.AsInt64()); // softwareLoopback

        // A wrong key is answered by a usmStatsWrongDigests report, an unknown user by usmStatsUnknownUserNames.
        var wrongKey = await _client.GetAsync(target with { AuthPassphrase = "not-the-passphrase" }, ["1.3.6.1.2.1.1.5.0"]);
        Assert.Equal((false, SnmpErrorKind.Authentication), (wrongKey.Success, wrongKey.ErrorKind));
        Assert.Contains("WrongDigests", wrongKey.Error);
        // An unknown security name is also classed as Authentication rather than Timeout or
        // AgentError.
        var unknownUser = await _client.GetAsync(target with { SecurityName = "nobody" }, ["1.3.6.1.2.1.1.5.0"]);
        Assert.Equal(SnmpErrorKind.Authentication, unknownUser.ErrorKind);

        // A configured engine id that is wrong is corrected from the agent's report.
        var fresh = await new SnmpClient().GetAsync(target with { EngineId = "80001f8880aabbccdd" }, ["1.3.6.1.2.1.1.5.0"]);
        Assert.True(fresh.Success, fresh.Error);
    }
}

public class SnmpVendorTreeTests
{
    private readonly SnmpClient _client = SnmpStandIn.Start();

    [Fact]
    public async Task Snmpsim_devices_answer_the_vendor_oids_the_collectors_read()
    {
        // snmpsim listens on 1161, and the community string picks which recorded device answers.
        var cisco = SnmpStandIn.Agent with { Port = 1161, Community = "cisco" };
        var probe = await _client.ProbeAsync(cisco);
        Assert.Equal("1.3.6.1.4.1.9.1.1208", probe.Find("1.3.6.1.2.1.1.2.0")?.AsString());
        var cpu = await _client.WalkTableAsync(cisco, ["1.3.6.1.4.1.9.9.109.1.1.1.1.6", "1.3.6.1.4.1.9.9.109.1.1.1.1.7"]);
        // AsDouble reads the integer cell of row "1" as 9.0.
        Assert.Equal(9.0, cpu.Get("1", "1.3.6.1.4.1.9.9.109.1.1.1.1.7")?.AsDouble());
        var lldp = await _client.WalkTableAsync(cisco, ["1.0.8802.1.1.2.1.4.1.1.5", "1.0.8802.1.1.2.1.4.1.1.9"]);
        // LLDP rows are keyed by a multi-part suffix, so one row index is the three components
        // "0.10.1", not a single number.
        Assert.Equal(["0.10.1"], lldp.Indexes);
        // AsMacAddress renders the six octets as colon-separated upper-case hex.
        Assert.Equal("00:11:22:33:AA:BB", lldp.Get("0.10.1", "1.0.8802.1.1.2.1.4.1.1.5")?.AsMacAddress());
        var cdp = await _client.GetOneAsync(cisco, "1.3.6.1.4.1.9.9.23.1.2.1.1.4.10.1");
        // RawBytes exposes the undecoded octets of the value, here four bytes that the assertion
        // compares one by one.
        Assert.Equal([127, 0, 0, 11], cdp.RawBytes);

        // The with-copy keeps port 1161 and only swaps the community, so the same simulator
        // answers as a different device.
        var mikrotik = cisco with { Community = "mikrotik" };
        var health = await _client.WalkTableAsync(mikrotik,
            ["1.3.6.1.4.1.14988.1.1.3.100.1.2", "1.3.6.1.4.1.14988.1.1.3.100.1.3", "1.3.6.1.4.1.14988.1.1.3.100.1.4"]);
        // Indexes lists the rows in walk order, so the three rows must arrive as "1", "2", "3".
        Assert.Equal(["1", "2", "3"], health.Indexes);
        Assert.Equal(("voltage", 241.0, 3L), (health.Get("3", "1.3.6.1.4.1.14988.1.1.3.100.1.2")?.AsString(),
            health.Get("3", "1.3.6.1.4.1.14988.1.1.3.100.1.3")?.AsDouble(), health.Get("3", "1.3.6.1.4.1.14988.1.1.3.100.1.4")?.AsInt64()));
        var queue = await _client.GetOneAsync(mikrotik, "1.3.6.1.4.1.14988.1.1.2.1.1.8.1");
        // The expected value is boxed as object so that the tuple compares against queue.Value,
        // which is typed object. The boxed ulong must equal the decoded Counter64.
        Assert.Equal((SnmpDataType.Counter64, (object)123456789UL), (queue.Type, queue.Value!));
        var neighbour = await _client.GetOneAsync(mikrotik, "1.3.6.1.4.1.14988.1.1.11.1.1.2.1");
        // AsString renders an IpAddress varbind in dotted form.
        Assert.Equal((SnmpDataType.IpAddress, "127.0.0.20"), (neighbour.Type, neighbour.AsString()));
    }
}

/// <summary>
/// Stands in for the Services layer's alert engine: like AlertEngine with a
/// TrapReceived rule for linkDown, it sets alert 4242 on linkDown traps, in memory only.
/// </summary>
public class SnmpTrapAlertEngine : DispatchProxy
{
    /// <summary>
    /// Every proxied call returns a completed Task. Only EvaluateTrapAsync called with a TrapEntry
    /// whose TrapOid equals LinkDown changes anything, setting AlertId to 4242 on the entry it was
    /// given. The test later reads AlertId back from the stored row.
    /// </summary>
    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        if (method!.Name == nameof(IAlertEngine.EvaluateTrapAsync) && args![0] is TrapEntry { TrapOid: SnmpTrapListenerTests.LinkDown } entry)
        {
            entry.AlertId = 4242;
        }
        return Task.CompletedTask;
    }
}

public class SnmpTrapListenerTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    public const string LinkDown = "1.3.6.1.6.3.1.1.5.3";

    [Fact]
    public async Task Traps_and_informs_are_answered_stored_for_their_device_evaluated_and_announced()
    {
        StandIns.Start("snmp");
        int port;
        // Binding port 0 lets the OS pick a free UDP port. The probe socket is disposed at the end
        // of the using statement so the listener can bind the same number.
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:NetMon"] = database.ConnectionString,
            ["Listeners:Traps:UdpPort"] = port.ToString(),
            ["Listeners:Traps:BindAddress"] = "127.0.0.1",
        }).Build();
        var collection = new ServiceCollection();
        collection.AddSingleton<IConfiguration>(configuration);
        collection.AddLogging();
        collection.AddNetMonInfrastructure(configuration);
        // This is registered after AddNetMonInfrastructure, and the container resolves the last
        // registration for a service type, so IAlertEngine resolves to this proxy.
        collection.AddSingleton(DispatchProxy.Create<IAlertEngine, SnmpTrapAlertEngine>());
        await using var services = collection.BuildServiceProvider();

        int deviceId;
        await using (var db = database.NewContext())
        {
            // The device's address is the loopback address the traps come from, so the listener
            // can match each trap's source to this device.
            var device = new Device { Name = "trap-source", IpAddress = "127.0.0.1", Instance = new MonitoringInstance { Name = "lab" } };
            db.Devices.Add(device);
            await db.SaveChangesAsync();
            deviceId = device.Id;
        }
        var published = new ConcurrentQueue<TrapReceivedEvent>();
        // The subscription is made before the listener starts, so no TrapReceivedEvent can be
        // published before the queue is listening.
        using var subscription = services.GetRequiredService<IEventBus>().Subscribe<TrapReceivedEvent>(published.Enqueue);

        // The listener is created from the container but started and stopped by hand, so the test
        // controls its lifetime and stops it in finally.
        var listener = ActivatorUtilities.CreateInstance<TrapListener>(services);
        await listener.StartAsync(CancellationToken.None);
        try
        {
            var at = $"127.0.0.1:{port}";
            // An empty uptime argument lets snmptrap fill in its own uptime, and "i 2" adds one
            // integer varbind that the test later finds in VarBindsJson.
            Run("snmptrap", "-v2c", "-c", "public", at, "", LinkDown, "1.3.6.1.2.1.2.2.1.1.2", "i", "2");
            // snmpinform exits 0 only when the listener answered with a Response PDU.
            Run("snmpinform", "-v2c", "-c", "public", "-t", "2", "-r", "1", at, "4242", "1.3.6.1.4.1.8072.2.3.0.1",
                "1.3.6.1.4.1.8072.2.3.2.1", "s", "inform payload");
            // The v1 arguments are enterprise, agent address, generic trap 6, specific trap 17 and
            // uptime 99.
            Run("snmptrap", "-v1", "-c", "legacy", at, "1.3.6.1.4.1.8072.2.3", "127.0.0.1", "6", "17", "99");
            // An explicit engine id is passed for the v3 noAuthNoPriv trap.
            Run("snmptrap", "-v3", "-l", "noAuthNoPriv", "-u", "trapper", "-e", "0x80001f88807f000001", at, "", "1.3.6.1.6.3.1.1.5.4");

            List<TrapEntry> entries = [];
            // Polls every 100 ms for up to 100 rounds (about 10 s), stopping once four rows exist,
            // because the listener stores traps asynchronously.
            for (var i = 0; i < 100 && entries.Count < 4; i++)
            {
                await Task.Delay(100);
                await using var db = database.NewContext();
                entries = await db.TrapEntries.AsNoTracking().OrderBy(e => e.Id).ToListAsync();
            }
            Assert.Equal(4, entries.Count);
            Assert.All(entries, e => Assert.Equal(("127.0.0.1", deviceId, "trap-source"), (e.SourceIp, e.DeviceId, e.DeviceName)));

            var trap = entries.Single(e => e.TrapOid == LinkDown);
            Assert.Equal((SnmpVersion.V2c, "public", false, AlertSeverity.Major), (trap.Version, trap.SecurityName, trap.IsInform, trap.MappedSeverity));
            // VarBindsJson is an array of objects with string oid and value properties. The
            // integer 2 is stored as the string "2".
            var varBind = JsonSerializer.Deserialize<JsonElement>(trap.VarBindsJson)[0];
            Assert.Equal(("1.3.6.1.2.1.2.2.1.1.2", "2"), (varBind.GetProperty("oid").GetString(), varBind.GetProperty("value").GetString()));
            Assert.Equal(4242L, trap.AlertId); // evaluated before it was stored

            var inform = entries.Single(e => e.IsInform);
            // 4242 here is the uptime argument given to snmpinform. AlertId stays null because the
            // proxy only sets it for LinkDown.
            Assert.Equal(("1.3.6.1.4.1.8072.2.3.0.1", 4242L, AlertSeverity.Info, null), (inform.TrapOid, inform.UptimeTicks, inform.MappedSeverity, inform.AlertId));
            Assert.Contains("inform payload", inform.Summary);

            // RFC 3584: enterprise-specific v1 traps become enterprise.0.specific.
            var v1 = entries.Single(e => e.Version == SnmpVersion.V1);
            // For example, enterprise 1.3.6.1.4.1.8072.2.3 with specific trap 17 maps to
            // 1.3.6.1.4.1.8072.2.3.0.17.
            Assert.Equal(("1.3.6.1.4.1.8072.2.3.0.17", "1.3.6.1.4.1.8072.2.3", 6, 17, 99L, "legacy"),
                (v1.TrapOid, v1.EnterpriseOid, v1.GenericTrap, v1.SpecificTrap, v1.UptimeTicks, v1.SecurityName));

            var v3 = entries.Single(e => e.Version == SnmpVersion.V3);
            Assert.Equal(("1.3.6.1.6.3.1.1.5.4", "trapper"), (v3.TrapOid, v3.SecurityName));

            // Each is announced after it was stored.
            for (var i = 0; i < 50 && published.Count < 4; i++) await Task.Delay(100);
            // Both id lists are sorted before comparing, so every stored entry must be published
            // exactly once, in any order.
            Assert.Equal(entries.Select(e => e.Id).Order(), published.Select(p => p.EntryId).Order());
        }
        finally
        {
            // Stopping in finally releases the UDP port and the listener's work even when an
            // assertion fails, before the class fixture drops the database.
            await listener.StopAsync(CancellationToken.None);
            listener.Dispose();
        }
    }

    /// <summary>
    /// stderr is read asynchronously while stdout is drained synchronously, so a full pipe on
    /// either stream cannot block the child. A non-zero exit or a run longer than 30 s fails the
    /// test, with stderr in the message.
    /// </summary>
    private static void Run(string file, params string[] arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(30_000), $"{file} did not finish");
        Assert.True(process.ExitCode == 0, $"{file} failed: {error.Result}");
    }
}
