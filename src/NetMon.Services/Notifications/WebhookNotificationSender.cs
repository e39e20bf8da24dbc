using System.Text.Json;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Services.Notifications;

/// <summary>
/// Webhook channel: sends the notification to any HTTP(S) endpoint, shaped by the rule: the
/// WebhookUrl, its HttpMethod (POST by default; GET and HEAD carry no body), the extra request
/// headers of HeadersJson (a JSON object), and the body of BodyTemplate with the message's
/// placeholders ({device}, {ip}, {severity}...) filled in. Without a template the body is a JSON
/// object with subject, body, severity, trigger and every placeholder. AllowUntrustedCertificate
/// accepts server certificates that fail validation.
/// </summary>
public sealed class WebhookNotificationSender : INotificationSender
{
    private readonly IHttpClientFactory _httpClientFactory;

    public WebhookNotificationSender(IHttpClientFactory httpClientFactory) => _httpClientFactory = httpClientFactory;

    public NotificationChannel Channel => NotificationChannel.Webhook;

    public async Task<NotificationDeliveryResult> SendAsync(NotificationRule rule, NotificationMessage message, CancellationToken ct = default)
    {
        Dictionary<string, string> headers;
        try
        {
            headers = ParseHeaders(rule.HeadersJson);
        }
        catch (JsonException ex)
        {
            return new NotificationDeliveryResult(false, rule.WebhookUrl ?? string.Empty, null,
                "HeadersJson is not a JSON object of header names and values: " + ex.Message, TimeSpan.Zero);
        }

        var method = new HttpMethod(string.IsNullOrWhiteSpace(rule.HttpMethod) ? "POST" : rule.HttpMethod.Trim().ToUpperInvariant());
        var body = method == HttpMethod.Get || method == HttpMethod.Head ? null : Body(rule, message, headers);
        var client = rule.AllowUntrustedCertificate ? WebhookTransport.UntrustedClient : _httpClientFactory.CreateClient();
        return await WebhookTransport.SendAsync(client, rule.WebhookUrl, method, body, headers, ct);
    }

    private static string Body(NotificationRule rule, NotificationMessage message, Dictionary<string, string> headers)
    {
        if (string.IsNullOrWhiteSpace(rule.BodyTemplate))
        {
            return JsonSerializer.Serialize(new
            {
                subject = message.Subject,
                body = message.Body,
                severity = message.Severity.ToString(),
                trigger = message.Trigger.ToString(),
                placeholders = message.Placeholders
            }, WebhookTransport.Json);
        }

        // In a JSON body (the default content type) the values are escaped as JSON string content,
        // so a quote or a line break in an alert's text keeps the body valid JSON.
        var contentType = headers.FirstOrDefault(h => h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)).Value;
        if (contentType is not null && !contentType.Contains("json", StringComparison.OrdinalIgnoreCase))
            return NotificationDispatcher.Substitute(rule.BodyTemplate, message.Placeholders);

        var escaped = message.Placeholders.ToDictionary(p => p.Key, p => JsonSerializer.Serialize(p.Value, WebhookTransport.Json)[1..^1]);
        return NotificationDispatcher.Substitute(rule.BodyTemplate, escaped);
    }

    private static Dictionary<string, string> ParseHeaders(string? headersJson)
    {
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(headersJson)) return headers;
        using var document = JsonDocument.Parse(headersJson);
        if (document.RootElement.ValueKind != JsonValueKind.Object) throw new JsonException("not an object");
        foreach (var header in document.RootElement.EnumerateObject())
            headers[header.Name] = header.Value.ValueKind == JsonValueKind.String ? header.Value.GetString()! : header.Value.GetRawText();
        return headers;
    }
}
