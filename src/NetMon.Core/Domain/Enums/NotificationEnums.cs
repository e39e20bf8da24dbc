/*
 * Enums for sending notifications and building reports: the channel a notification goes out on,
 * its delivery state and the event that raises it, plus report output formats, run states,
 * schedules, report kinds and page layout.
 */
namespace NetMon.Core.Domain.Enums;

/// <summary>Transport used to deliver a notification.</summary>
public enum NotificationChannel
{
    Email,
    Webhook,
    Slack,
    MicrosoftTeams,
    Discord,
    Sms,
    LogOnly
}

public enum NotificationStatus
{
    Pending,
    Sent,
    Failed,
    Retrying,
    Skipped
}

/// <summary>Event that causes a notification to be sent.</summary>
public enum NotificationTrigger
{
    AlertRaised,
    AlertAcknowledged,
    AlertResolved,
    AlertEscalated,
    ReportReady,
    ConfigurationChanged
}

public enum ReportFormat
{
    Csv,
    Json,
    Html,
    Text,
    Pdf
}

public enum ReportRunStatus
{
    Pending,
    Running,
    Completed,
    Failed
}

public enum ReportSchedule
{
    /// <summary>
    /// Manual is value zero, so an unset ReportSchedule reads as Manual.
    /// </summary>
    Manual,
    Hourly,
    Daily,
    Weekly,
    Monthly
}

public enum ReportType
{
    DeviceAvailability,
    InterfaceBandwidth,
    AlertHistory,
    DeviceInventory,
    ConfigBackupStatus,
    SyslogSummary,
    TopTalkers,
    InterfaceErrors,
    CapacityPlanning,
    CustomMonitorLog
}

/// <summary>Report output page orientation.</summary>
public enum PageOrientation
{
    /// <summary>
    /// Landscape comes first, so it is the default orientation.
    /// </summary>
    Landscape,
    Portrait
}

public enum PaperSize
{
    /// <summary>
    /// A4 is value zero and so the default paper size.
    /// </summary>
    A4,
    Letter,
    A3,
    Legal
}
