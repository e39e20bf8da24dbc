using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using NetMon.Tests.Infrastructure;
using NetMon.Tests.Web;

namespace NetMon.Tests.Jobs;

/// <summary>The program on a database of its own, set up and signed in once for the capture jobs.</summary>
public sealed class CaptureProgram : ProgramFixture
{
    public async Task<bool> CanCaptureAsync() =>
        (await JsonAsync(await Client.PostAsync("/api/v1/wireshark/detect", null))).GetProperty("canCapture").GetBoolean();

    /// <summary>
    /// Starts a capture on lo filtered to a UDP port of its own with a packet limit, and sends
    /// datagrams to that port until the capture has finished by itself; returns its id.
    /// </summary>
    public async Task<int> CaptureFinishedAtItsLimitAsync(int packetLimit)
    {
        // Port 0 lets the OS pick a free port, so the filter below matches only this helper's own
        // traffic and parallel runs don't share packets.
        using var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var sender = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var target = (IPEndPoint)receiver.Client.LocalEndPoint!;

        var started = await Client.PostAsJsonAsync("/api/v1/captures", new
        {
            interfaceId = "lo", name = "capture-job", captureFilter = $"udp port {target.Port}", packetLimit, durationLimitSeconds = 60,
        });
        Assert.Equal(HttpStatusCode.Created, started.StatusCode);
        var id = (await JsonAsync(started)).GetProperty("id").GetInt32();

        // Checked before any datagram is sent, so the capture cannot yet have reached its limit
        // and must still be listed.
        var active = await JsonAsync(await Client.GetAsync("/api/v1/captures/active"));
        Assert.Contains(active.EnumerateArray(), p => p.GetProperty("captureId").GetInt32() == id);

        // At one datagram per 100 ms, the 30-second deadline allows about 300 sends before the
        // helper gives up.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            var capture = await JsonAsync(await Client.GetAsync($"/api/v1/captures/{id}"));
            if (!capture.GetProperty("isActive").GetBoolean())
            {
                // A capture that ended on its packet limit reports Completed; one ended by hand
                // reports Stopped, as the manual capture below shows.
                Assert.Equal("Completed", capture.GetProperty("status").GetString());
                Assert.True(capture.GetProperty("hasFile").GetBoolean());
                return id;
            }
            Assert.True(DateTime.UtcNow < deadline, "The capture did not finish at its packet limit.");
            // Datagrams keep going until the capture ends rather than a fixed count, since ones
            // sent before dumpcap is listening are never seen; only reaching the packet limit ends
            // the loop.
            await sender.SendAsync(Encoding.ASCII.GetBytes("capture-job"), target);
            await Task.Delay(100);
        }
    }
}

/// <summary>The capture jobs: packet capture, its analysis and the Wireshark tooling, each through the program's API.</summary>
[Collection("Program")]
public class CaptureJobTests(CaptureProgram program) : IClassFixture<CaptureProgram>
{
    private HttpClient Client => program.Client;

    [Fact]
    public async Task Captures_finish_at_their_limit_stop_by_hand_refuse_bad_filters_pin_and_delete()
    {
        // Where the host can't capture, the test returns early and passes without checking
        // anything.
        if (!await program.CanCaptureAsync()) return;

        var limited = await program.CaptureFinishedAtItsLimitAsync(packetLimit: 3);

        var manual = await program.JsonAsync(await Client.PostAsJsonAsync("/api/v1/captures", new { interfaceId = "lo", captureFilter = "udp port 9" }));
        var manualId = manual.GetProperty("id").GetInt32();
        // A second start while the manual capture is running is refused with 409, so it must be
        // stopped before anything else starts one.
        Assert.Equal(HttpStatusCode.Conflict, (await Client.PostAsJsonAsync("/api/v1/captures", new { interfaceId = "lo" })).StatusCode);
        var stopped = await program.JsonAsync(await Client.PostAsync($"/api/v1/captures/{manualId}/stop", null));
        Assert.Equal("Stopped", stopped.GetProperty("status").GetString());

        var check = await program.JsonAsync(await Client.PostAsJsonAsync("/api/v1/captures/validate-filter", new { filter = "udp prot 161" }));
        Assert.False(check.GetProperty("isValid").GetBoolean());
        Assert.Contains("isn't a valid capture filter", check.GetProperty("error").GetString());
        Assert.True((await program.JsonAsync(await Client.PostAsJsonAsync("/api/v1/captures/validate-filter", new { filter = "udp port 161" })))
            .GetProperty("isValid").GetBoolean());
        var refused = await Client.PostAsJsonAsync("/api/v1/captures", new { interfaceId = "lo", captureFilter = "udp prot 161" });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);

