/*
 * Builds the API view of a notification rule. From copies each stored setting as is, except the
 * webhook URL and the header JSON. Those two become presence flags, and the URL also gets a
 * preview from MaskUrl. Send counters and the last error pass through unchanged.
 */
using Microsoft.AspNetCore.Mvc;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Api;

/// <summary>
/// API view of a <see cref="NotificationRule"/>. The webhook URL and the
/// custom headers are not returned as stored: only whether they are set,
/// plus a masked preview of the URL.
/// </summary>
public sealed record NotificationRuleDto(
    int Id,
    string Name,
    string? Description,
    bool IsEnabled,
    NotificationChannel Channel,
    int TriggerMask,
    AlertSeverity MinimumSeverity,
    string? DeviceIds,
    string? Tags,
    DeviceCategory? DeviceCategory,
    string? Sites,
    string? EmailTo,
    string? EmailCc,
    string? SubjectTemplate,
    bool HasWebhookUrl,
    string? WebhookUrlPreview,
    string? HttpMethod,
    bool HasCustomHeaders,
    string? BodyTemplate,
    bool AllowUntrustedCertificate,
    string? SmsProvider,
    string? SmsTo,
    int ThrottleSeconds,
    int MaxPerHour,
    bool RespectQuietHours,
    TimeSpan? QuietHoursStart,
    TimeSpan? QuietHoursEnd,
    bool QuietHoursOverrideOnCritical,
    DateTime? LastSentUtc,
    int SentCount,
    int FailureCount,
    string? LastError)
{
    /// <summary>
    /// A URL or header string that is only whitespace counts as not set. MaskUrl returns null for
    /// exactly the same inputs, so HasWebhookUrl is false exactly when WebhookUrlPreview is null.
    /// </summary>
    public static NotificationRuleDto From(NotificationRule rule) => new(
        Id: rule.Id,
        Name: rule.Name,
        Description: rule.Description,
        IsEnabled: rule.IsEnabled,
        Channel: rule.Channel,
        TriggerMask: rule.TriggerMask,
        MinimumSeverity: rule.MinimumSeverity,
        DeviceIds: rule.DeviceIds,
        Tags: rule.Tags,
        DeviceCategory: rule.DeviceCategory,
        Sites: rule.Sites,
        EmailTo: rule.EmailTo,
        EmailCc: rule.EmailCc,
        SubjectTemplate: rule.SubjectTemplate,
        HasWebhookUrl: !string.IsNullOrWhiteSpace(rule.WebhookUrl),
        WebhookUrlPreview: MaskUrl(rule.WebhookUrl),
        HttpMethod: rule.HttpMethod,
        HasCustomHeaders: !string.IsNullOrWhiteSpace(rule.HeadersJson),
        BodyTemplate: rule.BodyTemplate,
        AllowUntrustedCertificate: rule.AllowUntrustedCertificate,
        SmsProvider: rule.SmsProvider,
        SmsTo: rule.SmsTo,
        ThrottleSeconds: rule.ThrottleSeconds,
        MaxPerHour: rule.MaxPerHour,
        RespectQuietHours: rule.RespectQuietHours,
        QuietHoursStart: rule.QuietHoursStart,
        QuietHoursEnd: rule.QuietHoursEnd,
        QuietHoursOverrideOnCritical: rule.QuietHoursOverrideOnCritical,
        LastSentUtc: rule.LastSentUtc,
        SentCount: rule.SentCount,
        FailureCount: rule.FailureCount,
        LastError: rule.LastError
    );

    internal static string? MaskUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        // A non-blank value that does not parse as an absolute URI, such as a relative path, gets
        // a fixed placeholder instead of any of its raw text.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed))
        {
            return "...";
        }

        return $"{parsed.Scheme}://{parsed.Host}/...";
    }
}
