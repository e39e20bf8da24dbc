using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using Microsoft.AspNetCore.Mvc.Testing;
using NetMon.Tests.Infrastructure;

namespace NetMon.Tests.Web;

/// <summary>The program as it starts, on a database of its own, driven over HTTP.</summary>
[Collection("Program")]
public class ProgramTests : IClassFixture<TestDatabase>, IDisposable
{
    private readonly WebApplicationFactory<Program> _factory;

    public ProgramTests(TestDatabase database)
    {
        _factory = ProgramHost.Start(database.ConnectionString);
    }

    public void Dispose() => _factory.Dispose();

    [Fact]
    public async Task Setup_then_sign_in_then_the_current_user_answers()
    {
        // The gate remembers a finished setup for the whole process; other test classes of this run
        // set up programs of their own.
        typeof(NetMon.Web.Auth.SetupGate).GetField("_setupComplete", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        var client = _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

        // Before setup every page leads to /setup.
        var home = await client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "/") { Headers = { { "Accept", "text/html" } } });
        Assert.Equal(HttpStatusCode.Redirect, home.StatusCode);
        Assert.EndsWith("/setup", home.Headers.Location!.ToString());

        var setup = await client.PostAsJsonAsync("/api/v1/auth/setup", new
        {
            username = "owner", displayName = "Owner", email = "", password = "Str0ng-Passw0rd!",
            authorizationAccepted = true, authorizedBy = "Owner", authorizedOrganisation = (string?)null,
        });
        Assert.True(setup.IsSuccessStatusCode, await setup.Content.ReadAsStringAsync());

        var refused = await client.PostAsJsonAsync("/api/v1/auth/login", new { username = "owner", password = "wrong" });
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);

        var login = await client.PostAsJsonAsync("/api/v1/auth/login", new { username = "owner", password = "Str0ng-Passw0rd!" });
        Assert.True(login.IsSuccessStatusCode, await login.Content.ReadAsStringAsync());
        var cookie = login.Headers.GetValues("Set-Cookie").First(c => c.StartsWith("NetMon.Session=")).Split(';')[0];

        var me = await client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "/api/v1/auth/me") { Headers = { { "Cookie", cookie } } });
        Assert.Equal(HttpStatusCode.OK, me.StatusCode);
        Assert.Contains("\"username\":\"owner\"", await me.Content.ReadAsStringAsync());

        // A Blazor page is rendered on the server before any circuit starts.
        var page = await _factory.CreateClient().GetStringAsync("/login");
        Assert.Contains("<title>Sign in", page);
    }
}
