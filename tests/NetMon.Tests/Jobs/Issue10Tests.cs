using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using NetMon.Tests.Infrastructure;

namespace NetMon.Tests.Jobs;

/// <summary>
/// Issue 10 through the program: the Charts and TopologyMap PNG/PDF exports hand the rasterised
/// image (base64, about 120 KB for one chart) back through the Blazor circuit, so the circuit hub
/// must accept messages far above SignalR's 32 KB default, or the circuit drops on "Save as image".
/// </summary>
public class Issue10Tests : IClassFixture<TestDatabase>, IDisposable
{
    private readonly WebApplicationFactory<Program> _factory;

    public Issue10Tests(TestDatabase database)
    {
        _factory = new WebApplicationFactory<Program>().WithWebHostBuilder(host => host
            .UseSetting("ConnectionStrings:NetMon", database.ConnectionString)
            .UseSetting("Listeners:Syslog:Enabled", "false")
            .UseSetting("Listeners:Traps:Enabled", "false")
            .UseSetting("Listeners:Flow:Enabled", "false"));
    }

    public void Dispose() => _factory.Dispose();

    [Fact]
    public void The_circuit_hub_accepts_an_exported_chart_image()
    {
        var hub = typeof(CircuitOptions).Assembly.GetType("Microsoft.AspNetCore.Components.Server.ComponentHub", throwOnError: true)!;
        var options = _factory.Services.GetRequiredService(
            typeof(IOptions<>).MakeGenericType(typeof(HubOptions<>).MakeGenericType(hub)));
        var value = (HubOptions)options.GetType().GetProperty("Value")!.GetValue(options)!;
        Assert.True(value.MaximumReceiveMessageSize >= 1024 * 1024);
    }

    [Fact]
    public void Discovery_targets_expand_to_hosts_and_over_large_or_malformed_ones_are_refused()
    {
        using var scope = _factory.Services.CreateScope();
        var discovery = scope.ServiceProvider.GetRequiredService<NetMon.Core.Abstractions.IDiscoveryService>();
        Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, discovery.ExpandTarget("127.0.0.1/30", 65536));
        Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, discovery.ExpandTarget("127.0.0.1, 127.0.0.2", 65536));
        Assert.ThrowsAny<ArgumentException>(() => discovery.ExpandTarget("127.0.0.0/8", 65536));
        Assert.ThrowsAny<FormatException>(() => discovery.ExpandTarget("127.0.0.300", 65536));
    }
}
