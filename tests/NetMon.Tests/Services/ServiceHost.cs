using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NetMon.Core.Abstractions;
using NetMon.Infrastructure;
using NetMon.Infrastructure.Data;
using NetMon.Infrastructure.Security;
using NetMon.Services.Hosting;
using NetMon.Tests.Infrastructure;

namespace NetMon.Tests.Services;

/// <summary>
/// The services of one service test over a seeded test database: logging, the configuration
/// (ConnectionStrings:NetMon and any further values), the infrastructure as AddNetMonInfrastructure
/// registers it, the secret key file in a temporary folder of its own, optionally the system user as
/// the actor with the audit service, and then what the test file registers itself. The database is
/// seeded by DbInitializer; disposing ends the services and deletes the temporary folder.
/// </summary>
internal class ServiceHost : IAsyncDisposable
{
    /// <param name="name">Names the temporary folder: netmon-<paramref name="name"/>-…</param>
    public ServiceHost(string name) =>
        TempDirectory = Path.Combine(Path.GetTempPath(), $"netmon-{name}-" + Guid.NewGuid().ToString("N"));

    public ServiceProvider Services { get; private set; } = null!;

    /// <summary>The temporary folder, which holds the secret key file.</summary>
    public string TempDirectory { get; }

    /// <summary>
    /// Builds the services, with <paramref name="register"/> adding the file's own after the common
    /// ones, and seeds the database with <paramref name="adminPassword"/> for the admin.
    /// </summary>
    /// <param name="systemAudit">Registers the system user as ICurrentUser and the audit service.</param>
    /// <param name="settings">Configuration values besides the connection string.</param>
    public async Task BuildAsync(TestDatabase database, string adminPassword, Action<IServiceCollection> register,
        bool systemAudit = true, IReadOnlyDictionary<string, string?>? settings = null)
    {
        var values = new Dictionary<string, string?> { ["ConnectionStrings:NetMon"] = database.ConnectionString };
        foreach (var (key, value) in settings ?? new Dictionary<string, string?>()) values[key] = value;
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(values).Build();

        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddNetMonInfrastructure(configuration);
        services.AddSingleton<ISecretProtector>(new SecretProtector(Path.Combine(TempDirectory, "secrets.key")));
        if (systemAudit)
        {
            services.AddSingleton<ICurrentUser>(SystemUser.Instance);
            services.AddScoped<IAuditService, AuditService>();
        }
        register(services);

        Services = services.BuildServiceProvider();
        await InScopeAsync(sp => sp.GetRequiredService<DbInitializer>().InitializeAsync(adminPassword));
    }

    public async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        await using var scope = Services.CreateAsyncScope();
        return await action(scope.ServiceProvider);
    }

    public virtual async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        if (Directory.Exists(TempDirectory)) Directory.Delete(TempDirectory, recursive: true);
    }
}
