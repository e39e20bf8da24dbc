/*
 * Builds the rule record the API returns by copying a stored notification rule field by field,
 * with the device ids supplied by the caller. The only fields not copied straight are the webhook
 * URL and the headers JSON, which first pass through MaskUrl and MaskHeaders.
 */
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
    /// Returns the URL unchanged when it is null or empty, is not an absolute URI, or has no query
    /// string; only a URL with a query gets masked.
    /// </summary>
    public static string? MaskUrl(string? url)
    {
        if (string.IsNullOrEmpty(url)) return url;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || string.IsNullOrEmpty(u.Query)) return url;
        // GetLeftPart(Path) keeps the scheme, the authority and the path and drops the query, so a
        // URL ending in /hook?k=v comes back ending in /hook?….
        return u.GetLeftPart(UriPartial.Path) + "?…";
    }

    /// <summary>
    /// Blank or whitespace input is returned as given without calling the transport helper; all
    /// other input goes to WebhookTransport.MaskHeaderJsonValues.
    /// </summary>
    public static string? MaskHeaders(string? json) =>
        string.IsNullOrWhiteSpace(json) ? json : NetMon.Core.Services.Notifications.WebhookTransport.MaskHeaderJsonValues(json);
}
