/*
 * Groups five UTC timestamps for maintenance tasks into one immutable value-equality record.
 */
namespace NetMon.Services.Hosting;

public sealed record MaintenanceStatus(
    DateTime LastAlertHousekeepingUtc,
    DateTime LastRetentionUtc,
    DateTime LastRollupUtc,
    DateTime LastBackupRunUtc,
    DateTime LastReportCheckUtc);
