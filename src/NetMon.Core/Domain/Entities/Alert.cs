using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Domain.Entities;

/// <summary>
/// An alert - a fired (or tracked) instance of an <see cref="AlertRule"/>, raised by
/// something the Alert Engine and Polling Engine already produce: a poll result, a
/// ping success/failure/timeout, a state change, a syslog or SNMP trap, or a
/// config-backup/IP-change event.
/// </summary>
/// <remarks>
/// Alerts are *deduplicated*: while an alert is open (<see cref="AlertState.Active"/>,
/// <see cref="AlertState.Acknowledged"/> or <see cref="AlertState.Suppressed"/>) the
/// engine will not raise a second one for the same thing - it bumps
/// <see cref="OccurrenceCount"/> and <see cref="LastOccurredUtc"/> on the existing
/// alert instead.
///
/// Two shapes of alert are supported:
///   * <b>Rule-driven</b> (a <see cref="RuleId"/>) - the standard "X went above Y for
///     Z seconds"/"X has gone dark"/"log message matched"/"trap received" alerts.
///   * <b>Derived</b> (no <see cref="RuleId"/>) - pings, state changes, and config /
///     IP-change events. <see cref="MetricKind"/> says which, and <see cref="MetricKey"/>
///     says exactly which instance (interface name, sensor name, log feature, trap OID).
///
/// <see cref="ParentAlertId"/> threads child alerts under a parent - e.g. a "down
/// because its parent stopped responding" alert hangs off the parent's "down" alert
/// rather than creating a separate top-level row.
/// </remarks>
public class Alert
{
    /// <summary>
    /// Long rather than int, since alerts accumulate one row per raise and, unlike rules, are not
    /// user-curated.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// The rule that produced this alert; null for the "derived" flavour (pings,
    /// state changes, config/IP-change events that didn't go through a built-in
    /// rule - see the class docs).
    /// </summary>
    public int? RuleId { get; set; }
    public AlertRule? Rule { get; set; }

    /// <summary>
    /// A short, stable key for "the same thing, again" - same rule + same device +
    /// same metric/interface/sensor/oid - used to find an already-open alert to
    /// fold a new occurrence into instead of raising a duplicate.
    /// </summary>
    public string Fingerprint { get; set; } = string.Empty;

    // ────────────────────────────────────────────────────────────────
    // Scope - what this alert is *about*. The device name and address are kept
    // as snapshots alongside the optional ids, so the alert record still reads
    // sensibly after the device is gone.
    // ────────────────────────────────────────────────────────────────

    public int? DeviceId { get; set; }
    /// <summary>
    /// Device and Interface are optional navigations; DeviceName and IpAddress are the snapshots to
    /// read when the device row no longer exists.
    /// </summary>
    public Device? Device { get; set; }
    public string? DeviceName { get; set; }
    public string? IpAddress { get; set; }

    public int? InterfaceId { get; set; }
    public NetworkInterface? Interface { get; set; }

    /// <summary>
    /// How bad this is *right now* - escalated from the rule's base
    /// <see cref="AlertRule.Severity"/> if <see cref="AlertRule.EscalateAfterSeconds"/>
    /// elapses while it's still open/triggered.
    /// </summary>
    public AlertSeverity Severity { get; set; } = AlertSeverity.Warning;

    /// <summary>
    /// Dedup and IsOpen depend on this value; only Triggered, Acknowledged and Suppressed count as
    /// open.
    /// </summary>
    public AlertState State { get; set; }

    public string Title { get; set; } = string.Empty;

    /// <summary>A human-readable sentence - the *current* value / the breach, so the
    /// alert stands alone in a notification or the History page without the DB row.</summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>The rule's condition kind, copied here so the history/active views
    /// don't need to join <see cref="AlertRule"/> for a basic label/filter.</summary>
    public AlertConditionType ConditionType { get; set; }

    /// <summary>What kind of reading/value this is about.</summary>
    public MetricKind MetricKind { get; set; }

    /// <summary>
    /// The instance of the metric, when there is one: the interface name/index for
    /// an interface-utilisation rule, the sensor name for a sensor threshold, the
    /// log's program/feature for a log-pattern rule, the trap OID for a trap rule.
    /// Null for a device-wide metric (CPU%, memory%, uptime,...).
    /// </summary>
    public string? MetricKey { get; set; }