        Assert.Equal(HttpStatusCode.NoContent, (await Client.PostAsync($"/api/v1/captures/{limited}/pin", null)).StatusCode);
        Assert.True((await program.JsonAsync(await Client.GetAsync($"/api/v1/captures/{limited}"))).GetProperty("isPinned").GetBoolean());
        Assert.Equal(HttpStatusCode.NoContent, (await Client.DeleteAsync($"/api/v1/captures/{manualId}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync($"/api/v1/captures/{manualId}")).StatusCode);
    }

    [Fact]
    public async Task A_finished_capture_is_analysed_listed_filtered_decoded_exported_and_downloaded()
    {
        if (!await program.CanCaptureAsync()) return;
        var id = await program.CaptureFinishedAtItsLimitAsync(packetLimit: 4);

        var analysis = await program.JsonAsync(await Client.GetAsync($"/api/v1/captures/{id}/analysis?refresh=true"));
        // Equals the packet limit passed above, since the capture ends exactly at that count.
        Assert.Equal(4, analysis.GetProperty("packetCount").GetInt64());
        Assert.Contains(analysis.GetProperty("protocols").EnumerateArray(), p => p.GetProperty("protocol").GetString() == "udp");
        Assert.Contains(analysis.GetProperty("topTalkers").EnumerateArray(), t => t.GetProperty("address").GetString() == "127.0.0.1");
        Assert.NotEmpty(analysis.GetProperty("conversations").EnumerateArray());
        Assert.Equal(JsonValueKind.Array, analysis.GetProperty("expertFindings").ValueKind);

        // Frame numbers start at 1, so skipping one of the four UDP frames and taking two yields
        // frames 2 and 3.
        var page = await program.JsonAsync(await Client.GetAsync($"/api/v1/captures/{id}/packets?filter=udp&skip=1&take=2"));
        Assert.Equal([2L, 3L], page.EnumerateArray().Select(p => p.GetProperty("number").GetInt64()));
        // The filter is "udp ===" URL-encoded; an invalid display filter is answered with 400
        // rather than an empty page.
        var badFilter = await Client.GetAsync($"/api/v1/captures/{id}/packets?filter=udp%20%3D%3D%3D");
        Assert.Equal(HttpStatusCode.BadRequest, badFilter.StatusCode);
        var badCheck = await program.JsonAsync(await Client.PostAsJsonAsync("/api/v1/captures/validate-display-filter", new { filter = "udp ===" }));
        Assert.False(badCheck.GetProperty("isValid").GetBoolean());
        Assert.False(string.IsNullOrWhiteSpace(badCheck.GetProperty("error").GetString()));

        var packet = await program.JsonAsync(await Client.GetAsync($"/api/v1/captures/{id}/packets/1"));
        Assert.StartsWith("Frame 1:", packet.GetProperty("protocolTreeText").GetString());
        Assert.StartsWith("0000  ", packet.GetProperty("hexDump").GetString());
        Assert.Contains("udp", packet.GetProperty("layers").EnumerateArray().Select(l => l.GetString()));

        // pcapng files begin with the section header block type 0x0A0D0D0A.
        byte[] pcapng = [0x0a, 0x0d, 0x0d, 0x0a];
        // The file name is given without an extension and comes back with ".pcapng" appended.
        var export = await Client.PostAsJsonAsync($"/api/v1/captures/{id}/export-filtered", new { displayFilter = "frame.number <= 2", fileName = "two" });
        Assert.Equal(HttpStatusCode.OK, export.StatusCode);
        Assert.Equal("two.pcapng", export.Content.Headers.ContentDisposition?.FileName);
        Assert.Equal(pcapng, (await export.Content.ReadAsByteArrayAsync())[..4]);
        var download = await Client.GetAsync($"/api/v1/captures/{id}/download");
        Assert.Equal(HttpStatusCode.OK, download.StatusCode);
        Assert.Equal(pcapng, (await download.Content.ReadAsByteArrayAsync())[..4]);
    }

    [Fact]
    public async Task Wireshark_detect_lists_lo_reports_no_update_source_and_opens_only_known_captures()
    {
        var detected = await program.JsonAsync(await Client.PostAsync("/api/v1/wireshark/detect", null));
        if (!detected.GetProperty("isInstalled").GetBoolean()) return;
        Assert.Matches(@"^\d+\.\d+", detected.GetProperty("version").GetString());
        Assert.EndsWith("tshark", detected.GetProperty("tsharkPath").GetString());
        Assert.EndsWith("dumpcap", detected.GetProperty("dumpcapPath").GetString());

        var interfaces = await program.JsonAsync(await Client.GetAsync("/api/v1/wireshark/interfaces"));
        Assert.Contains(interfaces.EnumerateArray(), i => i.GetProperty("id").GetString() == "lo" && i.GetProperty("isLoopback").GetBoolean());

        var update = await program.JsonAsync(await Client.GetAsync("/api/v1/wireshark/update"));
        // Test hosts reach no release source, so the check reports no update together with that
        // error.
        Assert.False(update.GetProperty("updateAvailable").GetBoolean());
        Assert.Contains("No Wireshark release source can be reached", update.GetProperty("error").GetString());

        // An id assumed never to be created in this database, so opening it must give 404.
        var unknown = await Client.PostAsJsonAsync("/api/v1/wireshark/open", new { captureId = 999999 });
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }
}

/// <summary>The Wireshark status of a fresh start: the capture worker detects the tooling when it starts.</summary>
[Collection("Program")]
public class WiresharkStatusJobTests(CaptureProgram program) : IClassFixture<CaptureProgram>
{
    [Fact]
    public async Task A_fresh_start_answers_the_status_with_the_detected_tooling()
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        string body;
        // The worker detects the tooling after startup, so the status body stays empty for a while
        // and is polled until it has content.
        while ((body = await program.Client.GetStringAsync("/api/v1/wireshark/status")).Length == 0)
        {
            Assert.True(DateTime.UtcNow < deadline, "The status stayed empty.");
            await Task.Delay(100);
        }
        Assert.False(string.IsNullOrEmpty(JsonDocument.Parse(body).RootElement.GetProperty("statusMessage").GetString()));
    }
}
