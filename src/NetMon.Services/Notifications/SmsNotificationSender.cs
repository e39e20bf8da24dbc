using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Services.Notifications;

/// <summary>
/// SMS channel: posts <c>{"provider": SmsProvider, "to": SmsTo, "text": subject}</c> as JSON to the
/// SMS gateway at the rule's WebhookUrl. Only the one-line subject is sent, since a text message
/// is short. Target is the phone number.
/// </summary>
public sealed class SmsNotificationSender : INotificationSender
{
    private readonly IHttpClientFactory _httpClientFactory;

    public SmsNotificationSender(IHttpClientFactory httpClientFactory) => _httpClientFactory = httpClientFactory;

    public NotificationChannel Channel => NotificationChannel.Sms;

    public async Task<NotificationDeliveryResult> SendAsync(NotificationRule rule, NotificationMessage message, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(rule.SmsTo))
            return new NotificationDeliveryResult(false, string.Empty, null, "The rule has no phone number (SmsTo).", TimeSpan.Zero);

        var result = await WebhookTransport.PostJsonAsync(_httpClientFactory, rule.WebhookUrl,
            new { provider = rule.SmsProvider, to = rule.SmsTo.Trim(), text = message.Subject }, ct);
        return result with { Target = rule.SmsTo.Trim() };
    }
}
