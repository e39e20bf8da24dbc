using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using NetMon.Core.Abstractions;

namespace NetMon.Services.Notifications;

/// <summary>
/// Sends one message through the SMTP server that the Smtp.* settings name. The e-mail
/// notification sender and the report mail (ReportService) both go through it, so they follow the
/// same rules.
/// </summary>
internal static class SmtpDelivery
{
    /// <summary>
    /// Adds the sender (Smtp.From), connects to <paramref name="host"/> on Smtp.Port, signs in when
    /// Smtp.Username is set, sends and disconnects. Failures throw (MailKit's exceptions).
    /// </summary>
    public static async Task SendAsync(ISettingsProvider settings, string host, MimeMessage mail, CancellationToken ct)
    {
        mail.From.Add(MailboxAddress.Parse(settings.GetString("Smtp.From", "netmon@localhost")));
        using var client = new SmtpClient();
        var port = settings.GetInt("Smtp.Port", 587);
        // Port 465 uses TLS from the start; other ports use STARTTLS when the server offers
        // it, or plain text when Smtp.UseStartTls is false.
        var options = port == 465 ? SecureSocketOptions.SslOnConnect : settings.GetBool("Smtp.UseStartTls", true) ? SecureSocketOptions.StartTlsWhenAvailable : SecureSocketOptions.None;
        await client.ConnectAsync(host, port, options, ct);
        var user = settings.GetString("Smtp.Username");
        // Authentication runs only when a username is configured; a missing password is sent
        // as empty.
        if (!string.IsNullOrWhiteSpace(user)) await client.AuthenticateAsync(user, settings.GetSecret("Smtp.Password") ?? string.Empty, ct);
        await client.SendAsync(mail, ct);
        await client.DisconnectAsync(true, ct);
    }
}
