/*
 * Covers WiresharkIntegration and CaptureAnalyzer against the installed tools.
 * WiresharkCaptureFixture runs once per analyzer class: it detects the tools, binds three loopback
 * UDP sockets, starts dumpcap filtered on the server port and limited to six packets, and waits
 * for dumpcap's "Capturing on" line. It then sends datagrams alternately from the two clients
 * every 50 ms until dumpcap exits or 15 s pass. The analyzer tests then read that one capture for
 * totals, filters, paging, export, per-packet decoding and filter validation, and use NoWireshark
 * for missing tools. The integration tests check detection caching, interface listing and update
 * and open behaviour.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.ValueObjects;
using NetMon.Infrastructure.Wireshark;

namespace NetMon.Tests.Infrastructure;

/// <summary>
/// Takes one capture for the analyzer tests with the real dumpcap on lo: six UDP datagrams to
/// 127.0.0.1, sent in turn from two client sockets, so each client has three whatever moment
/// the capture starts.
/// </summary>
public sealed class WiresharkCaptureFixture : IAsyncLifetime
{
    /// <summary>
    /// Also passed to dumpcap as its -c limit, so dumpcap exits on its own after exactly this many
    /// packets.
    /// </summary>
    public const int PacketCount = 6;
    public static readonly byte[] Payload = Encoding.ASCII.GetBytes("netmon-test");

    public WiresharkIntegration Wireshark { get; } = new(NullLogger<WiresharkIntegration>.Instance);
    public CaptureAnalyzer Analyzer { get; }
    /// <summary>
    /// A unique temp directory per fixture instance. It holds the capture and the exports and is
    /// removed in DisposeAsync.
    /// </summary>
    public string Directory { get; } = Path.Combine(Path.GetTempPath(), "netmon-wireshark-" + Guid.NewGuid().ToString("n"));
    public string CapturePath => Path.Combine(Directory, "udp.pcapng");
    public int ServerPort { get; private set; }
    public int ClientAPort { get; private set; }
    public int ClientBPort { get; private set; }

    /// <summary>
    /// The analyzer shares this WiresharkIntegration, so it works from the same detection.
    /// </summary>
    public WiresharkCaptureFixture() => Analyzer = new CaptureAnalyzer(Wireshark);

    public async Task InitializeAsync()
    {
        System.IO.Directory.CreateDirectory(Directory);
        var installation = await Wireshark.DetectAsync();
        // Capturing needs dumpcap with capture rights. Without them the fixture fails with the
        // detection's status message.
        Assert.True(installation.CanCapture, installation.StatusMessage);

        // All three sockets bind port 0 and read back the chosen ports. The capture filter uses
        // ServerPort, so unrelated loopback traffic is excluded.
        using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var clientA = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var clientB = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        ServerPort = ((IPEndPoint)server.Client.LocalEndPoint!).Port;
        ClientAPort = ((IPEndPoint)clientA.Client.LocalEndPoint!).Port;
        ClientBPort = ((IPEndPoint)clientB.Client.LocalEndPoint!).Port;

        // ArgumentList passes each argument as-is, so the filter "udp port N" reaches dumpcap as
        // one argument without shell quoting.
        var info = new ProcessStartInfo(installation.DumpcapPath!) { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var argument in new[] { "-i", "lo", "-f", $"udp port {ServerPort}", "-c", PacketCount.ToString(), "-w", CapturePath, "-q" })
        {
            info.ArgumentList.Add(argument);
        }

        using var dumpcap = new Process { StartInfo = info };
        // RunContinuationsAsynchronously keeps the awaiting code from running on the stderr
        // callback thread that completes the task.
        var capturing = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var errors = new StringBuilder();
        dumpcap.ErrorDataReceived += (_, e) =>
        {
            // The lock is needed because ErrorDataReceived runs on another thread while the final
            // assertion reads the same builder.
            lock (errors) errors.AppendLine(e.Data);
            // Sending waits for this line so that packets go out once capture has begun. Earlier
            // datagrams would simply be missed.
            if (e.Data?.Contains("Capturing on", StringComparison.Ordinal) == true) capturing.TrySetResult();
        };
        dumpcap.Start();
        dumpcap.BeginErrorReadLine();
        dumpcap.BeginOutputReadLine();
        // Throws TimeoutException if dumpcap never reports capturing within 15 s.
        await capturing.Task.WaitAsync(TimeSpan.FromSeconds(15));

        var target = new IPEndPoint(IPAddress.Loopback, ServerPort);
        var deadline = DateTime.UtcNow.AddSeconds(15);
        // Even i sends from client A and odd i from client B. Any six consecutive captured packets
        // therefore split three and three: if capture begins at i = 3, it holds B, A, B, A, B, A.
        for (var i = 0; !dumpcap.HasExited && DateTime.UtcNow < deadline; i++)
        {
            await (i % 2 == 0 ? clientA : clientB).SendAsync(Payload, target);
            await Task.Delay(50);
        }

        // Reached only after the 15 s deadline. The exit-code assertion then reports dumpcap's
        // collected stderr.
        if (!dumpcap.HasExited) dumpcap.Kill();
        await dumpcap.WaitForExitAsync();
        lock (errors) Assert.True(dumpcap.ExitCode == 0, errors.ToString());
    }

    public Task DisposeAsync()
    {
        System.IO.Directory.Delete(Directory, recursive: true);
        return Task.CompletedTask;
    }
}

public class WiresharkIntegrationTests
{
    private readonly WiresharkIntegration _wireshark = new(NullLogger<WiresharkIntegration>.Instance);

    [Fact]
    public async Task Detection_finds_the_tools_and_libpcap_and_is_cached_until_forced()
    {
        // Current is null until the first DetectAsync.
        Assert.Null(_wireshark.Current);
        var installation = await _wireshark.DetectAsync();

        Assert.True(installation.IsInstalled);
        Assert.EndsWith("/tshark", installation.TsharkPath);
        Assert.EndsWith("/dumpcap", installation.DumpcapPath);
        Assert.EndsWith("/capinfos", installation.CapinfosPath);
        Assert.EndsWith("/editcap", installation.EditcapPath);
        Assert.Matches(@"^\d+\.\d+\.\d+$", installation.Version);
        Assert.Equal("libpcap", installation.CaptureDriverName);
        // The tests run as root, which may capture.
        Assert.Equal(NetMon.Core.Domain.Enums.CaptureToolingState.Ready, installation.State);
        Assert.True(installation.CanCapture && installation.CanAnalyze);

        // The same instance comes back until force is true, which runs detection again and returns
        // a new object.
        Assert.Same(installation, _wireshark.Current);
        Assert.Same(installation, await _wireshark.DetectAsync(force: false));
        Assert.NotSame(installation, await _wireshark.DetectAsync(force: true));
    }

    [Fact]
    public async Task The_loopback_interface_is_listed_with_its_address_state_and_link_type()
    {
        var interfaces = await _wireshark.ListInterfacesAsync();

        var loopback = Assert.Single(interfaces, i => i.Id == "lo");
        Assert.True(loopback.IsLoopback);
        Assert.True(loopback.IsUp);
        Assert.Contains("127.0.0.1", loopback.Addresses);
        // The loopback interface is reported with link type EN10MB.
        Assert.Equal("EN10MB", loopback.LinkType);
    }

    [Fact]
    public async Task Updates_point_at_the_package_manager_and_the_gui_needs_a_file_and_a_wireshark_binary()
    {
        // No update is available, Error explains why, and the installed version is taken from the
        // cached detection.
        var update = await _wireshark.CheckForUpdateAsync();
        Assert.False(update.UpdateAvailable);
        Assert.NotNull(update.Error);
        Assert.Equal(_wireshark.Current!.Version, update.InstalledVersion);

        var start = await _wireshark.StartUpdateAsync();
        Assert.True(start.IsFailure);
        Assert.Contains("package manager", start.Error);

        // A missing capture file is NotFound before the Wireshark GUI binary is considered.
        var missing = await _wireshark.OpenInWiresharkAsync("/nonexistent/capture.pcapng");
        Assert.Equal(ResultErrorKind.NotFound, missing.ErrorKind);

        // Only when no GUI binary was detected: an existing file then yields PreconditionFailed
        // instead of launching anything.
        if (_wireshark.Current.WiresharkPath is null)
        {
            var file = Path.GetTempFileName();
            try
            {
                var open = await _wireshark.OpenInWiresharkAsync(file, "udp");
                Assert.Equal(ResultErrorKind.PreconditionFailed, open.ErrorKind);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}

/// <summary>
/// The class fixture is created once, so every test here reads the same capture.
/// </summary>
public class WiresharkCaptureAnalyzerTests(WiresharkCaptureFixture capture) : IClassFixture<WiresharkCaptureFixture>
{
    private readonly CaptureAnalyzer _analyzer = capture.Analyzer;

    /// <summary>Ethernet 14 + IPv4 20 + UDP 8 bytes of headers on each frame.</summary>
    private static readonly int FrameLength = 42 + WiresharkCaptureFixture.Payload.Length;

    [Fact]
    public async Task A_capture_is_analysed_into_totals_protocols_talkers_conversations_and_ports()
    {
        // Value unwraps the Result, and the test fails if the analysis failed.
        var analysis = (await _analyzer.AnalyzeAsync(capture.CapturePath)).Value;

        Assert.Equal(WiresharkCaptureFixture.PacketCount, analysis.PacketCount);
        // Each frame is 42 header bytes plus the 11-byte payload, 53 bytes in all, so six frames
        // total 318 bytes.
        Assert.Equal((long)WiresharkCaptureFixture.PacketCount * FrameLength, analysis.TotalBytes);
        Assert.NotNull(analysis.FirstPacketUtc);
        Assert.True(analysis.LastPacketUtc > analysis.FirstPacketUtc);
        // The timestamps must be recent UTC times, which rules out local-time or epoch mistakes.
        Assert.InRange(analysis.FirstPacketUtc!.Value, DateTime.UtcNow.AddMinutes(-10), DateTime.UtcNow);

        var udp = Assert.Single(analysis.Protocols, p => p.Protocol == "udp");
        Assert.Equal(WiresharkCaptureFixture.PacketCount, udp.Packets);
        Assert.Equal(100, udp.PercentPackets);

        var talker = Assert.Single(analysis.TopTalkers);
        Assert.Equal("127.0.0.1", talker.Address);
        Assert.Equal(WiresharkCaptureFixture.PacketCount, talker.PacketsSent);

        // One conversation per client port, each with three packets and the server port on one
        // side.
        Assert.Equal(2, analysis.Conversations.Count);
        Assert.All(analysis.Conversations, c =>
        {
            Assert.Equal("UDP", c.Protocol);
            Assert.Equal(3, c.Packets);
            Assert.Contains(capture.ServerPort, new[] { c.SourcePort, c.DestinationPort });
        });

        // Record equality checks port, protocol, packet and byte counts together. The service name
        // is copied from the actual result, so any naming passes.
        Assert.Equal(new CaptureServicePort(capture.ServerPort, "UDP", analysis.TopPorts[0].ServiceName, WiresharkCaptureFixture.PacketCount, (long)WiresharkCaptureFixture.PacketCount * FrameLength), analysis.TopPorts[0]);
        // An unfiltered analysis adds no notes, while a filtered one must add a note naming its
        // filter.
        Assert.Empty(analysis.Notes);
    }

    [Fact]
    public async Task A_display_filter_narrows_the_analysis_the_packet_list_and_the_export()
    {
        // Matches only client A's datagrams: three packets, 159 bytes.
        var filter = $"udp.srcport == {capture.ClientAPort}";

        var analysis = (await _analyzer.AnalyzeAsync(capture.CapturePath, filter)).Value;
        Assert.Equal(3, analysis.PacketCount);
        Assert.Equal(3L * FrameLength, analysis.TotalBytes);
        Assert.Equal(3, Assert.Single(analysis.Protocols, p => p.Protocol == "udp").Packets);
        Assert.Equal(3, Assert.Single(analysis.Conversations).Packets);
        Assert.Contains(analysis.Notes, n => n.Contains(filter));

        var packets = (await _analyzer.ListPacketsAsync(capture.CapturePath, filter, 0, 100)).Value;
        Assert.Equal(3, packets.Count);
        Assert.All(packets, p =>
        {
            Assert.Equal("UDP", p.Protocol);
            Assert.Equal("127.0.0.1", p.Source);
            Assert.Equal(FrameLength, p.Length);
            Assert.Contains(capture.ClientAPort.ToString(), p.Info);
            Assert.NotNull(p.TimestampUtc);
        });

        // Without a filter, skip and take page over every packet.
        var page = (await _analyzer.ListPacketsAsync(capture.CapturePath, null!, 1, 2)).Value;
        Assert.Equal(new long[] { 2, 3 }, page.Select(p => p.Number));
        // Relative time is measured from the first packet, so the second packet's is positive.
        Assert.True(page[0].RelativeTimeSeconds > 0);

        // The destination extension picks the output format, which is checked by the file's first
        // four bytes. Each export must hold only the three filtered packets.
        foreach (var (extension, magic) in new[] { (".pcapng", "0a0d0d0a"), (".pcap", "d4c3b2a1") })
        {
            var destination = Path.Combine(capture.Directory, "export" + extension);
            var exported = await _analyzer.ExportFilteredAsync(capture.CapturePath, filter, destination);
            Assert.Equal(destination, exported.Value);
            Assert.Equal(magic, Convert.ToHexStringLower(File.ReadAllBytes(destination)[..4]));
            Assert.Equal(3, (await _analyzer.AnalyzeAsync(destination)).Value.PacketCount);
        }
    }

    [Fact]
    public async Task One_packet_is_decoded_into_its_tree_hex_dump_and_layers()
    {
        // Frame 2 counts from 1, matching the numbering of ListPacketsAsync.
        var packet = (await _analyzer.GetPacketAsync(capture.CapturePath, 2)).Value;

        Assert.Equal(2, packet.Number);
        Assert.StartsWith("Frame 2:", packet.ProtocolTreeText);
        Assert.Contains("User Datagram Protocol", packet.ProtocolTreeText);
        Assert.StartsWith("0000  ", packet.HexDump);
        Assert.Contains("netmon", packet.HexDump);
        // Layers lists the dissected protocols from outermost to innermost.
        Assert.Equal(["eth", "ethertype", "ip", "udp", "data"], packet.Layers);

        // A number past the six captured frames is NotFound, not an empty packet.
        var beyond = await _analyzer.GetPacketAsync(capture.CapturePath, 99);
        Assert.Equal(ResultErrorKind.NotFound, beyond.ErrorKind);
    }

    [Fact]
    public async Task A_bad_display_filter_is_rejected_with_tsharks_message_everywhere_it_is_used()
    {
        Assert.True((await _analyzer.ValidateDisplayFilterAsync("udp.port == 53 && ip.addr == 127.0.0.1")).IsSuccess);
        // An empty filter is valid and means no filtering.
        Assert.True((await _analyzer.ValidateDisplayFilterAsync("")).IsSuccess);

        var invalid = await _analyzer.ValidateDisplayFilterAsync("netmon.nosuchfield == 1");
        Assert.Equal(ResultErrorKind.Validation, invalid.ErrorKind);
        // tshark's own words, without its "tshark: " prefix or the running-as-root warning.
        Assert.Contains("netmon.nosuchfield", invalid.Error);
        Assert.DoesNotContain("tshark:", invalid.Error);
        Assert.DoesNotContain("dangerous", invalid.Error);

        // The same incomplete filter must fail in listing, analysis and export, and the failed
        // export must leave no file behind.
        var listed = await _analyzer.ListPacketsAsync(capture.CapturePath, "udp.port ==", 0, 10);
        Assert.True(listed.IsFailure);
        Assert.Contains("filter", listed.Error);
        Assert.True((await _analyzer.AnalyzeAsync(capture.CapturePath, "udp.port ==")).IsFailure);

        var destination = Path.Combine(capture.Directory, "rejected.pcapng");
        Assert.True((await _analyzer.ExportFilteredAsync(capture.CapturePath, "udp.port ==", destination)).IsFailure);
        Assert.False(File.Exists(destination));
    }

    [Fact]
    public async Task Without_tshark_every_operation_is_a_precondition_failure_and_a_missing_file_is_not_found()
    {
        // NoWireshark reports a NotFound installation, so each operation must stop with
        // PreconditionFailed before reading the capture.
        var missingTools = new CaptureAnalyzer(new NoWireshark());
        Assert.Equal(ResultErrorKind.PreconditionFailed, (await missingTools.ValidateDisplayFilterAsync("udp")).ErrorKind);
        Assert.Equal(ResultErrorKind.PreconditionFailed, (await missingTools.AnalyzeAsync(capture.CapturePath)).ErrorKind);
        Assert.Equal(ResultErrorKind.PreconditionFailed, (await missingTools.ListPacketsAsync(capture.CapturePath, "udp", 0, 10)).ErrorKind);

        // With the real tools, a missing input file is NotFound.
        Assert.Equal(ResultErrorKind.NotFound, (await _analyzer.AnalyzeAsync(Path.Combine(capture.Directory, "none.pcapng"))).ErrorKind);
    }

    /// <summary>
    /// Only Current and DetectAsync answer. The other members throw NotSupportedException, so the
    /// tests using it pass only if the analyzer never calls them.
    /// </summary>
    private sealed class NoWireshark : IWiresharkIntegration
    {
        private readonly WiresharkInstallation _none = WiresharkInstallation.NotFound("No Wireshark tools were found.");
        public WiresharkInstallation? Current => _none;
        public Task<WiresharkInstallation> DetectAsync(bool force = false, CancellationToken ct = default) => Task.FromResult(_none);
        public Task<WiresharkUpdateInfo> CheckForUpdateAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task<Result> OpenInWiresharkAsync(string capturePath, string? displayFilter = null, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<Result<string>> StartUpdateAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<CaptureInterface>> ListInterfacesAsync(CancellationToken ct = default) => throw new NotSupportedException();
    }
}
