namespace NetMon.Core.Domain.Enums;

/// <summary>How an alert rule evaluates a metric.</summary>
public enum AlertConditionType
{
    /// <summary>Value crosses a static numeric threshold.</summary>
    Threshold,
    /// <summary>Value enters or leaves a known set ("down", "warning").</summary>
    StateChange,
    /// <summary>No data for at least <c>DurationSeconds</c>.</summary>
    NoData,
    /// <summary>Change rate exceeds <c>ThresholdValue</c> per minute.</summary>
    RateOfChange,
    /// <summary>Syslog message contains a matching pattern.</summary>
    LogPattern,
    /// <summary>SNMP trap received with a matching varbind.</summary>
    TrapReceived,
    /// <summary>Target device cannot be reached.</summary>
    Unreachable,
    /// <summary>Configuration backup detected a delta.</summary>
    ConfigurationChanged,
    /// <summary>Flow rate exceeds a threshold.</summary>
    FlowThreshold,

    /// <summary>A metric reports a reset (a negative "reset" sample); operator and threshold are ignored.</summary>
    Anomaly
}

/// <summary>How the evaluated value is compared.</summary>
public enum ComparisonOperator
{
    /// <summary>
    /// Between and NotBetween compare against two bounds, while Contains, NotContains and
    /// RegexMatch only make sense on text values.
    /// </summary>
    GreaterThan,
    GreaterThanOrEqual,
    LessThan,
    LessThanOrEqual,
    Equal,
    NotEqual,
    Contains,
    NotContains,
    RegexMatch,
    Between,
    NotBetween
}

/// <summary>Where a rule applies.</summary>
public enum AlertRuleScope
{
    /// <summary>
    /// Declaration order matters only if numbers are stored; append new scopes at the end.
    /// </summary>
    Global,
    Device,
    DeviceCategory,
    Vendor,
    Tag,
    Interface,
    Template
}

/// <summary>How serious an alert is, least severe first.</summary>
public enum AlertSeverity
{
    /// <summary>
    /// Ordered least to most severe, so a numeric comparison such as severity &gt;= Major works;
    /// keep new levels in that order.
    /// </summary>
    Info,
    Warning,
    Minor,
    Major,
    Critical
}

/// <summary>Lifecycle state of an alert.</summary>
public enum AlertState
{
    /// <summary>
    /// Suppressed is a separate state, with the cause recorded in SuppressionReason.
    /// </summary>
    Active,
    Acknowledged,
    Resolved,
    Suppressed,
    Closed
}

/// <summary>Why an alert was suppressed rather than notified.</summary>
public enum SuppressionReason
{
    /// <summary>
    /// None is zero, so a default value means the alert was not suppressed.
    /// </summary>
    None,
    MaintenanceWindow,
    DependencyDown,
    FlapDamping,
    DuplicateOfParent,
    RuleDisabled,
    OutsideActiveHours,

    /// <summary>The device's monitoring instance is paused or disabled, so its alerts are not notified.</summary>
    InstanceNotEnabled
}
