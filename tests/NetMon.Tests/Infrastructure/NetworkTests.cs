using System.Net;
using System.Net.Sockets;
using System.Text;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Enums;
using NetMon.Core.Domain.ValueObjects;
using NetMon.Infrastructure.Network;
using NetMon.Infrastructure.Snmp;

namespace NetMon.Tests.Infrastructure;

public class NetworkPingServiceTests
{
    private readonly PingService _ping = new();

    [Fact]
    public async Task Ping_of_the_loopback_answers_every_echo()
    {
        // Three echoes 20 ms apart on the loopback should all come back, so Sent is 3 and loss is
        // 0.0, and every statistic must be filled in rather than left null.
        var probe = await _ping.ProbeAsync("127.0.0.1", new PingOptions { Count = 3, IntervalMs = 20, PayloadBytes = 56 });

        Assert.Equal((3, 0.0), (probe.Sent, probe.PacketLossPercent));
        Assert.All(probe.Replies, r => Assert.Equal("Success", r.Status));
        Assert.NotNull(probe.AvgRttMs);
        Assert.NotNull(probe.JitterMs);
        Assert.NotNull(probe.MeanDeviationMs);
        Assert.NotNull(probe.Ttl);

        var once = await _ping.PingOnceAsync("localhost");
        Assert.True(once.Success);

        // The reserved .invalid top-level domain never resolves, so this checks that a failed
        // lookup gives an unreachable result instead of an exception.
        var unknown = await _ping.ProbeAsync("no-such-host.invalid", PingOptions.Quick(200));
        Assert.False(unknown.IsReachable);
    }

    [Fact]
    public async Task Port_probe_tells_open_from_closed_and_reads_a_greeting()
    {
        using var greeting = Listen("SSH-2.0-NetMonTest\r\n", out var greetingPort);
        using var silent = Listen(null, out var silentPort);
        // Binding port 0 and stopping at once yields a port the OS just handed out that nobody
        // listens on, a closed port without hard-coding one.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();

        var results = await _ping.ProbePortsAsync("127.0.0.1", [greetingPort, silentPort, closedPort], 500);

        Assert.Equal([greetingPort, silentPort, closedPort], results.Select(r => r.Port));
        // The greeting goes out with a trailing CR LF and the expected banner lacks it, so the
        // probe trims the line ending.
        Assert.Equal((true, "SSH-2.0-NetMonTest"), (results[0].IsOpen, results[0].Banner));
        // The silent listener accepts but never writes, so the connection alone marks the port
        // open, and the banner stays null when nothing arrives.
        Assert.Equal((true, null), (results[1].IsOpen, results[1].Banner));
        Assert.False(results[2].IsOpen);
    }

    [Fact]
    public async Task Trace_route_to_the_loopback_ends_at_the_first_hop()
    {
        // The loopback answers at the first hop, so the trace must stop there instead of running
        // up to the limit of 5. With resolveNames set, the address is also looked up as localhost.
        var hops = await _ping.TraceRouteAsync("127.0.0.1", 5, 1000, resolveNames: true);

        var hop = Assert.Single(hops);
        Assert.Equal((1, "127.0.0.1", false), (hop.Hop, hop.Address, hop.TimedOut));
        Assert.Equal("localhost", hop.Hostname);
        Assert.NotNull(hop.RoundTripMs);
    }

    /// <summary>A loopback listener that accepts connections and sends <paramref name="greeting"/>, if any, to each.</summary>
    private static TcpListener Listen(string? greeting, out int port)
    {
        // Port 0 lets the OS choose a free port, which is read back from LocalEndpoint once Start
        // has bound it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The accept loop runs in the background until the caller's using disposes the listener.
        // The SocketException or ObjectDisposedException that follows is the loop's normal way
        // out, so it is swallowed.
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    if (greeting is not null) await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes(greeting));
                }
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
            }
        });
        return listener;
    }
}

