using Microsoft.Extensions.DependencyInjection;
using NetMon.Web.Components.Layout;

namespace NetMon.Web.Components.Shared;

/// <summary>
/// The Web layer's view-state services, in one place so the composition root
/// stays a list of registrations rather than an accumulating implementation detail.
///
/// All three are per-Blazor-circuit (scoped in the Server deployment shape of this Web host —
/// NOT singletons): each browser session gets its own copy. They do not carry admin data across circuits,
/// so a shared singleton would be incorrect, not just wasteful.
/// </summary>
public static class NetMonUiServiceCollectionExtensions
{
    /// <summary>
    /// Call this once from the composition root. Scoped means one instance per circuit.
    /// ToastService is IDisposable, so the container disposes it when the circuit's scope ends,
    /// stopping its pending timers.
    /// </summary>
    public static IServiceCollection AddNetMonUi(this IServiceCollection services)
    {
        // Transient result messages — one instance per circuit.
        services.AddScoped<ToastService>();

        // The slim sidebar's preference, shared by the desktop rail, the mobile toggle and the keyboard shortcut.
        services.AddScoped<MainLayout.ShellState>();

        // The active monitoring instance Web pages act as — one per circuit, persisted per browser.
        services.AddScoped<InstanceSwitcher.InstanceState>();
        return services;
    }
}
