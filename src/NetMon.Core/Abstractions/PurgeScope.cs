namespace NetMon.Core.Abstractions;

/// <summary>Which stored data a purge applies to.</summary>
public enum PurgeScope
{
    /// <summary>
    /// Numeric values are explicit, so keep them stable if these values are stored or sent
    /// elsewhere.
    /// </summary>
    Syslog = 0,
    Alerts = 1,
    MonitorLog = 2,
    Traps = 3,
    Flows = 4
}
