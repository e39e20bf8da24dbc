using Microsoft.Extensions.Logging;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Services.Notifications;

/// <summary>
/// Log-only channel: writes the notification to the application log (and so to its log files)
/// instead of sending it anywhere; Major and Critical alerts as warnings, the rest as
/// information. Always succeeds, with "log" as its target.
/// </summary>
public sealed class LogNotificationSender : INotificationSender
{
    private readonly ILogger<LogNotificationSender> _logger;

    public LogNotificationSender(ILogger<LogNotificationSender> logger) => _logger = logger;

    public NotificationChannel Channel => NotificationChannel.LogOnly;

    public Task<NotificationDeliveryResult> SendAsync(NotificationRule rule, NotificationMessage message, CancellationToken ct = default)
    {
        var level = message.Severity >= AlertSeverity.Major ? LogLevel.Warning : LogLevel.Information;
        _logger.Log(level, "Notification '{Rule}': {Subject}{NewLine}{Body}", rule.Name, message.Subject, Environment.NewLine, message.Body);
        return Task.FromResult(new NotificationDeliveryResult(true, "log", null, null, TimeSpan.Zero));
    }
}
