using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Domain.Entities;

/// <summary>One notification sent off a <see cref="NotificationRule"/>. Append-only, so a notification that was claimed to be sent can be checked
/// against what was actually delivered.</summary>
public class NotificationLog
{
    /// <summary>
    /// A long key, because log rows are append-only.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Nullable, so log rows outlive a deleted rule; Channel and Trigger hold a copy taken at send
    /// time.
    /// </summary>
    public int? RuleId { get; set; }
    public NotificationRule? Rule { get; set; }

    /// <summary>The alert that prompted this notification — null for a notification that wasn't triggered by one.</summary>
    public long? AlertId { get; set; }
    public Alert? Alert { get; set; }

    /// <summary>The Channel/Trigger this notification actually went out under — copied off the rule rather than left to be joined back
    /// later, so the log still shows it even if the owning rule has since been changed or deleted.</summary>
    public NotificationChannel Channel { get; set; }
    /// <summary>
    /// See Channel.
    /// </summary>
    public NotificationTrigger Trigger { get; set; }

    /// <summary>
    /// Delivery outcome; SentUtc stays null until the notification has actually gone out.
    /// </summary>
    public NotificationStatus Status { get; set; }

    /// <summary>The resolved destination — the actual e-mail addresses, webhook URL, or phone number this went out to.</summary>
    public string? Target { get; set; }

    /// <summary>
    /// Rendered text after the templates were applied, so it shows exactly what was sent.
    /// </summary>
    public string? Subject { get; set; }
    public string? Body { get; set; }

    public DateTime QueuedUtc { get; set; } = DateTime.UtcNow;
    public DateTime? SentUtc { get; set; }

    /// <summary>
    /// Delivery tries made so far; ResponseCode holds the last HTTP or provider code, when there is
    /// one.
    /// </summary>
    public int AttemptCount { get; set; }
    public int? ResponseCode { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>How long the delivery attempt took, in milliseconds.</summary>
    public int? DurationMs { get; set; }
}
