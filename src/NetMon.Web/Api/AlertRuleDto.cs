/*
 * Carries an alert rule between the API and the AlertRule entity in both directions. From copies
 * every stored field into a new payload, including counters such as TriggerCount and
 * LastTriggeredUtc. ApplyTo writes the editable values back onto a supplied entity. It leaves Id,
 * IsBuiltIn, LastEvaluatedUtc, LastTriggeredUtc and TriggerCount alone, so clients see those
 * values but cannot set them. Property initialisers fill in defaults for fields a client omits,
 * and ApplyTo clamps counts and timings before storing them.
 */
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Api;

/// <summary>
/// Alert-rule payload for create/update.
/// </summary>
public sealed class AlertRuleDto
{
    /// <summary>
    /// From fills this in, but ApplyTo never reads it, so the target entity's identity comes from
    /// whoever supplies the entity.
    /// </summary>
    public int   Id                 { get; set; }
    /// <summary>
    /// ApplyTo stores this trimmed, while From returns the name exactly as stored.
    /// </summary>
    public string Name   { get; set; } = string.Empty;
    public string? Description      { get; set; }
    public bool  IsEnabled          { get; set; } = true;
    public int   Priority           { get; set; } = 100;
    public AlertRuleScope Scope     { get; set; }
    public int?  DeviceId           { get; set; }
    public int?  InterfaceId        { get; set; }
    public int?  TemplateId         { get; set; }
    public DeviceCategory? DeviceCategory { get; set; }
    public DeviceVendor?   Vendor         { get; set; }
    public string? Tag              { get; set; }
    public string? ExcludedDeviceIds{ get; set; }
    public string? InterfaceNamePattern { get; set; }
    public bool  UplinksOnly        { get; set; }
    public AlertConditionType ConditionType { get; set; }
    public MetricKind MetricKind    { get; set; }
    public string? MetricKey        { get; set; }
    public ComparisonOperator Operator { get; set; }
    public double? Threshold        { get; set; }
    public double? SecondaryThreshold { get; set; }
    public double? ClearThreshold   { get; set; }
    public int? StateFrom           { get; set; }
    public int? StateTo             { get; set; }
    public string? LogPattern       { get; set; }
    public SyslogSeverity? MinimumLogSeverity { get; set; }
    public string? TrapOid          { get; set; }
    /// <summary>
    /// Defaults to 1 when omitted. ApplyTo raises anything below 1 to 1, so 0 or -5 is stored as 1.
    /// </summary>
    public int   ConsecutiveBreaches{ get; set; } = 1;
    public int   SustainedForSeconds{ get; set; }
    /// <summary>
    /// Defaults to 300 seconds when omitted. ApplyTo stores a negative value as 0.
    /// </summary>
    public int   NoDataAfterSeconds { get; set; } = 300;
    public int   ClearAfterSeconds  { get; set; }
    public bool  AutoResolve        { get; set; } = true;
    public bool  RestrictToActiveHours { get; set; }
    public TimeSpan? ActiveFrom     { get; set; }
    public TimeSpan? ActiveTo       { get; set; }
    /// <summary>
    /// 127 sets all seven low bits. ApplyTo copies this value without any range check, unlike the
    /// clamped numeric fields.
    /// </summary>
    public int   ActiveDaysMask     { get; set; } = 127;
    public bool  FlapDampingEnabled { get; set; }
    /// <summary>
    /// The flap defaults are 600, 5 and 1800. ApplyTo floors the window and the transition count at
    /// 1, but the suppression time only at 0.
    /// </summary>
    public int   FlapWindowSeconds  { get; set; } = 600;
    public int   FlapMaxTransitions { get; set; } = 5;
    public int   FlapSuppressSeconds{ get; set; } = 1800;
    public AlertSeverity Severity   { get; set; } = AlertSeverity.Warning;
    public string? MessageTemplate  { get; set; }
    public string? NotificationRuleIds { get; set; }
    public int   RenotifyIntervalSeconds { get; set; }
    public int   EscalateAfterSeconds { get; set; }
    public AlertSeverity? EscalationSeverity { get; set; }
    /// <summary>
    /// Only From writes this. ApplyTo ignores it, as it does the three evaluation fields below.
    /// </summary>
    public bool  IsBuiltIn          { get; set; }
    public DateTime? LastEvaluatedUtc { get; set; }
    public DateTime? LastTriggeredUtc { get; set; }
    public int   TriggerCount       { get; set; }

