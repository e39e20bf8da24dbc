/*
 * Contract for a single notification delivery channel.
 */
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

/// <summary>
/// One implementation per delivery channel.
/// </summary>
public interface INotificationSender
{
    /// <summary>
    /// The channel this sender delivers on.
    /// </summary>
    NotificationChannel Channel { get; }
    /// <summary>
    /// Sends one message under a rule and returns its delivery result.
    /// </summary>
    Task<NotificationDeliveryResult> SendAsync(NotificationRule rule, NotificationMessage message, CancellationToken ct = default);
}