public class NetworkInterfaceTableTests
{
    /// <summary>
    /// Column OIDs are these prefixes plus a column number, matching the keys of the fake agent
    /// below.
    /// </summary>
    private const string IfTable = "1.3.6.1.2.1.2.2.1";
    private const string IfXTable = "1.3.6.1.2.1.31.1.1.1";

    /// <summary>An agent with a loopback (no ifXTable row) and a 10 Gbit/s port whose 32-bit counter has wrapped.</summary>
    private static readonly FakeSnmpClient Agent = new(new()
    {
        [IfTable + ".2"] = [("1", Text("lo")), ("2", Text("eth0"))],
        [IfTable + ".3"] = [("1", Int(24)), ("2", Int(6))],
        [IfTable + ".4"] = [("1", Int(65536)), ("2", Int(1500))],
        [IfTable + ".5"] = [("1", Gauge(10_000_000)), ("2", Gauge(uint.MaxValue))],
        [IfTable + ".6"] = [("1", new SnmpVarBind("", SnmpDataType.OctetString, Array.Empty<byte>())),
            ("2", new SnmpVarBind("", SnmpDataType.OctetString, new byte[] { 0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E }))],
        [IfTable + ".7"] = [("1", Int(1)), ("2", Int(2))],
        [IfTable + ".8"] = [("1", Int(1)), ("2", Int(7))],
        [IfTable + ".10"] = [("1", Counter(100)), ("2", Counter(1234))],
        [IfTable + ".16"] = [("1", Counter(200)), ("2", Counter(5678))],
        [IfTable + ".14"] = [("1", Counter(0)), ("2", Counter(3))],
        [IfXTable + ".1"] = [("2", Text("Gi0/1"))],
        [IfXTable + ".6"] = [("2", Counter64(5_000_000_000))],
        [IfXTable + ".10"] = [("2", Counter64(6_000_000_000))],
        [IfXTable + ".15"] = [("2", Gauge(10_000))],
        [IfXTable + ".18"] = [("2", Text("uplink"))],
        ["1.3.6.1.2.1.10.7.2.1.3"] = [("2", Counter(5))],
        ["1.3.6.1.2.1.10.7.2.1.19"] = [("2", Int(3))],
        ["1.3.6.1.2.1.17.7.1.4.5.1.1"] = [("7", Gauge(20))],
        ["1.3.6.1.2.1.17.1.4.1.2"] = [("7", Int(2))],
    });

    [Fact]
    public async Task Interface_table_maps_status_prefers_64_bit_counters_and_reads_vlans_on_full_inventory()
    {
        var target = new SnmpTarget { Host = "127.0.0.1" };
        // The loopback has no extended-table row, so its speed, its counters and the false
        // HighCapacityCounters flag come from the 32-bit table, and its empty address maps to
        // null. eth0's 32-bit speed gauge is saturated, so its speed is the extended value times
        // one million: 10,000 × 1,000,000 = 10,000,000,000 bit/s.
        var full = await new InterfaceTableReader(Agent).ReadAsync(target, preferHighCapacity: true, fullInventory: true, default);

        Assert.Equal([1, 2], full.Select(i => i.IfIndex));
        var (lo, eth) = (full[0], full[1]);
        Assert.Equal(("lo", null, 10_000_000L, false, 100UL), (lo.Name, lo.PhysicalAddress, lo.SpeedBps, lo.HighCapacityCounters, lo.InOctets));
        Assert.Equal((InterfaceAdminStatus.Up, InterfaceOperStatus.Up), (lo.AdminStatus, lo.OperStatus));

        // The extended table's name wins, the 32-bit table's text becomes the description, and the
        // six address bytes become lower-case, colon-separated hex.
        Assert.Equal(("Gi0/1", "eth0", "uplink", "00:1a:2b:3c:4d:5e"), (eth.Name, eth.Description, eth.Alias, eth.PhysicalAddress));
        Assert.Equal((InterfaceAdminStatus.Down, InterfaceOperStatus.LowerLayerDown), (eth.AdminStatus, eth.OperStatus));
        Assert.Equal((10_000_000_000L, true, 5_000_000_000UL, 6_000_000_000UL), (eth.SpeedBps, eth.HighCapacityCounters, eth.InOctets, eth.OutOctets));
        // The CRC count 5 and duplex code 3 sit under index 2. VLAN 20 sits under bridge port 7,
        // which the port table maps to interface 2.
        Assert.Equal((DuplexMode.Full, 5UL, 3UL, 20), (eth.Duplex, eth.CrcErrors, eth.InErrors, eth.VlanId));

        // Without the 64-bit preference, eth0 falls back to its 32-bit count of 1234, and without
        // the full inventory VlanId stays null.
        var plain = await new InterfaceTableReader(Agent).ReadAsync(target, preferHighCapacity: false, fullInventory: false, default);
        Assert.Equal((false, 1234UL, (int?)null), (plain[1].HighCapacityCounters, plain[1].InOctets, plain[1].VlanId));
    }

