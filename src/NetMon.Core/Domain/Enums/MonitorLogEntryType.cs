namespace NetMon.Core.Domain.Enums;

/// <summary>Kind of event recorded in the monitor log.</summary>
public enum MonitorLogEntryType
{
    /// <summary>
    /// Members have no explicit values, so append new entry types to keep stored rows meaningful.
    /// </summary>
    PingProbe,
    SnmpPoll,
    StatusChange,
    ThresholdBreach,
    DiscoveryEvent,
    ConfigBackup,
    ServiceEvent,
    TraceRoute,
    PortCheck
}