    /// <summary>
    /// The interface's display label + any extra context, serialized, so
    /// <see cref="AlertRule.MessageTemplate"/> (a free-text template) can interpolate it
    /// without a bespoke column per alert type - kept as JSON since the set of
    /// interesting fields differs per metric kind (an interface alert wants
    /// name/speed/operstatus; a sensor alert wants scale/value/unit...).
    /// </summary>
    public string? DetailsJson { get; set; }

    /// <summary>
    /// TriggerValue is the reading at first fire, CurrentValue the latest one, and ThresholdValue
    /// the line compared against; any of them may be null for event-style alerts with no numeric
    /// reading.
    /// </summary>
    public double? TriggerValue { get; set; }
    public double? ThresholdValue { get; set; }
    public double? CurrentValue { get; set; }

    // ────────────────────────────────────────────────────────────────
    // Lifecycle timestamps - OccurrenceCount/LastOccurredUtc record how
    // repeats of an open alert fold in.
    // ────────────────────────────────────────────────────────────────

    public DateTime RaisedUtc { get; set; } = DateTime.UtcNow;
    /// <summary>Updated in-place by the dedup path - "how recently did this fire" - vs RaisedUtc "when did it first fire".</summary>
    public DateTime LastOccurredUtc { get; set; } = DateTime.UtcNow;
    /// <summary>How many times this alert has fired while open, including the first.</summary>
    public int OccurrenceCount { get; set; } = 1;
    /// <summary>
    /// Null while the alert is open; Duration uses it as the end point once it is set.
    /// </summary>
    public DateTime? ResolvedUtc { get; set; }
    /// <summary>
    /// The acknowledgement fields are all nullable and are set together when someone acknowledges;
    /// an unacknowledged alert leaves every one null.
    /// </summary>
    public DateTime? AcknowledgedUtc { get; set; }
    public int? AcknowledgedByUserId { get; set; }
    /// <summary>Denormalised for the convention used by <see cref="AuditLog.Username"/> -
    /// keeps an acknowledgement log readable without a users join.</summary>
    public string? AcknowledgedByUsername { get; set; }
    public string? AcknowledgementNote { get; set; }

    /// <summary>
    /// Why this alert is currently <see cref="AlertState.Suppressed"/> rather than
    /// genuinely open - a maintenance window swallowed it, or flap damping kicked
    /// in - so "why isn't anything alerting?" is answerable without re-deriving it.
    /// </summary>
    public SuppressionReason SuppressionReason { get; set; }
    /// <summary>Set to the window's id when <see cref="SuppressionReason"/> is
    /// <see cref="SuppressionReason.MaintenanceWindow"/> - which window silenced this.</summary>
    public int? MaintenanceWindowId { get; set; }

    /// <summary>
    /// When this alert was raised as a consequence of another (e.g. a device going
    /// dark because its *parent device* is already down and unreachable) - the
    /// parent's alert id, so a grid view can roll child alerts up under the parent
    /// instead of listing them as independent problems.
    /// </summary>
    public long? ParentAlertId { get; set; }

    // ────────────────────────────────────────────────────────────────
    // Notification bookkeeping.
    // ────────────────────────────────────────────────────────────────

    public int NotificationsSent { get; set; }
    /// <summary>
    /// Paired with NotificationsSent and the rule's RenotifyIntervalSeconds to judge whether
    /// another notification is due.
    /// </summary>
    public DateTime? LastNotifiedUtc { get; set; }
    /// <summary>True once a "resolved" notification has gone out.</summary>
    public bool ResolutionNotified { get; set; }

    /// <summary>
    /// Initialised to an empty list so callers can add notification logs without a null check on a
    /// new alert.
    /// </summary>
    public ICollection<NotificationLog> Notifications { get; set; } = new List<NotificationLog>();

    /// <summary>
    /// Suppressed counts as open, so a maintenance-window or flap-damped alert still absorbs
    /// repeats through the fingerprint instead of a fresh alert being raised.
    /// </summary>
    public bool IsOpen => State is AlertState.Active or AlertState.Acknowledged or AlertState.Suppressed;

    /// <summary>
    /// An unresolved alert measures against the current clock, so this value grows on each read;
    /// raised at 10:00 and still open at 10:45 gives 45 minutes.
    /// </summary>
    public TimeSpan Duration => (ResolvedUtc ?? DateTime.UtcNow) - RaisedUtc;
}
