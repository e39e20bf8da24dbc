using System.Diagnostics;
using MailKit.Net.Smtp;
using MimeKit;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Services.Notifications;

/// <summary>
/// E-mail channel: sends the rendered subject with its plain-text and HTML bodies to the rule's
/// EmailTo (and EmailCc) addresses, comma-separated, through the SMTP server of the Smtp.*
/// settings. Target is the list of addresses the message went to.
/// </summary>
public sealed class EmailNotificationSender : INotificationSender
{
    private readonly ISettingsProvider _settings;

    public EmailNotificationSender(ISettingsProvider settings) => _settings = settings;

    public NotificationChannel Channel => NotificationChannel.Email;

    public async Task<NotificationDeliveryResult> SendAsync(NotificationRule rule, NotificationMessage message, CancellationToken ct = default)
    {
        var to = Addresses(rule.EmailTo);
        var cc = Addresses(rule.EmailCc);
        var target = string.Join(", ", to.Concat(cc));

        var host = _settings.GetString("Smtp.Host");
        if (string.IsNullOrWhiteSpace(host))
            return new NotificationDeliveryResult(false, target, null, "No SMTP server is configured (Smtp.Host).", TimeSpan.Zero);
        if (to.Length == 0)
            return new NotificationDeliveryResult(false, target, null, "The rule has no recipient (EmailTo).", TimeSpan.Zero);

        var watch = Stopwatch.StartNew();
        try
        {
            var mail = new MimeMessage { Subject = message.Subject };
            foreach (var address in to) mail.To.Add(MailboxAddress.Parse(address));
            foreach (var address in cc) mail.Cc.Add(MailboxAddress.Parse(address));
            mail.Body = new BodyBuilder { TextBody = message.Body, HtmlBody = message.HtmlBody }.ToMessageBody();
            await SmtpDelivery.SendAsync(_settings, host, mail, ct);
            return new NotificationDeliveryResult(true, target, null, null, watch.Elapsed);
        }
        catch (SmtpCommandException ex)
        {
            // The server refused a command (sender, recipient or the message): its reply code is kept.
            return new NotificationDeliveryResult(false, target, (int)ex.StatusCode, ex.Message, watch.Elapsed);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new NotificationDeliveryResult(false, target, null, ex.Message, watch.Elapsed);
        }
    }

    private static string[] Addresses(string? list) => string.IsNullOrWhiteSpace(list)
        ? Array.Empty<string>()
        : list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
