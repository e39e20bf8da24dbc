using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Services.Notifications;

/// <summary>
/// Slack channel: posts the message to the rule's WebhookUrl (a Slack incoming webhook) as
/// Slack's plain message, <c>{"text": ...}</c>, the subject in bold above the body.
/// </summary>
public sealed class SlackNotificationSender : INotificationSender
{
    private readonly IHttpClientFactory _httpClientFactory;

    public SlackNotificationSender(IHttpClientFactory httpClientFactory) => _httpClientFactory = httpClientFactory;

    public NotificationChannel Channel => NotificationChannel.Slack;

    public Task<NotificationDeliveryResult> SendAsync(NotificationRule rule, NotificationMessage message, CancellationToken ct = default)
        => WebhookTransport.PostJsonAsync(_httpClientFactory, rule.WebhookUrl,
            new { text = $"*{message.Subject}*\n{message.Body}" }, ct);
}
