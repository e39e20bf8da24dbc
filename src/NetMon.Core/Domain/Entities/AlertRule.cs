using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Domain.Entities;

/// <summary>
/// An alert rule - the "if X is worse than Y for Z, alert W" definition the Alert
/// Engine evaluates against poll results, sysUpTime/ifOperStatus transitions, live
/// pings, SNMP traps, and syslog messages. Every rule type - CPU%, memory%, an
/// interface's utilisation/error-/discard-rate, device-down, "no data for N minutes",
/// a sensor threshold, or a log-/trap-derived condition - is just a different
/// <see cref="ConditionType"/>/<see cref="MetricKind"/> combination of the same row,
/// rather than a class per type.
/// </summary>
/// <remarks>
/// <see cref="Scope"/> makes a rule apply globally, or to every device matching a
/// category/vendor/tag filter, or to exactly one device/interface. Within a
/// device-scoped/filtered sweep, <see cref="ExcludedDeviceIds"/> lets a single
/// device opt out without touching the rule itself.
///
/// <see cref="SustainedForSeconds"/> + <see cref="ConsecutiveBreaches"/> + flap
/// damping (<see cref="FlapDampingEnabled"/>) are what separate "real problem" from
/// "the router hiccupped once".
///
/// <see cref="ClearThreshold"/> enables hysteresis (clear *before* the breach
/// threshold, e.g. trigger at 90% CPU but only resolve once it's back below 80%)
/// so a metric hovering right at the line doesn't strobe an alert.
///
/// <see cref="MessageTemplate"/> lets an operator tailor the alert
/// text/notification body without code changes.
/// </remarks>
public class AlertRule : EntityBase, IAuditableEntity
{
    /// <summary>
    /// Rule fields below are user-edited; the runtime and stats block further down is written by
    /// the engine.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    public bool IsEnabled { get; set; } = true;

    /// <summary>Relative priority of this rule among rules matching the same breach/event.</summary>
    public int Priority { get; set; } = 100;

    public AlertSeverity Severity { get; set; } = AlertSeverity.Warning;

    /// <summary>
    /// Scope decides which of DeviceId, InterfaceId, TemplateId and the category, vendor and tag
    /// filters are read; the others are ignored for that scope.
    /// </summary>
    public AlertRuleScope Scope { get; set; }

    /// <summary>Set when <see cref="Scope"/> is <see cref="AlertRuleScope.Device"/>/<see cref="AlertRuleScope.Interface"/>; ignored otherwise.</summary>
    public int? DeviceId { get; set; }
    public Device? Device { get; set; }

    /// <summary>Set when <see cref="Scope"/> is <see cref="AlertRuleScope.Interface"/> - the rule then targets one specific interface instead of "utilisation/errors on *this device*'s interfaces" generally.</summary>
    public int? InterfaceId { get; set; }

    /// <summary>Set when <see cref="Scope"/> is <see cref="AlertRuleScope.Template"/> - the rule targets every device running this template.</summary>
    public int? TemplateId { get; set; }

    /// <summary>
    /// Category, Vendor and Tag are the filter values for a filtered scope; a null field places no
    /// restriction on that attribute.
    /// </summary>
    public DeviceCategory? DeviceCategory { get; set; }
    public DeviceVendor? Vendor { get; set; }
    public string? Tag { get; set; }

    /// <summary>Comma-separated device ids to skip - lets one device opt out of a broad rule without disabling the rule itself or carving out a separate, narrower rule just for it.</summary>
    public string? ExcludedDeviceIds { get; set; }

    /// <summary>Optional, for InterfaceUtilization/InterfaceErrors/InterfaceDiscards - a simple wildcard ("Gi0/*", "*WAN*") to restrict which of a device's interfaces the rule evaluates; null/empty = all.</summary>
    public string? InterfaceNamePattern { get; set; }

    /// <summary>For InterfaceUtilization - restrict to uplinks only; false covers every interface.</summary>
    public bool UplinksOnly { get; set; }

    /// <summary>
    /// ConditionType together with MetricKind selects which of the condition-specific fields below
    /// are meaningful; fields for other condition types are ignored.
    /// </summary>
    public AlertConditionType ConditionType { get; set; }

    /// <summary>Which metric to watch; for an interface/sensor-scoped rule, <see cref="MetricKey"/> optionally narrows it to a specific instance rather than meaning "the device as a whole".</summary>
    public MetricKind MetricKind { get; set; }

    /// <summary>The specific metric instance (ifName/sensor name/log feature/trap OID, or a custom OID's key) - null = the device as a whole.</summary>
    public string? MetricKey { get; set; }

    /// <summary>
    /// Read only for log-pattern rules, alongside MinimumLogSeverity.
    /// </summary>
    public string? LogPattern { get; set; }

    /// <summary>For LogPattern - minimum syslog severity to consider - null = no minimum.</summary>
    public SyslogSeverity? MinimumLogSeverity { get; set; }

    /// <summary>
    /// Read only for trap rules; a matching alert carries this OID as its MetricKey.
    /// </summary>
    public string? TrapOid { get; set; }

    /// <summary>
    /// Between uses both Threshold (lower bound) and SecondaryThreshold (upper bound); the other
    /// operators compare against Threshold alone.
    /// </summary>
    public ComparisonOperator Operator { get; set; }

    /// <summary>The fire/breach threshold - interpretation depends on ConditionType: a percentage (0-100) for CPU/memory/utilisation/errors/discards, a temperature, a fan speed, a count of matching log lines/traps, or an absolute sensor value.</summary>
    public double? Threshold { get; set; }

