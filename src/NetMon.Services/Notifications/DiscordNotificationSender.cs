using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Services.Notifications;

/// <summary>
/// Discord channel: posts the message to the rule's WebhookUrl (a Discord channel webhook) as
/// Discord's plain message, <c>{"content": ...}</c>, the subject in bold above the body.
/// </summary>
public sealed class DiscordNotificationSender : INotificationSender
{
    // Discord refuses a message whose content is longer than this.
    private const int MaxContentLength = 2000;

    private readonly IHttpClientFactory _httpClientFactory;

    public DiscordNotificationSender(IHttpClientFactory httpClientFactory) => _httpClientFactory = httpClientFactory;

    public NotificationChannel Channel => NotificationChannel.Discord;

    public Task<NotificationDeliveryResult> SendAsync(NotificationRule rule, NotificationMessage message, CancellationToken ct = default)
    {
        var content = $"**{message.Subject}**\n{message.Body}";
        if (content.Length > MaxContentLength) content = content[..(MaxContentLength - 1)] + "…";
        return WebhookTransport.PostJsonAsync(_httpClientFactory, rule.WebhookUrl, new { content }, ct);
    }
}
