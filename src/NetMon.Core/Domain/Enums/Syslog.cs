namespace NetMon.Core.Domain.Enums;

/// <summary>
/// Dialect a message arrived in. Inferred at ingest so the parsed message carries how it was parsed;
/// shown read-only in the UI.
/// </summary>
public enum SyslogFormat
{
    /// <summary>Could not be classified; stored raw and flagged for review.</summary>
    Unknown,
    /// <summary>RFC 3164 - the classic BSD syslog.</summary>
    Rfc3164,
    /// <summary>RFC 5424 - structured syslog with version, ISO timestamp and SD-element fields.</summary>
    Rfc5424,
    /// <summary>Cisco IOS/IOS-XE/NX-OS flavour, detected by its <c>%FACILITY-SEVERITY-MNEMONIC</c> inner body.</summary>
    CiscoIos,
    /// <summary>MikroTik RouterOS flavour, recognised by the topic tags MikroTik puts in the structured-data block.</summary>
    RouterOs
}

/// <summary>The seven severities from RFC 5424 section 6.2.1, most severe first.</summary>
public enum SyslogSeverity
{
    /// <summary>
    /// Lower numbers are more severe, so "at least Warning" means a value of 4 or less.
    /// </summary>
    Emergency = 0,
    Alert = 1,
    Critical = 2,
    Error = 3,
    Warning = 4,
    Notice = 5,
    Informational = 6,
    Debug = 7
}

/// <summary>
/// The twenty-four standard syslog facilities (RFC 5424, table 1).
/// </summary>
public enum SyslogFacility
{
    /// <summary>
    /// Values match the RFC facility codes; PRI = facility x 8 + severity, e.g. Local7 (23) with
    /// Error (3) gives 187.
    /// </summary>
    Kernel = 0,
    User = 1,
    Mail = 2,
    SystemDaemon = 3,
    Security = 4,
    Syslogd = 5,
    LinePrinter = 6,
    News = 7,
    Uucp = 8,
    Clock = 9,
    /// <summary>Security/authorisation</summary>
    SecurityAuth = 10,
    Ftp = 11,
    Ntp = 12,
    LogAudit = 13,
    LogAlert = 14,
    ClockDaemon = 15,
    Local0 = 16,
    Local1 = 17,
    Local2 = 18,
    Local3 = 19,
    Local4 = 20,
    Local5 = 21,
    Local6 = 22,
    Local7 = 23
}
