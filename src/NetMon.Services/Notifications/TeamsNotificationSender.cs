using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Services.Notifications;

/// <summary>
/// Microsoft Teams channel: posts the message to the rule's WebhookUrl (a Teams incoming webhook
/// or Power Automate workflow) as a MessageCard: the subject as title and summary, the body as
/// text, and the severity's colour.
/// </summary>
public sealed class TeamsNotificationSender : INotificationSender
{
    private readonly IHttpClientFactory _httpClientFactory;

    public TeamsNotificationSender(IHttpClientFactory httpClientFactory) => _httpClientFactory = httpClientFactory;

    public NotificationChannel Channel => NotificationChannel.MicrosoftTeams;

    public Task<NotificationDeliveryResult> SendAsync(NotificationRule rule, NotificationMessage message, CancellationToken ct = default)
        => WebhookTransport.PostJsonAsync(_httpClientFactory, rule.WebhookUrl, new Dictionary<string, string>
        {
            ["@type"] = "MessageCard",
            ["@context"] = "https://schema.org/extensions",
            ["themeColor"] = NotificationDispatcher.SeverityColor(message.Severity).TrimStart('#'),
            ["summary"] = message.Subject,
            ["title"] = message.Subject,
            // The card's text is Markdown, where a single line break does not show: each line
            // becomes a paragraph of its own.
            ["text"] = message.Body.ReplaceLineEndings("\n\n")
        }, ct);
}
