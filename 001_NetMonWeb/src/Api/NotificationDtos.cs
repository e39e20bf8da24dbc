using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Api;

public sealed record NotificationRuleDto(
    int Id, string Name, string? Description, bool IsEnabled, NotificationChannel Channel, int TriggerMask,
    AlertSeverity MinimumSeverity, IReadOnlyList<int> DeviceIds, string? Tags, DeviceCategory? DeviceCategory, string? Sites,
    string? EmailTo, string? EmailCc, string? SubjectTemplate,
    string? WebhookUrl, string? HeadersJson, string? HttpMethod, string? BodyTemplate, bool AllowUntrustedCertificate,
    string? SmsProvider, string? SmsTo, int ThrottleSeconds, int MaxPerHour, bool RespectQuietHours,
    TimeSpan? QuietHoursStart, TimeSpan? QuietHoursEnd, bool QuietHoursOverrideOnCritical,
    DateTime? LastFiredUtc, int SendsLastHour, bool HasError)
{
    // Headers usually carry an API key or bearer token, so the GET endpoint masks both the
    // header values and the URL's query string.
    public static NotificationRuleDto From(NotificationRule r, IReadOnlyList<int> deviceIds) => new(
        r.Id, r.Name, r.Description, r.IsEnabled, r.Channel, r.TriggerMask, r.MinimumSeverity, deviceIds, r.Tags, r.DeviceCategory, r.Sites,
        r.EmailTo, r.EmailCc, r.SubjectTemplate, MaskUrl(r.WebhookUrl), MaskHeaders(r.HeadersJson), r.HttpMethod, r.BodyTemplate, r.AllowUntrustedCertificate,
        r.SmsProvider, r.SmsTo, r.ThrottleSeconds, r.MaxPerHour, r.RespectQuietHours, r.QuietHoursStart, r.QuietHoursEnd,
        r.QuietHoursOverrideOnCritical, r.LastFiredUtc, r.SendsLastHour, r.HasError);

    /// <summary>
    /// Masks the query string only. A URL with a query comes back as its scheme, host, port and
    /// path plus "?…", and any fragment is dropped with it. Relative or unparseable URLs, and URLs
    /// without a query, are returned unchanged.
    /// </summary>
    public static string? MaskUrl(string? url)
    {
        if (string.IsNullOrEmpty(url)) return url;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || string.IsNullOrEmpty(u.Query)) return url;
        return u.GetLeftPart(UriPartial.Path) + "?…";
    }

    /// <summary>
    /// Null, empty or whitespace-only JSON is returned as is; anything else has its header values
    /// masked by WebhookTransport.
    /// </summary>
    public static string? MaskHeaders(string? json) =>
        string.IsNullOrWhiteSpace(json) ? json : NetMon.Core.Services.Notifications.WebhookTransport.MaskHeaderJsonValues(json);
}

/// <summary>
/// Create/update body for a notification rule. DeviceIds is a raw string here, not the list the DTO
/// returns, and is stored as given.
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
        // A non-null but blank value clears the stored value to null, so "omit" and "clear" are
        // distinct requests.
        if (WebhookUrl is not null) rule.WebhookUrl = string.IsNullOrWhiteSpace(WebhookUrl) ? null : WebhookUrl.Trim();
        if (HeadersJson is not null) rule.HeadersJson = string.IsNullOrWhiteSpace(HeadersJson) ? null : HeadersJson;
        // A blank method falls back to POST; others are trimmed and upper-cased, e.g. " put "
        // becomes "PUT".
        rule.HttpMethod = string.IsNullOrWhiteSpace(HttpMethod) ? "POST" : HttpMethod.Trim().ToUpperInvariant();
        rule.BodyTemplate = BodyTemplate;
        rule.AllowUntrustedCertificate = AllowUntrustedCertificate;
        rule.SmsProvider = SmsProvider;
        rule.SmsTo = SmsTo;
        // Negative throttle and hourly cap are clamped to 0 rather than rejected.
        rule.ThrottleSeconds = Math.Max(0, ThrottleSeconds);
        rule.MaxPerHour = Math.Max(0, MaxPerHour);
        rule.RespectQuietHours = RespectQuietHours;
        rule.QuietHoursStart = QuietHoursStart;
        rule.QuietHoursEnd = QuietHoursEnd;
        rule.QuietHoursOverrideOnCritical = QuietHoursOverrideOnCritical;
    }
}

public sealed record NotificationTestDto(bool Success, string? Target, int? ResponseCode, string? Error, double ElapsedMs)
{
    /// <summary>
    /// Only targets starting with "http" (which includes https) are masked; email and SMS targets
    /// pass through. Elapsed is rounded to one decimal, e.g. 12.345 ms becomes 12.3.
    /// </summary>
    public static NotificationTestDto From(NotificationDeliveryResult result) => new(
        result.Success,
        // A webhook URL test result can carry credentials in the query — mask it like the rule GET does.
        result.Target is { } t && t.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? NotificationRuleDto.MaskUrl(t) : result.Target,
        result.ResponseCode, result.Error, Math.Round(result.Elapsed.TotalMilliseconds, 1));
}