    /// <summary>
    /// Copies every property one to one, with no clamping or trimming, so the payload mirrors what
    /// is stored.
    /// </summary>
    public static AlertRuleDto From(AlertRule rule) => new()
    {
        Id = rule.Id,
        Name = rule.Name,
        Description = rule.Description,
        IsEnabled = rule.IsEnabled,
        Priority = rule.Priority,
        Scope = rule.Scope,
        DeviceId = rule.DeviceId,
        InterfaceId = rule.InterfaceId,
        TemplateId = rule.TemplateId,
        DeviceCategory = rule.DeviceCategory,
        Vendor = rule.Vendor,
        Tag = rule.Tag,
        ExcludedDeviceIds = rule.ExcludedDeviceIds,
        InterfaceNamePattern = rule.InterfaceNamePattern,
        UplinksOnly = rule.UplinksOnly,
        ConditionType = rule.ConditionType,
        MetricKind = rule.MetricKind,
        MetricKey = rule.MetricKey,
        Operator = rule.Operator,
        Threshold = rule.Threshold,
        SecondaryThreshold = rule.SecondaryThreshold,
        ClearThreshold = rule.ClearThreshold,
        StateFrom = rule.StateFrom,
        StateTo = rule.StateTo,
        LogPattern = rule.LogPattern,
        MinimumLogSeverity = rule.MinimumLogSeverity,
        TrapOid = rule.TrapOid,
        ConsecutiveBreaches = rule.ConsecutiveBreaches,
        SustainedForSeconds = rule.SustainedForSeconds,
        NoDataAfterSeconds = rule.NoDataAfterSeconds,
        ClearAfterSeconds = rule.ClearAfterSeconds,
        AutoResolve = rule.AutoResolve,
        RestrictToActiveHours = rule.RestrictToActiveHours,
        ActiveFrom = rule.ActiveFrom,
        ActiveTo = rule.ActiveTo,
        ActiveDaysMask = rule.ActiveDaysMask,
        FlapDampingEnabled = rule.FlapDampingEnabled,
        FlapWindowSeconds = rule.FlapWindowSeconds,
        FlapMaxTransitions = rule.FlapMaxTransitions,
        FlapSuppressSeconds = rule.FlapSuppressSeconds,
        Severity = rule.Severity,
        MessageTemplate = rule.MessageTemplate,
        NotificationRuleIds = rule.NotificationRuleIds,
        RenotifyIntervalSeconds = rule.RenotifyIntervalSeconds,
        EscalateAfterSeconds = rule.EscalateAfterSeconds,
        EscalationSeverity = rule.EscalationSeverity,
        IsBuiltIn = rule.IsBuiltIn,
        LastEvaluatedUtc = rule.LastEvaluatedUtc,
        LastTriggeredUtc = rule.LastTriggeredUtc,
        TriggerCount = rule.TriggerCount,
    };

    /// <summary>
    /// Overwrites every editable field, so a field left out of the payload takes its initialiser
    /// default, not the entity's previous value.
    /// </summary>
    public void ApplyTo(AlertRule rule)
    {
        // This is the only string that is normalised. Description, Tag, patterns and the ID lists
        // are stored verbatim.
        rule.Name = Name.Trim();
        rule.Description = Description;
        rule.IsEnabled = IsEnabled;
        rule.Priority = Priority;
        rule.Scope = Scope;
        rule.DeviceId = DeviceId;
        rule.InterfaceId = InterfaceId;
        rule.TemplateId = TemplateId;
        rule.DeviceCategory = DeviceCategory;
        rule.Vendor = Vendor;
        rule.Tag = Tag;
        rule.ExcludedDeviceIds = ExcludedDeviceIds;
        rule.InterfaceNamePattern = InterfaceNamePattern;
        rule.UplinksOnly = UplinksOnly;
        rule.ConditionType = ConditionType;
        rule.MetricKind = MetricKind;
        rule.MetricKey = MetricKey;
        rule.Operator = Operator;
        rule.Threshold = Threshold;
        rule.SecondaryThreshold = SecondaryThreshold;
        rule.ClearThreshold = ClearThreshold;
        rule.StateFrom = StateFrom;
        rule.StateTo = StateTo;
        rule.LogPattern = LogPattern;
        rule.MinimumLogSeverity = MinimumLogSeverity;
        rule.TrapOid = TrapOid;
        // Counts floor at 1 and durations floor at 0. For example, ConsecutiveBreaches 0 becomes
        // 1, SustainedForSeconds -30 becomes 0, and 3 or 45 pass through unchanged.
        rule.ConsecutiveBreaches = Math.Max(1, ConsecutiveBreaches);
        rule.SustainedForSeconds = Math.Max(0, SustainedForSeconds);
        rule.NoDataAfterSeconds = Math.Max(0, NoDataAfterSeconds);
        rule.ClearAfterSeconds = Math.Max(0, ClearAfterSeconds);
        rule.AutoResolve = AutoResolve;
        rule.RestrictToActiveHours = RestrictToActiveHours;
        rule.ActiveFrom = ActiveFrom;
        rule.ActiveTo = ActiveTo;
        rule.ActiveDaysMask = ActiveDaysMask;
        rule.FlapDampingEnabled = FlapDampingEnabled;
        // The window and transition limit use a minimum of 1 rather than 0. The suppression period
        // may be 0.
        rule.FlapWindowSeconds = Math.Max(1, FlapWindowSeconds);
        rule.FlapMaxTransitions = Math.Max(1, FlapMaxTransitions);
        rule.FlapSuppressSeconds = Math.Max(0, FlapSuppressSeconds);
        rule.Severity = Severity;
        rule.MessageTemplate = MessageTemplate;
        rule.NotificationRuleIds = NotificationRuleIds;
        // Both intervals are clamped only at 0. Values such as 0 pass through as given, and this
        // code attaches no further meaning to them.
        rule.RenotifyIntervalSeconds = Math.Max(0, RenotifyIntervalSeconds);
        rule.EscalateAfterSeconds = Math.Max(0, EscalateAfterSeconds);
        // The escalation severity is copied as given, with no check against Severity.
        rule.EscalationSeverity = EscalationSeverity;
    }
}
