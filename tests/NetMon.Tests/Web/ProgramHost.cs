using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using NetMon.Tests.Infrastructure;

namespace NetMon.Tests.Web;

/// <summary>
/// The program as the tests start it: on a test database, with its listeners off unless the caller
/// names settings of its own, and an owner set up and signed in.
/// </summary>
internal static class ProgramHost
{
    public const string OwnerPassword = "Str0ng-Passw0rd!";

    public static WebApplicationFactory<Program> Start(string connectionString, params (string Key, string Value)[] settings) =>
        new WebApplicationFactory<Program>().WithWebHostBuilder(host =>
        {
            host.UseSetting("ConnectionStrings:NetMon", connectionString);
            foreach (var listener in new[] { "Syslog", "Traps", "Flow" })
            {
                host.UseSetting($"Listeners:{listener}:Enabled", "false");
            }
            foreach (var (key, value) in settings)
            {
                host.UseSetting(key, value);
            }
        });

    /// <summary>
    /// Sets the owner up (409: an earlier test on the same database has done so) and signs in; the
    /// client keeps the session cookie.
    /// </summary>
    public static async Task<HttpClient> SignInAsync(WebApplicationFactory<Program> factory)
    {
        var client = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var setup = await client.PostAsJsonAsync("/api/v1/auth/setup", new
        {
            username = "owner", displayName = "Owner", email = "", password = OwnerPassword,
            authorizationAccepted = true, authorizedBy = "Owner",
        });
        Assert.True(setup.IsSuccessStatusCode || setup.StatusCode == HttpStatusCode.Conflict, await setup.Content.ReadAsStringAsync());
        var login = await client.PostAsJsonAsync("/api/v1/auth/login", new { username = "owner", password = OwnerPassword });
        Assert.True(login.IsSuccessStatusCode, await login.Content.ReadAsStringAsync());
        return client;
    }

    /// <summary>The body of a response that must have succeeded.</summary>
    public static async Task<JsonElement> JsonAsync(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {text}");
        return JsonDocument.Parse(text).RootElement.Clone();
    }
}

/// <summary>
/// One program for a whole test class (an xunit class fixture): on a database of its own, started
/// through <see cref="ProgramHost"/> with the <see cref="Settings"/> a subclass names, and signed in.
/// </summary>
public abstract class ProgramFixture : IAsyncLifetime
{
    private readonly TestDatabase _database = new();
    private WebApplicationFactory<Program>? _factory;

    public HttpClient Client { get; private set; } = null!;
    public IServiceProvider Services => _factory!.Services;

    protected virtual (string Key, string Value)[] Settings => [];

    public virtual async Task InitializeAsync()
    {
        await _database.InitializeAsync();
        _factory = ProgramHost.Start(_database.ConnectionString, Settings);
        Client = await ProgramHost.SignInAsync(_factory);
    }

    public async Task DisposeAsync()
    {
        if (_factory is not null) await _factory.DisposeAsync();
        await _database.DisposeAsync();
    }

    public Task<JsonElement> JsonAsync(HttpResponseMessage response) => ProgramHost.JsonAsync(response);
}
