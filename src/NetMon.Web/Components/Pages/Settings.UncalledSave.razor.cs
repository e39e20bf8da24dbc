using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;

#nullable enable

namespace NetMon.Web.Components.Pages;

public partial class Settings : NetMonPage, IDisposable
{
    /// <summary>Identifies the settings tab area.</summary>
    private enum Tab { System, Credentials, Notifications, LogProfiles, Templates, Capture, Account }

    /// <summary>
    /// Writes each pending value through the settings provider, then reloads the provider and
    /// re-reads the settings list.
    /// </summary>
    private async Task SaveAsync(IServiceProvider services, CancellationToken ct)
    {
        var settingsProvider = services.GetRequiredService<ISettingsProvider>();
        // Iterates a copy of the pending entries, so the loop works on a fixed set across the
        // awaits.
        var pending = _pending.ToArray();
        foreach (var (key, value) in pending)
        {
            var setting = _settings.FirstOrDefault(s => s.Key == key);
            // A key with no matching entry in the loaded settings gives a null setting, so it is
            // stored as a plain value and never flags a restart.
            if (setting?.IsSecret == true)
            {
                await settingsProvider.SetSecretAsync(key, value, ct);
            }
            else
            {
                await settingsProvider.SetAsync(key, value, ct);
            }
            // Only ever turns the flag on: once any saved setting requires a restart, it stays
            // true.
            _restartNeeded = _restartNeeded || (setting?.RequiresRestart ?? false);
        }

        // Runs once, after all writes, before the list is refreshed.
        await settingsProvider.ReloadAsync(ct);
        _settings = await services.GetRequiredService<ISettingRepository>().ListAsync(null, ct);
    }
}
