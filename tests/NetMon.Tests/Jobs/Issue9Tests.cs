using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using NetMon.Tests.Infrastructure;

namespace NetMon.Tests.Jobs;

/// <summary>
/// Issue 9 through the program: a device polled from the snmpd stand-in gets its HOST-RESOURCES CPU
/// (the seeded hrProcessorLoad template metric), a blank name on edit falls back to the address,
/// and a vendor device left on the generic template is polled with the template its sysObjectID
/// matches (the Cisco environment readings).
/// </summary>
public class Issue9Tests : IClassFixture<TestDatabase>, IDisposable
{
    private readonly WebApplicationFactory<Program> _factory;

    public Issue9Tests(TestDatabase database)
    {
        _factory = new WebApplicationFactory<Program>().WithWebHostBuilder(host => host
            .UseSetting("ConnectionStrings:NetMon", database.ConnectionString)
            .UseSetting("Listeners:Syslog:Enabled", "false")
            .UseSetting("Listeners:Traps:Enabled", "false")
            .UseSetting("Listeners:Flow:Enabled", "false"));
    }

    public void Dispose() => _factory.Dispose();

    [Fact]
    public async Task Polled_devices_get_host_cpu_and_matched_vendor_metrics_and_a_blank_name_falls_back()
    {
        StandIns.Start("snmp");
        var client = _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        (await client.PostAsJsonAsync("/api/v1/auth/setup", new
        {
            username = "owner", displayName = "Owner", email = "", password = "Str0ng-Passw0rd!",
            authorizationAccepted = true, authorizedBy = "Owner",
        })).EnsureSuccessStatusCode();
        var login = await client.PostAsJsonAsync("/api/v1/auth/login", new { username = "owner", password = "Str0ng-Passw0rd!" });
        login.EnsureSuccessStatusCode();
        client.DefaultRequestHeaders.Add("Cookie",
            login.Headers.GetValues("Set-Cookie").First(c => c.StartsWith("NetMon.Session=")).Split(';')[0]);

        async Task<JsonElement> Json(HttpResponseMessage response)
        {
            Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
            return await response.Content.ReadFromJsonAsync<JsonElement>();
        }
        async Task<int> Add(object body) => (await Json(await client.PostAsJsonAsync("/api/v1/devices", body))).GetProperty("id").GetInt32();
        async Task<int> Credential(string community) => (await Json(await client.PostAsJsonAsync("/api/v1/credentials", new
        {
            name = "snmp-" + community, type = "SnmpV1V2c", snmpVersion = "V2c", readCommunity = community, isEnabled = true,
        }))).GetProperty("id").GetInt32();

        var snmpd = await Add(new { ipAddress = "127.0.0.1", name = "snmpd", snmpCredentialId = await Credential("public") });
        Assert.Equal("Success", (await Json(await client.PostAsync($"/api/v1/devices/{snmpd}/poll", null))).GetProperty("outcome").GetString());
        var cpu = await client.GetAsync($"/api/v1/metrics/latest?deviceId={snmpd}&kind=CpuUtilizationPercent");
        Assert.Equal(HttpStatusCode.OK, cpu.StatusCode);

        var renamed = await Json(await client.PutAsJsonAsync($"/api/v1/devices/{snmpd}", new { ipAddress = "127.0.0.1", name = " " }));
        Assert.Equal("127.0.0.1", renamed.GetProperty("name").GetString());
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/v1/devices/{snmpd}?purgeHistory=true")).StatusCode);

        var cisco = await Add(new { ipAddress = "127.0.0.1", name = "cisco", snmpPort = 1161, snmpCredentialId = await Credential("cisco") });
        Assert.Equal("Generic SNMP Device", (await Json(await client.GetAsync($"/api/v1/devices/{cisco}"))).GetProperty("templateName").GetString());
        // The first poll learns the sysObjectID; the template is matched on it from the next poll.
        await Json(await client.PostAsync($"/api/v1/devices/{cisco}/poll", null));
        await Json(await client.PostAsync($"/api/v1/devices/{cisco}/poll", null));
        var temperature = await Json(await client.GetAsync($"/api/v1/metrics/latest?deviceId={cisco}&kind=TemperatureCelsius&key=Inlet"));
        Assert.Equal(34, temperature.GetProperty("value").GetDouble());
    }
}
