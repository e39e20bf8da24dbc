/*
 * Defines the input and test-result shapes for notification rules. NotificationRuleInput copies a
 * client's rule definition onto a NotificationRule entity, cleaning up the fields where a bad
 * value would matter when sending: it trims, upper-cases, falls back to defaults and clamps
 * numbers. NotificationTestDto turns a delivery attempt into a response, hiding URL targets before
 * they go back to the client.
 */
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Api;

/// <summary>
/// This input class has no Id. The rule being created or updated is chosen by whoever calls
/// ApplyTo.
/// </summary>
public sealed class NotificationRuleInput
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsEnabled { get; set; } = true;
    public NotificationChannel Channel { get; set; }
    public int TriggerMask { get; set; } = 1;
    public AlertSeverity MinimumSeverity { get; set; } = AlertSeverity.Warning;
    public string? DeviceIds { get; set; }
    public string? Tags { get; set; }
    public DeviceCategory? DeviceCategory { get; set; }
    public string? Sites { get; set; }
    public string? EmailTo { get; set; }
    public string? EmailCc { get; set; }
    public string? SubjectTemplate { get; set; }
    public string? WebhookUrl { get; set; }
    public string? HeadersJson { get; set; }
    public string HttpMethod { get; set; } = "POST";
    public string? BodyTemplate { get; set; }
    public bool AllowUntrustedCertificate { get; set; }
    public string? SmsProvider { get; set; }
    public string? SmsTo { get; set; }
    public int ThrottleSeconds { get; set; }
    public int MaxPerHour { get; set; }
    public bool RespectQuietHours { get; set; }
    public TimeSpan? QuietHoursStart { get; set; }
    public TimeSpan? QuietHoursEnd { get; set; }
    public bool QuietHoursOverrideOnCritical { get; set; } = true;

    // A null WebhookUrl or HeadersJson leaves the existing value.
    public void ApplyTo(NotificationRule rule)
    {
        rule.Name = Name.Trim();
        rule.Description = Description;
        rule.IsEnabled = IsEnabled;
        rule.Channel = Channel;
        rule.TriggerMask = TriggerMask;
        rule.MinimumSeverity = MinimumSeverity;
        rule.DeviceIds = DeviceIds;
        rule.Tags = Tags;
        rule.DeviceCategory = DeviceCategory;
        rule.Sites = Sites;
        rule.EmailTo = EmailTo;
        rule.EmailCc = EmailCc;
        rule.SubjectTemplate = SubjectTemplate;
        // An empty or whitespace string clears the stored URL. Any other value is trimmed before
        // it is stored.
        if (WebhookUrl is not null) rule.WebhookUrl = string.IsNullOrWhiteSpace(WebhookUrl) ? null : WebhookUrl.Trim();
        // Unlike the URL, header JSON is stored untrimmed, and it is not parsed or validated here.
        if (HeadersJson is not null) rule.HeadersJson = string.IsNullOrWhiteSpace(HeadersJson) ? null : HeadersJson;
        // " put " becomes "PUT" and a blank value becomes "POST". The method name is not checked
        // against a list of allowed verbs.
        rule.HttpMethod = string.IsNullOrWhiteSpace(HttpMethod) ? "POST" : HttpMethod.Trim().ToUpperInvariant();
        rule.BodyTemplate = BodyTemplate;
        rule.AllowUntrustedCertificate = AllowUntrustedCertificate;
        rule.SmsProvider = SmsProvider;
        rule.SmsTo = SmsTo;
        // Negative limits are stored as 0. For example, a ThrottleSeconds of -5 becomes 0.
        rule.ThrottleSeconds = Math.Max(0, ThrottleSeconds);
        rule.MaxPerHour = Math.Max(0, MaxPerHour);
        rule.RespectQuietHours = RespectQuietHours;
        // The start and end of quiet hours are copied as given, so nothing here requires start to
        // come before end.
        rule.QuietHoursStart = QuietHoursStart;
        rule.QuietHoursEnd = QuietHoursEnd;
        rule.QuietHoursOverrideOnCritical = QuietHoursOverrideOnCritical;
    }
}

public sealed record NotificationTestDto(bool Success, string? Target, int? ResponseCode, string? Error, double ElapsedMs)
{
    /// <summary>
    /// Elapsed time is rounded to one decimal place, so 12.36 ms becomes 12.4. The "http" prefix
    /// check ignores case and also matches "https" targets. Targets without that prefix pass
    /// through unmasked, and so does a null target.
    /// </summary>
    public static NotificationTestDto From(NotificationDeliveryResult result) => new(
        result.Success,
        // A webhook URL test result can carry credentials in the query — mask it like the rule GET does.
        result.Target is { } t && t.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? NotificationRuleDto.MaskUrl(t) : result.Target,
        result.ResponseCode, result.Error, Math.Round(result.Elapsed.TotalMilliseconds, 1));
}