    [Fact]
    public async Task Interface_table_of_the_snmpd_stand_in_has_its_loopback()
    {
        StandIns.Start("snmp");
        var target = new SnmpTarget { Host = "127.0.0.1", Community = "public" };

        // The real SnmpClient walks a live agent, so the loopback is picked by name and only
        // values that stay the same across runs are checked, plus a non-zero traffic count.
        var interfaces = await new InterfaceTableReader(new SnmpClient()).ReadAsync(target, preferHighCapacity: true, fullInventory: true, default);

        var lo = Assert.Single(interfaces, i => i.Name == "lo");
        Assert.Equal((24, InterfaceAdminStatus.Up, InterfaceOperStatus.Up, true), (lo.TypeCode, lo.AdminStatus, lo.OperStatus, lo.HighCapacityCounters));
        Assert.Equal((int?)65536, lo.Mtu);
        Assert.True(lo.InOctets > 0);
        Assert.Null(lo.PhysicalAddress);
    }

    private static SnmpVarBind Text(string value) => new("", SnmpDataType.OctetString, Encoding.UTF8.GetBytes(value));
    private static SnmpVarBind Int(long value) => new("", SnmpDataType.Integer, value);
    private static SnmpVarBind Gauge(ulong value) => new("", SnmpDataType.Gauge32, value);
    private static SnmpVarBind Counter(ulong value) => new("", SnmpDataType.Counter32, value);
    private static SnmpVarBind Counter64(ulong value) => new("", SnmpDataType.Counter64, value);

    /// <summary>Answers table walks from a fixed column to (index, value) map; nothing else is used by the reader.</summary>
    private sealed class FakeSnmpClient(Dictionary<string, (string Index, SnmpVarBind Value)[]> columns) : ISnmpClient
    {
        public Task<SnmpTable> WalkTableAsync(SnmpTarget target, IReadOnlyList<string> columnOids, CancellationToken ct = default)
        {
            var table = new SnmpTable();
            foreach (var column in columnOids)
            {
                foreach (var (index, value) in columns.GetValueOrDefault(column) ?? [])
                {
                    // The with expression gives each var bind its full OID, column plus row index,
                    // as a real walk returns it.
                    table.Add(column, index, value with { Oid = column + "." + index });
                }
            }
            return Task.FromResult(table);
        }

        /// <summary>
        /// Every other call throws, so a reader that strayed from table walks would fail these
        /// tests.
        /// </summary>
        public Task<SnmpResponse> GetAsync(SnmpTarget target, IReadOnlyList<string> oids, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<SnmpVarBind> GetOneAsync(SnmpTarget target, string oid, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<SnmpResponse> GetNextAsync(SnmpTarget target, IReadOnlyList<string> oids, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<SnmpResponse> GetBulkAsync(SnmpTarget target, IReadOnlyList<string> oids, int maxRepetitions, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<SnmpResponse> WalkAsync(SnmpTarget target, string rootOid, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<SnmpResponse> SetAsync(SnmpTarget target, IReadOnlyList<SnmpVarBind> varBinds, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<SnmpResponse> ProbeAsync(SnmpTarget target, CancellationToken ct = default) => throw new NotSupportedException();
    }
}
