namespace NetMon.Core.Common;

/// <summary>
/// One known setting: its key, where the Settings page groups it, its type and default, and the
/// range a value must lie in. DefaultValue repeats the fallback that the reading code passes to
/// <see cref="Abstractions.ISettingsProvider"/>, as text ("" when the code has none).
/// </summary>
public sealed record SettingDefinition(string Key, string Category, string DataType, string DefaultValue, string Description)
{
    /// <summary>Stored protected; DataType is <see cref="SettingDataTypes.Secret"/>.</summary>
    public bool IsSecret => DataType == SettingDataTypes.Secret;

    /// <summary>The value is read once at start, so a change needs a service restart.</summary>
    public bool RequiresRestart { get; init; }

    /// <summary>Inclusive bounds for an <see cref="SettingDataTypes.Int"/>; null = unbounded on that side.</summary>
    public long? Minimum { get; init; }
    public long? Maximum { get; init; }

    /// <summary>
    /// The environment variable that overrides the stored value: <c>NETMON_Settings__</c> followed by
    /// the key with each '.' written as "__" (Polling.PingCount -> NETMON_Settings__Polling__PingCount),
    /// the same shape as the host's other NETMON_ configuration variables.
    /// </summary>
    public string EnvironmentVariable => "NETMON_Settings__" + Key.Replace(".", "__", StringComparison.Ordinal);

    /// <summary>The override's value, read from the process environment at each call; null when unset.</summary>
    public string? EnvironmentValue => Environment.GetEnvironmentVariable(EnvironmentVariable);

    /// <summary>True while <see cref="EnvironmentVariable"/> is set (even to an empty string).</summary>
    public bool HasEnvironmentOverride => EnvironmentValue is not null;
}

/// <summary>The DataType strings the Settings page picks its editor by.</summary>
public static class SettingDataTypes
{
    public const string String = "string";
    public const string Int = "int";
    public const string Bool = "bool";
    /// <summary>A time of day, "hh:mm" (00:00 to 23:59:59); the page edits it as text.</summary>
    public const string TimeSpan = "timespan";
    public const string Secret = "secret";
}

