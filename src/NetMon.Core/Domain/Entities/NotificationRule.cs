using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Domain.Entities;

/// <summary>A notification rule - exactly one delivery channel per row (e-mail, SMS or webhook), with the situations it fires on, the devices it
/// applies to, and its anti-flood and quiet-hours settings.</summary>
public class NotificationRule : EntityBase, IAuditableEntity
{
    /// <summary>
    /// Display name only.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public NotificationChannel Channel { get; set; }
    public bool IsEnabled { get; set; } = true;

    /// <summary>Which situations (<see cref="NotificationTrigger"/>) this rule should go out on, as a flags bitmask (bit <c>1 &lt;&lt; trigger</c>)
    /// rather than one rule per situation.</summary>
    public int TriggerMask { get; set; } = 1;

    /// <summary>The lowest alert severity this rule sends for.</summary>
    public AlertSeverity MinimumSeverity { get; set; } = AlertSeverity.Warning;

    /// <summary>Whether critical notifications break through the quiet-hours window below.</summary>
    public bool QuietHoursOverrideOnCritical { get; set; } = true;

    /// <summary>The supported device filters. null on a given filter means "no constraint on that dimension". JSON arrays for the multi-valued ones.</summary>
    public string? DeviceIds { get; set; }
    public string? Tags { get; set; }

    /// <summary>Narrows matching to one category (network vs server vs workstation...) — null meaning "any category".</summary>
    public DeviceCategory? DeviceCategory { get; set; }

    /// <summary>Narrows matching to one or more sites (<see cref="Device.Site"/>, a JSON array matched as "any of these") — so one customer's alerts
    /// never page someone for a different customer's device.</summary>
    public string? Sites { get; set; }

    /// <summary>e-mail channel settings — null on every other channel. <c>EmailTo</c> uses commas to form a list of addresses.</summary>
    public string? EmailTo { get; set; }
    public string? EmailCc { get; set; }
    public string? SubjectTemplate { get; set; }

    /// <summary>webhook channel settings — the target URL and the request shape: <see cref="HttpMethod"/> defaults to POST with the body from
    /// <see cref="BodyTemplate"/>; <c>HeadersJson</c> is an optional JSON object of extra request headers.</summary>
    public string? WebhookUrl { get; set; }
    /// <summary>
    /// Used only by the webhook channel, and is ignored on every other channel.
    /// </summary>
    public string HttpMethod { get; set; } = "POST";
    public string? HeadersJson { get; set; }
    public string? BodyTemplate { get; set; }
    /// <summary>
    /// Applies only to webhook HTTPS calls: it accepts certificates that fail validation.
    /// </summary>
    public bool AllowUntrustedCertificate { get; set; }

    /// <summary>sms channel settings — the provider to go through and the phone number to send to.</summary>
    public string? SmsProvider { get; set; }
    public string? SmsTo { get; set; }

    /// <summary>Anti-flood. <c>ThrottleSeconds</c> is a minimum time between successive notifications from this rule; <c>MaxPerHour</c> caps total
    /// volume off this rule in any hour. 0 on either means "not enforced".</summary>
    public int ThrottleSeconds { get; set; }
    /// <summary>
    /// 0 on either of these means the limit is not enforced.
    /// </summary>
    public int MaxPerHour { get; set; }

    /// <summary>Whether this rule defers or skips sending during the quiet-hours window configured below.</summary>
    public bool RespectQuietHours { get; set; }

    /// <summary>Quiet-hours window start and end, as a time of day.</summary>
    public TimeSpan? QuietHoursStart { get; set; }
    /// <summary>
    /// A start later than the end, e.g. 22:00 to 06:00, describes a window that crosses midnight.
    /// </summary>
    public TimeSpan? QuietHoursEnd { get; set; }

    /// <summary>Per-rule health counters - a rule whose failure count keeps climbing points at a mis-configured channel.</summary>
    public DateTime? LastSentUtc { get; set; }
    /// <summary>
    /// Running totals for the rule, updated as sends happen; they are separate from the Logs rows.
    /// </summary>
    public int SentCount { get; set; }
    public int FailureCount { get; set; }
    public string? LastError { get; set; }

    /// <summary>
    /// Audit fields from IAuditableEntity.
    /// </summary>
    public int? CreatedByUserId { get; set; }
    public int? UpdatedByUserId { get; set; }

    public ICollection<NotificationLog> Logs { get; set; } = new List<NotificationLog>();

    /// <summary>Whether this rule opted into <paramref name="trigger"/> at all.</summary>
    public bool HandlesTrigger(NotificationTrigger trigger)
        => (TriggerMask & (1 << (int)trigger)) != 0;
}
