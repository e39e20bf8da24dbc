using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using NetMon.Core.Domain.Entities;

namespace NetMon.Infrastructure.Data;

/// <summary>
/// The EF Core model of every NetMon entity on PostgreSQL. Registered scoped, so the repositories
/// and the unit of work of one scope share it. Enums are stored as their numbers, the *Json
/// properties as text, and every DateTime as timestamptz in UTC.
/// </summary>
public class NetMonDbContext(DbContextOptions<NetMonDbContext> options) : DbContext(options)
{
    public DbSet<Alert> Alerts => Set<Alert>();
    public DbSet<AlertRule> AlertRules => Set<AlertRule>();
    public DbSet<ArpEntry> ArpEntries => Set<ArpEntry>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<ConfigBackup> ConfigBackups => Set<ConfigBackup>();
    public DbSet<CustomOid> CustomOids => Set<CustomOid>();
    public DbSet<Device> Devices => Set<Device>();
    public DbSet<DeviceCredential> DeviceCredentials => Set<DeviceCredential>();
    public DbSet<DeviceDependency> DeviceDependencies => Set<DeviceDependency>();
    public DbSet<DeviceTemplate> DeviceTemplates => Set<DeviceTemplate>();
    public DbSet<DeviceTemplateMetric> DeviceTemplateMetrics => Set<DeviceTemplateMetric>();
    public DbSet<DiscoveryJob> DiscoveryJobs => Set<DiscoveryJob>();
    public DbSet<DiscoveryResult> DiscoveryResults => Set<DiscoveryResult>();
    public DbSet<InstanceChart> InstanceCharts => Set<InstanceChart>();
    public DbSet<InstanceChartSeries> InstanceChartSeries => Set<InstanceChartSeries>();
    public DbSet<MaintenanceWindow> MaintenanceWindows => Set<MaintenanceWindow>();
    public DbSet<MaintenanceWindowDevice> MaintenanceWindowDevices => Set<MaintenanceWindowDevice>();
    public DbSet<MapNodePosition> MapNodePositions => Set<MapNodePosition>();
    public DbSet<MetricSample> MetricSamples => Set<MetricSample>();
    public DbSet<MibModule> MibModules => Set<MibModule>();
    public DbSet<MibObject> MibObjects => Set<MibObject>();
    public DbSet<MonitorLogEntry> MonitorLogEntries => Set<MonitorLogEntry>();
    public DbSet<MonitorLogProfile> MonitorLogProfiles => Set<MonitorLogProfile>();
    public DbSet<MonitoringInstance> MonitoringInstances => Set<MonitoringInstance>();
    public DbSet<NetFlowRecord> FlowRecords => Set<NetFlowRecord>();
    public DbSet<NetworkInterface> Interfaces => Set<NetworkInterface>();
    public DbSet<NotificationLog> NotificationLogs => Set<NotificationLog>();
    public DbSet<NotificationRule> NotificationRules => Set<NotificationRule>();
    public DbSet<PacketCapture> PacketCaptures => Set<PacketCapture>();
    public DbSet<Report> Reports => Set<Report>();
    public DbSet<ReportRun> ReportRuns => Set<ReportRun>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<RolePermission> RolePermissions => Set<RolePermission>();
    public DbSet<RouteEntry> Routes => Set<RouteEntry>();
    public DbSet<RoutingNeighbor> RoutingNeighbors => Set<RoutingNeighbor>();
    public DbSet<Setting> Settings => Set<Setting>();
    public DbSet<SyslogEntry> SyslogEntries => Set<SyslogEntry>();
    public DbSet<TopologyLink> TopologyLinks => Set<TopologyLink>();
    public DbSet<TrapEntry> TrapEntries => Set<TrapEntry>();
    public DbSet<User> Users => Set<User>();
    public DbSet<UserSession> UserSessions => Set<UserSession>();
    public DbSet<VlanEntry> Vlans => Set<VlanEntry>();

    protected override void ConfigureConventions(ModelConfigurationBuilder configuration)
    {
        configuration.Properties<DateTime>().HaveConversion<UtcConverter>();
        configuration.Properties<DateTime?>().HaveConversion<NullableUtcConverter>();
    }

    protected override void OnModelCreating(ModelBuilder model)
    {
        model.Entity<Setting>().HasKey(s => s.Key);
        model.Entity<RolePermission>().HasKey(p => new { p.RoleId, p.Permission });
        model.Entity<MapNodePosition>().HasKey(p => new { p.Layout, p.DeviceId });
        model.Entity<MaintenanceWindowDevice>().HasKey(d => new { d.MaintenanceWindowId, d.DeviceId });

        model.Entity<Device>(device =>
        {
            device.HasMany(d => d.Dependencies).WithOne(d => d.Device).HasForeignKey(d => d.DeviceId);
            device.HasMany(d => d.Dependents).WithOne(d => d.DependsOnDevice).HasForeignKey(d => d.DependsOnDeviceId);
            device.HasIndex(d => d.IpAddress);
        });

        model.Entity<User>().HasIndex(u => u.Username).IsUnique();
        model.Entity<User>().HasIndex(u => u.ApiTokenHash);
        model.Entity<Role>().HasIndex(r => r.Name).IsUnique();
        model.Entity<UserSession>().HasIndex(s => s.TokenHash).IsUnique();
        model.Entity<MetricSample>().HasIndex(m => new { m.DeviceId, m.Kind, m.Rollup, m.TimestampUtc });
        model.Entity<SyslogEntry>().HasIndex(e => e.ReceivedUtc);
        model.Entity<TrapEntry>().HasIndex(e => e.ReceivedUtc);
        model.Entity<NetFlowRecord>().HasIndex(e => e.ReceivedUtc);
        model.Entity<MonitorLogEntry>().HasIndex(e => e.TimestampUtc);
        model.Entity<AuditLog>().HasIndex(e => e.TimestampUtc);
        // AuditLog.EntityType has no initialiser and AuditService passes null for entries about no entity.
        model.Entity<AuditLog>().Property(e => e.EntityType).IsRequired(false);

        // An optional reference is cleared in the database when its target row is deleted.
        foreach (var foreignKey in model.Model.GetEntityTypes().SelectMany(e => e.GetForeignKeys()))
        {
            if (!foreignKey.IsRequired)
            {
                foreignKey.DeleteBehavior = DeleteBehavior.SetNull;
            }
        }
    }

    /// <summary>Stores every DateTime as UTC; values of unspecified kind are taken as UTC already.</summary>
    internal sealed class UtcConverter() : ValueConverter<DateTime, DateTime>(
        v => ToUtc(v), v => DateTime.SpecifyKind(v, DateTimeKind.Utc));

    internal sealed class NullableUtcConverter() : ValueConverter<DateTime?, DateTime?>(
        v => v.HasValue ? ToUtc(v.Value) : v, v => v.HasValue ? DateTime.SpecifyKind(v.Value, DateTimeKind.Utc) : v);

    internal static DateTime ToUtc(DateTime value) =>
        value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);
}