    /// <summary>For Operator = Between - the upper bound of the range ("Threshold" is the lower bound) - e.g. "CPU between 70% and 90%".</summary>
    public double? SecondaryThreshold { get; set; }

    /// <summary>Hysteresis clear point - the alert resolves once the metric's back past THIS, not past Threshold, so a metric sitting right on Threshold doesn't strobe an alert on/off - e.g. trigger > 90 CPU, clear < 80. Null = clear at Threshold itself.</summary>
    public double? ClearThreshold { get; set; }

    /// <summary>For StateChange - the old value a state-transition alert applies to (e.g. "up" in "up" -> "down"); null = any old value.</summary>
    public int? StateFrom { get; set; }

    /// <summary>For StateChange - the new value that triggers this rule - see <see cref="StateFrom"/>.</summary>
    public int? StateTo { get; set; }

    /// <summary>Breach must be sustained this many seconds before the alert actually fires (the "for 5 minutes" part) - 0 = fire on the first breach observation.</summary>
    public int SustainedForSeconds { get; set; }

    /// <summary>Number of consecutive breaching observations required before the alert fires.</summary>
    public int ConsecutiveBreaches { get; set; } = 1;

    /// <summary>For NoData/DeviceDown-style rules - how long without any observation before "no data/device down" alerts.</summary>
    public int NoDataAfterSeconds { get; set; } = 300;

    /// <summary>How long the metric has to be back under Threshold (Operator-wise) before the alert auto-resolves - 0 = resolve as soon as one clear observation comes in.</summary>
    public int ClearAfterSeconds { get; set; }

    /// <summary>
    /// When false, an alert from this rule stays open until it is closed by hand, even after the
    /// metric clears.
    /// </summary>
    public bool AutoResolve { get; set; } = true;

    /// <summary>For LogPattern/TrapReceived rules - a rolling window over which <see cref="Operator"/>/<see cref="Threshold"/> counts matches - 0 = each matching message fires independently.</summary>
    public int SampleWindowSeconds { get; set; }

    /// <summary>Bitmask of which weekdays the rule is active on, if <see cref="RestrictToActiveHours"/> is set (bit 0 = Monday ... bit 6 = Sunday) - 127 (all days) by default, so a rule with no schedule always runs.</summary>
    public int ActiveDaysMask { get; set; } = 0b1111111;

    public bool RestrictToActiveHours { get; set; }

    /// <summary>Inclusive start of the daily active window - e.g. 09:00 to 17:00 to only alert during office hours on the allowed <see cref="ActiveDaysMask"/> days.</summary>
    public TimeSpan? ActiveFrom { get; set; }
    /// <summary>
    /// Pairs with ActiveFrom; both are consulted only when RestrictToActiveHours is set.
    /// </summary>
    public TimeSpan? ActiveTo { get; set; }

    /// <summary>Suppress notifications if the underlying condition has *flapped* more than <see cref="FlapMaxTransitions"/> times in the last <see cref="FlapWindowSeconds"/>.</summary>
    public bool FlapDampingEnabled { get; set; }
    /// <summary>
    /// Default damping: more than 5 transitions within 600 seconds suppresses notifications for
    /// 1800 seconds.
    /// </summary>
    public int FlapWindowSeconds { get; set; } = 600;
    public int FlapMaxTransitions { get; set; } = 5;
    public int FlapSuppressSeconds { get; set; } = 1800;

    /// <summary>Free-text template for the alert message; null = the built-in default for this rule's <see cref="ConditionType"/>.</summary>
    public string? MessageTemplate { get; set; }

    /// <summary>Comma-separated <see cref="NotificationRule"/> ids to notify on a new/updated alert.</summary>
    public string? NotificationRuleIds { get; set; }

    /// <summary>0 = notify once when the alert fires only; >0 = re-notify at roughly this cadence (in seconds) for as long as the alert stays open.</summary>
    public int RenotifyIntervalSeconds { get; set; }

    /// <summary>0 = no automatic escalation; >0 = once an open alert's age crosses this many seconds, its <see cref="Alert.Severity"/> is raised to <see cref="EscalationSeverity"/>.</summary>
    public int EscalateAfterSeconds { get; set; }
    /// <summary>
    /// Only used when EscalateAfterSeconds is above zero.
    /// </summary>
    public AlertSeverity? EscalationSeverity { get; set; }

    /// <summary>True for the seeded starter rules - they're editable/disableable like any other.</summary>
    public bool IsBuiltIn { get; set; }

    // ────────────────────────────────────────────────────────────────
    // Runtime/stats fields - updated by the engine as it evaluates, not user-edited.
    // ────────────────────────────────────────────────────────────────

    public DateTime? LastEvaluatedUtc { get; set; }
    /// <summary>
    /// LastTriggeredUtc and TriggerCount are engine-maintained statistics; edits through the rule
    /// form should not overwrite them.
    /// </summary>
    public DateTime? LastTriggeredUtc { get; set; }
    public int TriggerCount { get; set; }

    /// <summary>
    /// Creator and last editor ids; null when a change came from the system or from seeded data.
    /// </summary>
    public int? CreatedByUserId { get; set; }
    public int? UpdatedByUserId { get; set; }

    /// <summary>
    /// Initialised empty so new rules can be given alerts without a null check.
    /// </summary>
    public ICollection<Alert> Alerts { get; set; } = new List<Alert>();
}
