/*
 * Registers the monitoring services with the dependency-injection container in one extension call
 * and picks a lifetime for each: singletons for engines, collectors and senders, and scoped for
 * per-scope services such as DeviceService. IMetricCollector and INotificationSender are
 * registered several times. Requesting IEnumerable of either returns every registration in order,
 * while a single resolve returns the last one. PollingEngine is registered once and exposed
 * through two factory registrations, so all three share one instance.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NetMon.Core.Abstractions;
using NetMon.Services.Alerting;
using NetMon.Services.Backup;
using NetMon.Services.Capture;
using NetMon.Services.Discovery;
using NetMon.Services.Hosting;
using NetMon.Services.Instances;
using NetMon.Services.Notifications;
using NetMon.Services.Polling;
using NetMon.Services.Polling.Collectors;
using NetMon.Services.Reporting;
using NetMon.Services.Security;
using NetMon.Services.Terminal;
using NetMon.Services.Topology;

namespace NetMon.Services;

public static class ServicesServiceCollectionExtensions
{
    public static IServiceCollection AddNetMonServices(this IServiceCollection services, IConfiguration configuration)
    {
        // Settings
        services.AddSingleton<ISettingsProvider, SettingsProvider>();

        // Polling collectors + engine
        services.AddSingleton<IMonitorLogWriter, MonitorLogWriter>();
        services.AddSingleton<ITemplateMatcher, TemplateMatcher>();
        services.AddSingleton<ITabularPdfExporter, TabularPdfExporter>();
        services.AddSingleton<ISshIdentityProbe, SshIdentityProbe>();
        services.AddScoped<IAuditService, AuditService>();
        // Requesting IEnumerable<IMetricCollector> returns all eight collectors in this order,
        // from IcmpCollector to TableCollector.
        services.AddSingleton<IMetricCollector, IcmpCollector>();
        services.AddSingleton<IMetricCollector, SystemInfoCollector>();
        services.AddSingleton<IMetricCollector, SshInfoCollector>();
        services.AddSingleton<IMetricCollector, InterfaceCollector>();
        services.AddSingleton<IMetricCollector, CiscoCollector>();
        services.AddSingleton<IMetricCollector, MikroTikCollector>();
        services.AddSingleton<IMetricCollector, TemplateMetricCollector>();
        services.AddSingleton<IMetricCollector, TableCollector>();
        // CollectionPersister is scoped, so each DI scope gets its own instance, unlike the
        // singleton engine around it.
        services.AddScoped<CollectionPersister>();
        // The concrete singleton is registered first so the two factory registrations below
        // resolve this same instance. Registering the interface or hosted service with the type
        // directly would create separate engines.
        services.AddSingleton<PollingEngine>();
        services.AddSingleton<IPollingEngine>(sp => sp.GetRequiredService<PollingEngine>());
        services.AddHostedService(sp => sp.GetRequiredService<PollingEngine>());

        // Alert engine + notification dispatcher
        services.AddSingleton<IAlertEngine, AlertEngine>();
        // Requesting IEnumerable<INotificationSender> returns all seven senders below in
        // registration order.
        services.AddSingleton<INotificationDispatcher, NotificationDispatcher>();
        services.AddSingleton<INotificationSender, EmailNotificationSender>();
        services.AddSingleton<INotificationSender, WebhookNotificationSender>();
        services.AddSingleton<INotificationSender, SlackNotificationSender>();
        services.AddSingleton<INotificationSender, TeamsNotificationSender>();
        services.AddSingleton<INotificationSender, DiscordNotificationSender>();
        services.AddSingleton<INotificationSender, SmsNotificationSender>();
        services.AddSingleton<INotificationSender, LogNotificationSender>();
        // Registers IHttpClientFactory, which nothing else registers.
        services.AddHttpClient();

        // DeviceService is scoped, so each scope gets its own instance along with the
        // NetMonDbContext it is constructed with.
        services.AddScoped<IDeviceService, DeviceService>();
        services.AddScoped<IMonitoringInstanceService, MonitoringInstanceService>();
        services.AddScoped<IInstanceChartService, InstanceChartService>();
        services.AddScoped<IConfigBackupService, ConfigBackupService>();
        services.AddScoped<IReportService, ReportService>();
        services.AddSingleton<TopologyService>();
        services.AddSingleton<IDiscoveryService, DiscoveryService>();
        services.AddSingleton<IPacketCaptureService, PacketCaptureService>();
        services.AddScoped<IAuthenticationService, AuthenticationService>();
        services.AddScoped<IUserService, UserService>();
        services.AddScoped<ICredentialService, CredentialService>();
        services.AddScoped<ISetupService, SetupService>();
        services.AddScoped<IRecordPurgeService, RecordPurgeService>();
        // The host starts hosted services in registration order, so these three start after the
        // PollingEngine registration above.
        services.AddHostedService<MaintenanceHostedService>();
        services.AddHostedService<CaptureHostedService>();
        services.AddHostedService<DiscoveryHostedService>();

        // SSH terminal
        services.AddSingleton<SshTerminalService>();

        // Returning the same collection lets further registrations be chained.
        return services;
    }
}
