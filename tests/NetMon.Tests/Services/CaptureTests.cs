/*
 * Integration tests for the packet capture service. A file-local host wires PacketCaptureService
 * and its hosted worker over a seeded TestDatabase, and a UDP sender and receiver make loopback
 * traffic on a port the capture filter selects. Run tests start real dumpcap captures on lo and
 * poll until the capture ends and its analysis is stored, then check the file, search, open and
 * delete paths; they return early, passing, when dumpcap cannot capture. Housekeeping tests insert
 * rows straight into the database to exercise retention, pinning, renaming and the worker's
 * closing of captures left Running. Polling helpers stop at a deadline and return the last state
 * read, so a timeout shows as a failed assertion on that state.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Core.Domain.ValueObjects;
using NetMon.Infrastructure.Data;
using NetMon.Infrastructure.Security;
using NetMon.Services.Capture;
using NetMon.Tests.Infrastructure;

namespace NetMon.Tests.Services;

/// <summary>
/// The capture service over a seeded test database with the real dumpcap on lo, and its worker.
/// Traffic is UDP to 127.0.0.1 on a port of the test's own, so the capture filter keeps it apart
/// from anything else on the loopback.
/// </summary>
file sealed class CaptureHost() : ServiceHost("capture")
{
    /// <summary>
    /// Resolved from the host's provider on each access; the singleton registration in StartAsync
    /// makes every access reach the same service instance.
    /// </summary>
    public IPacketCaptureService Captures => Services.GetRequiredService<IPacketCaptureService>();

    /// <summary>
    /// Picked out of all registered hosted services by type; Single throws if none or several
    /// match. Tests start and stop it by hand.
    /// </summary>
    public IHostedService Worker => Services.GetServices<IHostedService>().OfType<CaptureHostedService>().Single();

    /// <summary>
    /// The temporary directory is created before BuildAsync, so TempFile can write into it as soon
    /// as the host exists.
    /// </summary>
    public static async Task<CaptureHost> StartAsync(TestDatabase database)
    {
        var host = new CaptureHost();
        Directory.CreateDirectory(host.TempDirectory);
        await host.BuildAsync(database, "Capture-test-1!", services =>
        {
            // A singleton, so a capture started through one access to Captures is still listed by
            // GetActive on the next.
            services.AddSingleton<IPacketCaptureService, PacketCaptureService>();
            services.AddHostedService<CaptureHostedService>();
        });
        return host;
    }

    /// <summary>False when this host has no dumpcap that may capture; the capture tests then have nothing to run.</summary>
    public async Task<bool> CanCaptureAsync() =>
        (await Services.GetRequiredService<IWiresharkIntegration>().DetectAsync()).CanCapture;

    /// <summary>
    /// Writes the text to a named file in the host's temporary directory, replacing any file of
    /// that name, and returns the full path. Housekeeping tests use these files as capture files
    /// whose existence they check after retention.
    /// </summary>
    public string TempFile(string name, string content)
    {
        var path = Path.Combine(TempDirectory, name);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>Reads the capture until it has ended, sending a datagram to the port every 100 ms meanwhile.</summary>
    public async Task<PacketCapture> WaitForEndAsync(int captureId, UdpTraffic? traffic, TimeSpan within)
    {
        // The capture is read before the deadline is checked, so even a zero wait returns one
        // read. On timeout the still-active capture is returned and the caller's status assertion
        // fails. With a packet limit of 5, about five rounds (half a second) of sending reach the
        // limit.
        var deadline = DateTime.UtcNow + within;
        while (true)
        {
            // The null-forgiving operator assumes the capture row still exists; reading a deleted
            // id throws on the IsActive access.
            var capture = (await Captures.GetAsync(captureId))!;
            if (!capture.IsActive || DateTime.UtcNow > deadline) return capture;
            // With null traffic the loop only waits, for captures that end by themselves.
            if (traffic is not null) await traffic.SendAsync(1);
            await Task.Delay(100);
        }
    }

    /// <summary>Reads the capture until its automatic analysis is stored.</summary>
    public async Task<PacketCapture> WaitForAnalysisAsync(int captureId, TimeSpan within)
    {
        var deadline = DateTime.UtcNow + within;
        while (true)
        {
            var capture = (await Captures.GetAsync(captureId))!;
            // Done as soon as AnalyzedUtc is set; the status is not looked at here.
            if (capture.AnalyzedUtc is not null || DateTime.UtcNow > deadline) return capture;
            await Task.Delay(100);
        }
    }
}

/// <summary>A UDP receiver on a free loopback port and a sender to it.</summary>
file sealed class UdpTraffic : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS choose a free port, so each test gets its own port and a filter on it
    /// matches only this test's datagrams. The receiver is never read; its bound socket keeps the
    /// port taken for the test's lifetime.
    /// </summary>
    private readonly UdpClient _receiver = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly UdpClient _sender = new(new IPEndPoint(IPAddress.Loopback, 0));

    /// <summary>
    /// Known only after binding, so it is read back from the socket.
    /// </summary>
    public int Port => ((IPEndPoint)_receiver.Client.LocalEndPoint!).Port;

    /// <summary>
    /// Sends count identical ASCII datagrams one after another; each one is a single packet on lo,
    /// so sending 3 gives the capture a count of 3.
    /// </summary>
    public async Task SendAsync(int count)
    {
        var payload = Encoding.ASCII.GetBytes("netmon-capture-test");
        for (var i = 0; i < count; i++)
        {
            await _sender.SendAsync(payload, new IPEndPoint(IPAddress.Loopback, Port));
        }
    }

    /// <summary>
    /// Closes both sockets; the receiver's port is freed only here.
    /// </summary>
    public void Dispose()
    {
        _receiver.Dispose();
        _sender.Dispose();
    }
}

/// <summary>
/// The fixture database is shared by this class's tests, and each test builds its own host over it.
/// The first two tests delete the captures they create.
/// </summary>
public class CaptureRunTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    /// <summary>
    /// The packet limit of 5 is reached long before the sixty-second duration, because the wait
    /// loop sends a datagram every 100 ms, so the capture should end as Completed.
    /// </summary>
    [Fact]
    public async Task A_capture_with_a_packet_limit_finishes_by_itself_with_a_readable_analysed_file()
    {
        await using var host = await CaptureHost.StartAsync(database);
        // Returns with no assertions when dumpcap cannot capture, so the test passes on such
        // hosts.
        if (!await host.CanCaptureAsync()) return;
        using var traffic = new UdpTraffic();

        var started = await host.Captures.StartAsync(new CaptureRequest
        {
            InterfaceId = "lo",
            Name = " loopback udp ",
            CaptureFilter = $"udp port {traffic.Port}",
            PacketLimit = 5,
            DurationLimitSeconds = 60,
            StartedByUsername = "tester",
        });
        Assert.True(started.IsSuccess, started.Error);
        var capture = started.Value;
        // The name comes back trimmed. While dumpcap runs, the process id is set and the file path
        // is still null.
        Assert.Equal((CaptureStatus.Running, "loopback udp", CaptureEngine.Dumpcap, "tester"),
            (capture.Status, capture.Name, capture.Engine, capture.StartedByUsername));
        Assert.NotNull(capture.ProcessId);
        Assert.Null(capture.FilePath);
        Assert.StartsWith("Dumpcap", capture.EngineVersion);
        // Fixes the argument order: interface, quoted filter, duration stop, packet count, then
        // the output path after -w.
        Assert.Contains($"-i lo -f 'udp port {traffic.Port}' -a duration:60 -c 5 -w ", capture.CommandLine);
        Assert.Contains(host.Captures.GetActive(), p => p.CaptureId == capture.Id && p.Status == CaptureStatus.Running);

        var finished = await host.WaitForEndAsync(capture.Id, traffic, TimeSpan.FromSeconds(30));
        Assert.Equal(CaptureStatus.Completed, finished.Status);
        // Once the capture has ended, the process id is cleared and the capture leaves the active
        // list.
        Assert.Null(finished.ProcessId);
        Assert.NotNull(finished.StoppedUtc);
        Assert.DoesNotContain(host.Captures.GetActive(), p => p.CaptureId == capture.Id);
        Assert.True(finished.HasFile);
        // With no format set, the file lands in PlatformPaths.CaptureDirectory with a .pcapng
        // extension, and FileSizeBytes matches its size on disk.
        Assert.Equal(PlatformPaths.CaptureDirectory, Path.GetDirectoryName(finished.FilePath));
        Assert.EndsWith(".pcapng", finished.FilePath);
        Assert.Equal(new FileInfo(finished.FilePath!).Length, finished.FileSizeBytes);
        Assert.Contains(finished.FilePath!, finished.CommandLine);

        // The automatic analysis reads the file with tshark and gives the exact count.
        var analysed = await host.WaitForAnalysisAsync(capture.Id, TimeSpan.FromSeconds(30));
        // The analysis count is 5, the same as the limit, and the stored JSON carries the same
        // count as packetCount.
        Assert.Equal(5, analysed.PacketCount);
        Assert.Contains("\"packetCount\":5", analysed.AnalysisJson);

        var opened = await host.Captures.OpenFileAsync(capture.Id);
        Assert.True(opened.IsSuccess, opened.Error);
        // The stream is disposed at the end of this block, before the delete below removes the
        // file.
        await using (var stream = opened.Value)
        {
            var magic = new byte[4];
            // ReadExactlyAsync throws if fewer than four bytes are present, so the comparison also
            // proves the file is not empty.
            await stream.ReadExactlyAsync(magic);
            Assert.Equal(new byte[] { 0x0A, 0x0D, 0x0D, 0x0A }, magic);
        }

        // The search text matches the trimmed name "loopback udp".
        var page = await host.Captures.SearchAsync(new CaptureQuery { Search = "loopback" });
        Assert.Contains(page.Items, c => c.Id == capture.Id);

        // Delete removes the file and the row. A second delete of the same id gives NotFound.
        Assert.True((await host.Captures.DeleteAsync(capture.Id)).IsSuccess);
        Assert.False(File.Exists(finished.FilePath));
        Assert.Null(await host.Captures.GetAsync(capture.Id));
        Assert.Equal(ResultErrorKind.NotFound, (await host.Captures.DeleteAsync(capture.Id)).ErrorKind);
    }

    /// <summary>
    /// With no packet or duration limit, the capture runs until StopAsync. The Pcap format gives a
    /// .pcap file.
    /// </summary>
    [Fact]
    public async Task A_capture_without_limits_runs_until_stopped_by_hand_and_holds_its_interface()
    {
        await using var host = await CaptureHost.StartAsync(database);
        if (!await host.CanCaptureAsync()) return;
        using var traffic = new UdpTraffic();

        var started = await host.Captures.StartAsync(new CaptureRequest
        {
            InterfaceId = "lo",
            CaptureFilter = $"udp port {traffic.Port}",
            Format = CaptureFileFormat.Pcap,
        });
        Assert.True(started.IsSuccess, started.Error);
        var id = started.Value.Id;
        // With no name in the request, a name starting with "capture-" is assigned.
        Assert.StartsWith("capture-", started.Value.Name);

        // A second capture on the same interface waits for this one.
        var second = await host.Captures.StartAsync(new CaptureRequest { InterfaceId = "lo" });
        Assert.Equal(ResultErrorKind.Conflict, second.ErrorKind);

        // Three datagrams are sent once, and the live progress is then polled for up to 10 s.
        // Single throws if the capture has left the active list.
        await traffic.SendAsync(3);
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (host.Captures.GetActive().Single(p => p.CaptureId == id).PacketCount < 3 && DateTime.UtcNow < deadline)
        {
            await Task.Delay(100);
        }
        var progress = host.Captures.GetActive().Single(p => p.CaptureId == id);
        Assert.Equal(3, progress.PacketCount);
        Assert.True(progress.FileSizeBytes > 0);
        Assert.True(progress.Elapsed > TimeSpan.Zero);
        // While the capture runs, GetAsync already reports the same count of 3 as the progress
        // entry.
        Assert.Equal(3, (await host.Captures.GetAsync(id))!.PacketCount);

        var stopped = await host.Captures.StopAsync(id);
        Assert.True(stopped.IsSuccess, stopped.Error);
        // Stopped by hand, the status is Stopped rather than the Completed a limit gives.
        Assert.Equal(CaptureStatus.Stopped, stopped.Value.Status);
        Assert.EndsWith(".pcap", stopped.Value.FilePath);
        Assert.True(File.Exists(stopped.Value.FilePath));
        Assert.Equal(3, stopped.Value.PacketCount);
        Assert.Empty(host.Captures.GetActive());
        // A second stop gives Conflict because the capture is no longer active. An id that does
        // not exist gives NotFound.
        Assert.Equal(ResultErrorKind.Conflict, (await host.Captures.StopAsync(id)).ErrorKind);
        Assert.Equal(ResultErrorKind.NotFound, (await host.Captures.StopAsync(int.MaxValue)).ErrorKind);

        // The interface is free again; deleting a running capture stops it first.
        var next = await host.Captures.StartAsync(new CaptureRequest { InterfaceId = "lo", CaptureFilter = $"udp port {traffic.Port}" });
        Assert.True(next.IsSuccess, next.Error);
        Assert.True((await host.Captures.DeleteAsync(next.Value.Id)).IsSuccess);
        Assert.Empty(host.Captures.GetActive());
        // No output file is left behind. Files are named from capture- and the id, so id 42 would
        // match capture-42-*.
        Assert.Empty(Directory.GetFiles(PlatformPaths.CaptureDirectory, $"capture-{next.Value.Id}-*"));

        // Waits up to 30 s for the stopped capture's analysis without checking the result, then
        // deletes that capture too.
        await host.WaitForAnalysisAsync(id, TimeSpan.FromSeconds(30));
        Assert.True((await host.Captures.DeleteAsync(id)).IsSuccess);
    }

    [Fact]
    public async Task An_invalid_capture_filter_is_refused_with_dumpcaps_message()
    {
        await using var host = await CaptureHost.StartAsync(database);
        if (!await host.CanCaptureAsync()) return;

        // Filters are checked before any capture starts. Whitespace and null both count as no
        // filter and pass.
        Assert.True((await host.Captures.ValidateCaptureFilterAsync("udp port 5000 and host 127.0.0.1")).IsSuccess);
        Assert.True((await host.Captures.ValidateCaptureFilterAsync(" ")).IsSuccess);
        Assert.True((await host.Captures.ValidateCaptureFilterAsync(null)).IsSuccess);

        // A port keyword with no number is invalid. The message quotes the filter exactly as
        // given.
        var invalid = await host.Captures.ValidateCaptureFilterAsync("udp port");
        Assert.Equal(ResultErrorKind.Validation, invalid.ErrorKind);
        Assert.StartsWith("Invalid capture filter \"udp port\"", invalid.Error);

        // Started anyway, the engine refuses it: the session is kept as Failed with the same message.
        var started = await host.Captures.StartAsync(new CaptureRequest { InterfaceId = "lo", CaptureFilter = "udp port" });
        Assert.Equal(ResultErrorKind.Validation, started.ErrorKind);
        Assert.StartsWith("Invalid capture filter", started.Error);
        // The search by Failed status expects exactly one such row in the database at this point.
        var failed = (await host.Captures.SearchAsync(new CaptureQuery { Status = CaptureStatus.Failed })).Items.Single();
        Assert.Equal(started.Error, failed.ErrorMessage);
        Assert.False(failed.HasFile);
        Assert.Empty(host.Captures.GetActive());

        // A whitespace interface id is refused as Validation.
        Assert.Equal(ResultErrorKind.Validation, (await host.Captures.StartAsync(new CaptureRequest { InterfaceId = " " })).ErrorKind);
        // A request whose only setting besides the interface is a ring buffer of 3 files is also
        // refused as Validation.
        Assert.Equal(ResultErrorKind.Validation,
            (await host.Captures.StartAsync(new CaptureRequest { InterfaceId = "lo", RingBufferFiles = 3 })).ErrorKind);
    }
}

public class CaptureHousekeepingTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    /// <summary>
    /// Three rows are inserted directly: two stopped sixty days ago and one two days ago. The
    /// assertions expect the retention cut-off to fall between those ages, and the pinned row to be
    /// spared.
    /// </summary>
    [Fact]
    public async Task Retention_purges_old_unpinned_files_and_keeps_pinned_and_recent_ones()
    {
        await using var host = await CaptureHost.StartAsync(database);
        // FileSizeBytes matches each file's text length: 3 bytes for "old" and 6 for "pinned" and
        // "recent".
        var old = new PacketCapture
        {
            Name = "old", InterfaceId = "lo", Status = CaptureStatus.Completed, FilePath = host.TempFile("old.pcapng", "old"),
            StartedUtc = DateTime.UtcNow.AddDays(-61), StoppedUtc = DateTime.UtcNow.AddDays(-60), FileSizeBytes = 3,
        };
        var pinned = new PacketCapture
        {
            Name = "pinned", InterfaceId = "lo", Status = CaptureStatus.Stopped, FilePath = host.TempFile("pinned.pcapng", "pinned"),
            StartedUtc = DateTime.UtcNow.AddDays(-61), StoppedUtc = DateTime.UtcNow.AddDays(-60), FileSizeBytes = 6,
        };
        var recent = new PacketCapture
        {
            Name = "recent", InterfaceId = "lo", Status = CaptureStatus.Completed, FilePath = host.TempFile("recent.pcapng", "recent"),
            StartedUtc = DateTime.UtcNow.AddDays(-2), StoppedUtc = DateTime.UtcNow.AddDays(-2), FileSizeBytes = 6,
        };
        // Saved through a separate context, so EF Core assigns the Ids before the service calls
        // below use them.
        await using (var db = database.NewContext())
        {
            db.PacketCaptures.AddRange(old, pinned, recent);
            await db.SaveChangesAsync();
        }

        Assert.True((await host.Captures.SetPinnedAsync(pinned.Id, true)).IsSuccess);
        Assert.True((await host.Captures.GetAsync(pinned.Id))!.IsPinned);
        Assert.Equal(ResultErrorKind.NotFound, (await host.Captures.SetPinnedAsync(int.MaxValue, true)).ErrorKind);

        // Both values are trimmed. A null name keeps the current name while a null description
        // clears it, and a whitespace name is refused as Validation.
        Assert.True((await host.Captures.RenameAsync(recent.Id, "  renamed ", "  a note ")).IsSuccess);
        var renamed = (await host.Captures.GetAsync(recent.Id))!;
        Assert.Equal(("renamed", "a note"), (renamed.Name, renamed.Description));
        Assert.True((await host.Captures.RenameAsync(recent.Id, null, null)).IsSuccess);
        Assert.Equal(("renamed", (string?)null), ((await host.Captures.GetAsync(recent.Id))!.Name, (await host.Captures.GetAsync(recent.Id))!.Description));
        Assert.Equal(ResultErrorKind.Validation, (await host.Captures.RenameAsync(recent.Id, " ", null)).ErrorKind);

        // The first pass purges one row, the old unpinned capture. The row stays, with status
        // Purged and its FilePath, but its file is deleted and opening it gives NotFound.
        Assert.Equal(1, await host.Captures.ApplyRetentionAsync());
        var purged = (await host.Captures.GetAsync(old.Id))!;
        Assert.Equal(CaptureStatus.Purged, purged.Status);
        Assert.False(purged.HasFile);
        Assert.Equal(old.FilePath, purged.FilePath);
        Assert.False(File.Exists(old.FilePath));
        Assert.Equal(ResultErrorKind.NotFound, (await host.Captures.OpenFileAsync(old.Id)).ErrorKind);
        Assert.True(File.Exists(pinned.FilePath));
        Assert.True(File.Exists(recent.FilePath));
        // Purged rows are not counted again, so an immediate second pass purges nothing.
        Assert.Equal(0, await host.Captures.ApplyRetentionAsync());

        // Unpinned, the old capture goes on the next pass.
        Assert.True((await host.Captures.SetPinnedAsync(pinned.Id, false)).IsSuccess);
        Assert.Equal(1, await host.Captures.ApplyRetentionAsync());
        Assert.False(File.Exists(pinned.FilePath));
    }

    /// <summary>
    /// A Running row with a process id and an hour-old start is inserted. Starting the worker
    /// should close it.
    /// </summary>
    [Fact]
    public async Task Captures_left_running_by_an_earlier_run_are_closed_as_interrupted_at_start()
    {
        await using var host = await CaptureHost.StartAsync(database);
        var stranded = new PacketCapture
        {
            Name = "stranded", InterfaceId = "lo", Status = CaptureStatus.Running, ProcessId = int.MaxValue - 7,
            CreatedUtc = DateTime.UtcNow.AddHours(-1), StartedUtc = DateTime.UtcNow.AddHours(-1),
        };
        await using (var db = database.NewContext())
        {
            db.PacketCaptures.Add(stranded);
            await db.SaveChangesAsync();
        }

        // The worker is started by hand, and the row is polled for up to 10 s in 100 ms steps. The
        // worker is stopped before the assertions.
        await host.Worker.StartAsync(CancellationToken.None);
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while ((await host.Captures.GetAsync(stranded.Id))!.IsActive && DateTime.UtcNow < deadline)
        {
            await Task.Delay(100);
        }
        await host.Worker.StopAsync(CancellationToken.None);

        var closed = (await host.Captures.GetAsync(stranded.Id))!;
        // Closing the row marks it Failed with a message starting with "Interrupted", clears the
        // process id and sets StoppedUtc.
        Assert.Equal(CaptureStatus.Failed, closed.Status);
        Assert.StartsWith("Interrupted", closed.ErrorMessage);
        Assert.Null(closed.ProcessId);
        Assert.NotNull(closed.StoppedUtc);
    }
}
