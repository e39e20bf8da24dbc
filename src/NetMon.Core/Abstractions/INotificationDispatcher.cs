using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

public interface INotificationDispatcher
{
    /// <summary>Routes an alert event through all enabled matching rules.</summary>
    Task DispatchAsync(NotificationTrigger trigger, Alert alert, Device device, CancellationToken ct = default);

    /// <summary>Sends a synthetic message through one specific rule and returns the outcome (UI test button).</summary>
    Task<NotificationDeliveryResult> SendTestAsync(NotificationRule rule, CancellationToken ct = default);

    /// <summary>
    /// Re-reads the rules so that edits to them take effect.
    /// </summary>
    Task ReloadRulesAsync(CancellationToken ct = default);
}
