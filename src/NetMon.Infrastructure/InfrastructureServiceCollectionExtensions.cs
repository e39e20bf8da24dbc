/*
 * Adds NetMon's infrastructure to a service collection in one call: an Entity Framework Core
 * context on PostgreSQL, repositories and settings resolved per scope, process-wide singletons for
 * the clock, events, secrets and device or tool clients, and three hosted UDP listeners. Because
 * the listeners live as long as the process, they cannot take scoped repositories in their
 * constructors. SyslogListener instead creates a scope for each batch through IServiceScopeFactory
 * to reach them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Infrastructure.Data;
using NetMon.Infrastructure.Flow;
using NetMon.Infrastructure.Listeners;
using NetMon.Infrastructure.Metrics;
using NetMon.Infrastructure.Mib;
using NetMon.Infrastructure.Network;
using NetMon.Infrastructure.RouterOs;
using NetMon.Infrastructure.Security;
using NetMon.Infrastructure.Snmp;
using NetMon.Infrastructure.Ssh;
using NetMon.Infrastructure.Syslog;
using NetMon.Infrastructure.Wireshark;

namespace NetMon.Infrastructure;

public static class InfrastructureServiceCollectionExtensions
{
    /// <summary>
    /// Registers persistence on PostgreSQL (connection string <c>ConnectionStrings:NetMon</c>), the
    /// repositories and the unit of work, all scoped so they share one <see cref="NetMonDbContext"/>
    /// per scope, and the security and platform services.
    /// </summary>
    public static IServiceCollection AddNetMonInfrastructure(this IServiceCollection services, IConfiguration configuration)
    {
        // Reading the string here makes a missing setting fail at startup, while services are
        // registered, rather than on the first database call.
        var connectionString = configuration.GetConnectionString("NetMon")
            ?? throw new InvalidOperationException("The connection string ConnectionStrings:NetMon is not configured.");
        // AddDbContext gives the context a scoped lifetime by default, so a singleton that
        // captured it would keep one context, and its tracked entities, for the life of the
        // process.
        services.AddDbContext<NetMonDbContext>(options => options.UseNpgsql(connectionString));

        // The open generic serves IRepository<T> for any entity type that has no closed
        // registration of its own.
        services.AddScoped(typeof(IRepository<>), typeof(Repository<>));
        // A closed registration wins over the open generic whatever the order, so only
        // MaintenanceWindow gets this repository.
        services.AddScoped<IRepository<MaintenanceWindow>, MaintenanceWindowRepository>();
        services.AddScoped<IUnitOfWork, UnitOfWork>();
        services.AddScoped<IDeviceRepository, DeviceRepository>();
        services.AddScoped<IInterfaceRepository, InterfaceRepository>();
        services.AddScoped<IMonitoringInstanceRepository, MonitoringInstanceRepository>();
        services.AddScoped<IInstanceChartRepository, InstanceChartRepository>();
        services.AddScoped<INetworkTableRepository, NetworkTableRepository>();
        services.AddScoped<ITopologyRepository, TopologyRepository>();
        services.AddScoped<IPacketCaptureRepository, PacketCaptureRepository>();
        services.AddScoped<IConfigBackupRepository, ConfigBackupRepository>();
        services.AddScoped<IMetricRepository, MetricRepository>();
        services.AddScoped<IMonitorLogRepository, MonitorLogRepository>();
        services.AddScoped<ISyslogRepository, SyslogRepository>();
        services.AddScoped<ITrapRepository, TrapRepository>();
        services.AddScoped<IFlowRepository, FlowRepository>();
        services.AddScoped<IAlertRepository, AlertRepository>();
        services.AddScoped<IAuditRepository, AuditRepository>();
        services.AddScoped<IUserRepository, UserRepository>();
        services.AddScoped<IRoleRepository, RoleRepository>();
        services.AddScoped<ISettingRepository, SettingRepository>();
        services.AddScoped<ISettingService, SettingService>();
        services.AddScoped<DbInitializer>();

        // Singletons are built once and shared by every scope and by the hosted listeners, so each
        // of these may be called from several threads at the same time.
        services.AddSingleton<IClock, SystemClock>();
        services.AddSingleton<IEventBus, EventBus>();
        services.AddSingleton<ISecretProtector, SecretProtector>();
        services.AddSingleton<IPasswordHasher, PasswordHasher>();
        services.AddSingleton<ICredentialResolver, CredentialResolver>();

        // Clients of the devices and tools NetMon talks to; the SNMP client is shared so its engine
        // and key caches are.
        services.AddSingleton<ISnmpClient, SnmpClient>();
        services.AddSingleton<IInterfaceTableReader, InterfaceTableReader>();
        services.AddSingleton<IPingService, PingService>();
        services.AddSingleton<IMibResolver, MibResolver>();
        services.AddSingleton<ISshCommandRunner, SshCommandRunner>();
        services.AddSingleton<ISshTerminalConnector, SshTerminalConnector>();
        services.AddSingleton<IRouterOsClientFactory, RouterOsClientFactory>();
        services.AddSingleton<IWiresharkIntegration, WiresharkIntegration>();
        services.AddSingleton<ICaptureAnalyzer, CaptureAnalyzer>();
        services.AddSingleton<ISyslogParser, SyslogParser>();
        services.AddSingleton<IFlowDecoder, FlowDecoder>();

        // The UDP listeners, each switched on and bound by its Listeners:* section.
        services.AddHostedService<SyslogListener>();
        // Hosted services start in registration order. A listener whose section switches it off
        // returns from ExecuteAsync at once, as SyslogListener does.
        services.AddHostedService<TrapListener>();
        services.AddHostedService<FlowListener>();

        // Returning the collection lets this call chain with other registrations.
        return services;
    }
}
