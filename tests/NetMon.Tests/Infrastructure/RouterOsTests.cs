using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Infrastructure.RouterOs;

namespace NetMon.Tests.Infrastructure;

/// <summary>The RouterOS API client against the stand-in of stubs/routeros (users and data in its data.json).</summary>
internal static class RouterOsStandIn
{
    public static RouterOsConnection Connection(string username = "netmon", string password = "netmon-api")
    {
        StandIns.Start("routeros");
        return new RouterOsConnection("127.0.0.1", 8728, username, password);
    }
}

public class RouterOsPrintTests
{
    [Fact]
    public async Task A_print_from_a_device_returns_only_the_listed_properties()
    {
        RouterOsStandIn.Connection();
        var device = new Device { Name = "hap", IpAddress = "127.0.0.1", ApiPort = 8728 };
        var credential = new DecryptedCredential(1, "netmon", "netmon-api", null, null, null, null);

        await using var api = await new RouterOsClientFactory().ConnectAsync(device, credential);
        // MikroTikCollector's list, over 127 bytes, so its word takes a two-byte length.
        const string proplist = "version,board-name,cpu-load,free-memory,total-memory,free-hdd-space,total-hdd-space,uptime,architecture-name,cpu,cpu-count,cpu-frequency,no-such-property";
        var resource = Assert.Single(await api.PrintAsync("/system/resource", proplist));
        var bgp = await api.PrintAsync("/routing/bgp/session", "remote.address,established");

        // The unknown last property is left out rather than returned empty, and the keys keep the
        // requested order.
        Assert.Equal(proplist.Split(',')[..^1], resource.Attributes.Keys);
        Assert.Equal("7.15.3 (stable)", resource["version"]);
        Assert.Equal(268435456d, resource.GetDouble("total-memory"));
        Assert.Equal(["127.0.2.1", "127.0.2.5"], bgp.Select(s => s["remote.address"]));
        Assert.True(bgp[0].GetBool("established"));
    }

    [Fact]
    public async Task A_trap_becomes_a_RouterOsException_and_the_session_goes_on()
    {
        await using var api = await new RouterOsClientFactory().ConnectAsync(RouterOsStandIn.Connection());

        // The trap's message and category land on the exception, and the print after it must still
        // work in the same session.
        var error = await Assert.ThrowsAsync<RouterOsException>(() => api.PrintAsync("/routing/bgp/peer", "name"));
        var routerboard = await api.PrintAsync("/system/routerboard", "model");

        Assert.Equal("no such command", error.Message);
        Assert.Equal("0", error.Category);
        Assert.Equal("RBD52G-5HacD2HnD", Assert.Single(routerboard)["model"]);
    }
}

public class RouterOsLoginTests
{
    [Fact]
    public async Task Sign_in_checks_the_password_in_the_current_and_the_challenge_style()
    {
        var factory = new RouterOsClientFactory();

        var refused = await Assert.ThrowsAsync<RouterOsException>(() => factory.ConnectAsync(RouterOsStandIn.Connection(password: "wrong")));
        Assert.Contains("invalid user name or password", refused.Message);

        // This user gets the pre-6.43 answer (=ret= challenge), so the MD5 response is what signs in.
        await Assert.ThrowsAsync<RouterOsException>(() => factory.ConnectAsync(RouterOsStandIn.Connection("oldstyle", "wrong")));
        // The right password for the challenge-style user signs in, and a print proves the session
        // is usable.
        await using var api = await factory.ConnectAsync(RouterOsStandIn.Connection("oldstyle", "oldstyle-api"));
        Assert.NotEmpty(await api.PrintAsync("/interface", "name"));
    }
}

public class RouterOsTorchTests
{
    [Fact]
    public async Task An_endless_torch_streams_until_cancelled_and_the_session_stays_usable()
    {
        await using var api = await new RouterOsClientFactory().ConnectAsync(RouterOsStandIn.Connection());
        // The 20-second limit only matters if the cancel below is never reached; DurationSeconds 0
        // asks for a torch that runs without end.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var rows = new List<TorchEntry>();

        // The stand-in sends four flows each second; eight rows take two seconds' samples.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(async () =>
        {
            // Cancelling inside the loop makes the next wait throw. ThrowsAnyAsync also accepts
            // derived types such as TaskCanceledException.
            await foreach (var row in api.TorchAsync(new TorchOptions { Interface = "ether1", DurationSeconds = 0 }, stop.Token))
            {
                rows.Add(row);
                if (rows.Count == 8) stop.Cancel();
            }
        });

        Assert.Equal(8, rows.Count);
        var https = rows.First(r => r.DestinationPort == 443);
        Assert.Equal(("127.0.10.5", "127.0.20.1", "tcp", 51514), (https.SourceAddress, https.DestinationAddress, https.Protocol, https.SourcePort));
        Assert.InRange(https.TxBitsPerSecond, 1_000_000, 4_000_000);
        // ICMP carries no ports, so its source port maps to null rather than 0.
        Assert.Contains(rows, r => r.Protocol == "icmp" && r.SourcePort is null);
        // The /cancel was answered and drained: the next command gets its own reply.
        Assert.Equal("hAP ac^2", Assert.Single(await api.PrintAsync("/system/resource", "board-name"))["board-name"]);
    }

    [Fact]
    public async Task A_torch_with_a_duration_ends_by_itself_and_keeps_to_its_filter()
    {
        await using var api = await new RouterOsClientFactory().ConnectAsync(RouterOsStandIn.Connection());

        var rows = new List<TorchEntry>();
        // With a one-second duration the stream ends by itself, so the loop needs no token.
        await foreach (var row in api.TorchAsync(new TorchOptions { Interface = "ether1", DurationSeconds = 1, ProtocolFilter = "udp" }))
        {
            rows.Add(row);
        }

        Assert.NotEmpty(rows);
        Assert.All(rows, r => Assert.Equal(("udp", 53), (r.Protocol, r.DestinationPort)));
        await Assert.ThrowsAsync<RouterOsException>(async () =>
        {
            // An unknown interface gets a trap, which surfaces as RouterOsException during
            // enumeration rather than at the call.
            await foreach (var _ in api.TorchAsync(new TorchOptions { Interface = "ether9" })) { }
        });
    }
}