/// <summary>
/// The catalogue of every setting the code reads through <see cref="Abstractions.ISettingsProvider"/>,
/// with the default the reading code passes and the range its clamps imply. The database is
/// seeded with one row per entry.
/// </summary>
public static class SettingDefinitions
{
    private static readonly SettingDefinition[] Definitions =
    [
        // ---- Polling (PollingOptions.FromSettings, IcmpCollector) ----
        Int("Polling.DefaultIntervalSeconds", 60, 10, null, "Seconds between polls of a device whose own and instance interval are 0."),
        Int("Polling.DefaultPingIntervalSeconds", 30, 5, null, "Seconds between pings of a device whose own and instance interval are 0."),
        Int("Polling.PingCount", 4, 1, 20, "Echo requests sent per ping probe."),
        Int("Polling.PingTimeoutMs", 1000, 100, 10000, "How long each echo request waits for its reply, in milliseconds."),
        Int("Polling.PingPayloadBytes", 32, 0, 1400, "Payload size of each echo request, in bytes."),
        Int("Polling.SnmpTimeoutMs", 2000, 200, 30000, "How long an SNMP request waits for the agent, in milliseconds."),
        Int("Polling.SnmpRetries", 1, 0, 5, "How often a timed-out SNMP request is sent again."),
        Int("Polling.MaxConcurrency", 32, 1, 512, "How many devices are polled at the same time.") with { RequiresRestart = true },
        Int("Polling.DownAfterFailures", 3, 1, 20, "Consecutive missed pings or polls before a device is marked down."),
        Int("Polling.InterfaceInventoryIntervalSeconds", 3600, 60, null, "Seconds between refreshes of a device's interface inventory."),
        Int("Polling.TableCollectionIntervalSeconds", 900, 60, null, "Seconds between collections of ARP, route, VLAN and neighbour tables."),
        Int("Polling.PollTimeoutSeconds", 120, 15, 600, "Wall-clock limit for one device's whole SNMP poll, in seconds."),

        // ---- Retention (MaintenanceHostedService) ----
        Int("Retention.RawMetricDays", 7, 1, null, "Days raw metric samples are kept before they are rolled up."),
        Int("Retention.FiveMinuteMetricDays", 60, 1, null, "Days five-minute metric roll-ups are kept."),
        Int("Retention.HourlyMetricDays", 400, 1, null, "Days hourly metric roll-ups are kept."),
        Int("Retention.DailyMetricDays", 1825, 1, null, "Days daily metric roll-ups are kept."),
        Int("Retention.SyslogDays", 30, 1, null, "Days syslog messages are kept."),
        Int("Retention.TrapDays", 30, 1, null, "Days SNMP traps are kept."),
        Int("Retention.FlowDays", 7, 1, null, "Days flow records are kept."),
        Int("Retention.AlertDays", 365, 1, null, "Days alerts are kept."),
        Int("Retention.AuditDays", 730, 1, null, "Days audit entries are kept."),
        Int("Retention.MonitorLogDays", 30, 1, null, "Days monitor-log entries are kept."),

        // ---- Alerting (MaintenanceHostedService, AlertEngine) ----
        Int("Alerting.HousekeepingIntervalSeconds", 60, 1, null, "Seconds between alert housekeeping passes."),
        Bool("Alerting.DependencySuppression", true, "Suppress alerts of devices that depend on a device that is down."),

        // ---- Backup (MaintenanceHostedService) ----
        Bool("Backup.ScheduleEnabled", true, "Run scheduled configuration backups."),
        Int("Backup.IntervalHours", 24, 1, null, "Hours between scheduled backups; 24 or more runs once a day at Backup.ScheduleTime."),
        new("Backup.ScheduleTime", "Backup", SettingDataTypes.TimeSpan, "02:00", "Local time of day (hh:mm) of the daily scheduled backup."),
        Text("Backup.LastScheduledRunUtc", "", "When the last scheduled backup run started (UTC, written by NetMon)."),

        // ---- Reports (ReportService) ----
        Text("Reports.Directory", "", "Folder report output is written to; empty uses the platform's report folder."),

        // ---- Smtp (ReportService.DeliverAsync, e-mail notifications) ----
        Text("Smtp.Host", "", "SMTP server for e-mail; empty turns e-mail delivery off."),
        Int("Smtp.Port", 587, 1, 65535, "SMTP server port; 465 connects with TLS at once."),
        Bool("Smtp.UseStartTls", true, "Upgrade the SMTP connection with STARTTLS when the server offers it."),
        Text("Smtp.From", "netmon@localhost", "Sender address of NetMon's e-mail."),
        Text("Smtp.Username", "", "SMTP user name; empty sends without signing in."),
        new("Smtp.Password", "Smtp", SettingDataTypes.Secret, "", "SMTP password, stored encrypted."),

        // ---- Security (AuthenticationService) ----
        Int("Security.SessionMinutes", 480, 5, 43200, "How long a sign-in session lasts without activity, in minutes."),
        Int("Security.MaxFailedLogins", 5, 1, null, "Consecutive wrong passwords before an account is locked."),
        Int("Security.LockoutMinutes", 15, 1, null, "How long a locked account stays locked, in minutes."),

        // ---- Setup (SetupService; written by the first-run setup) ----
        Bool("Setup.Completed", false, "First-run setup has been completed."),
        Text("Setup.CompletedUtc", "", "When first-run setup was completed (UTC)."),
        Text("Setup.AuthorizedBy", "", "Who accepted the authorisation to monitor this network."),
        Text("Setup.AuthorizedOrganisation", "", "The organisation the authorisation was accepted for."),
        Text("Setup.AuthorizationAcceptedUtc", "", "When the authorisation to monitor was accepted (UTC)."),

        // ---- General (SetupService) ----
        Bool("General.AuthorizationAccepted", false, "The authorisation to monitor this network has been accepted."),

        // ---- Terminal (SshTerminalService) ----
        Int("Terminal.MaxSessionsPerUser", 3, 1, null, "Open SSH terminal sessions allowed per user."),
        Int("Terminal.MaxSessions", 20, 1, null, "Open SSH terminal sessions allowed in total."),
        Int("Terminal.IdleTimeoutMinutes", 30, 1, null, "Minutes without input after which a terminal session is closed."),
        Int("Terminal.MaxSessionMinutes", 480, 1, null, "Longest a terminal session may stay open, in minutes."),
        Int("Terminal.ConnectTimeoutSeconds", 15, 1, null, "How long opening a terminal's SSH connection may take, in seconds."),
    ];

    private static readonly Dictionary<string, SettingDefinition> ByKey =
        Definitions.ToDictionary(d => d.Key, StringComparer.Ordinal);

    /// <summary>Every known setting, in catalogue order.</summary>
    public static IReadOnlyList<SettingDefinition> All => Definitions;

    /// <summary>The definition of a known key (keys are case-sensitive).</summary>
    /// <exception cref="KeyNotFoundException">The key is not in the catalogue.</exception>
    public static SettingDefinition Get(string key) =>
        ByKey.TryGetValue(key, out var definition)
            ? definition
            : throw new KeyNotFoundException($"'{key}' is not a known setting.");

    public static bool TryGet(string key, out SettingDefinition definition) =>
        ByKey.TryGetValue(key, out definition!);

    /// <summary>The category is the key's first segment ("Polling" for "Polling.PingCount").</summary>
    private static string CategoryOf(string key) => key[..key.IndexOf('.')];

    private static SettingDefinition Int(string key, int defaultValue, long? minimum, long? maximum, string description) =>
        new(key, CategoryOf(key), SettingDataTypes.Int, defaultValue.ToString(System.Globalization.CultureInfo.InvariantCulture), description)
        {
            Minimum = minimum,
            Maximum = maximum,
        };

    /// <summary>Bool defaults are written as "True"/"False", as the Settings page writes them.</summary>
    private static SettingDefinition Bool(string key, bool defaultValue, string description) =>
        new(key, CategoryOf(key), SettingDataTypes.Bool, defaultValue ? bool.TrueString : bool.FalseString, description);

    private static SettingDefinition Text(string key, string defaultValue, string description) =>
        new(key, CategoryOf(key), SettingDataTypes.String, defaultValue, description);
}
