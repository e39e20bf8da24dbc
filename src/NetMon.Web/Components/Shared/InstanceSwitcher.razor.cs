using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Components.Shared;

/// <summary>
/// Monitoring-instance switcher. It narrows the dashboards to a single
/// <see cref="MonitoringInstance"/>, or shows all of them, and marks the pills of
/// suspended instances.
///
/// Selection lives in <see cref="InstanceState"/>, a holder shared with other
/// components so they can move the selection as well.
/// </summary>
public class InstanceSwitcher : ComponentBase, IDisposable
{
    [Inject] private ILogger<InstanceSwitcher> Logger { get; set; } = default!;
    [Inject] private InstanceState Selection { get; set; } = default!;
    [Inject] private IServiceScopeFactory ScopeFactory { get; set; } = default!;

    /// <summary>Raised to the embedding page whenever the user picks a pill.</summary>
    [Parameter] public EventCallback<int?> OnChanged { get; set; }
    [Parameter] public bool AlwaysVisible { get; set; }

    /// <summary>
    /// Cancelled in Dispose so an instance load still running when the component goes away stops
    /// instead of finishing against a disposed component.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    private IReadOnlyList<MonitoringInstance> _instances = Array.Empty<MonitoringInstance>();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The row is hidden unless there are at least two instances, or AlwaysVisible is set and
        // at least one exists. An empty list, including the one left after a failed load, always
        // renders nothing.
        if (!(_instances.Count > 1 || (AlwaysVisible && _instances.Count > 0)))
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nm-instance-bar");
        builder.AddAttribute(2, "role", "group");
        builder.AddAttribute(3, "aria-label", "Monitoring instance");

        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "type", "button");
        // The "All" pill is active exactly when no instance is selected, matching
        // InstanceState.IsAllInstances.
        builder.AddAttribute(6, "class", "nm-instance-pill " + (Selection.SelectedInstanceId is null ? "active" : null));
        builder.AddAttribute(7, "title", "Show every monitoring instance");
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(null)));
        builder.AddMarkupContent(9, "<span class=\"nm-instance-swatch\" style=\"background: var(--nm-accent)\"></span>\n            ");
        builder.AddMarkupContent(10, "<span>All</span>");
        builder.CloseElement();

        foreach (var instance in _instances)
        {
            // Copied into a local so each onclick lambda captures its own instance's id.
            var instanceId = instance.Id;
            var active = Selection.SelectedInstanceId == instanceId ? "active" : null;
            var suspended = IsSuspended(instance) ? "disabled" : null;

            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "type", "button");
            // An empty active or suspended part leaves extra spaces in the class string, which the
            // browser ignores.
            builder.AddAttribute(13, "class", $"nm-instance-pill {active} {suspended}");
            builder.AddAttribute(14, "title", Tooltip(instance));
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(instanceId)));

            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "nm-instance-swatch");
            // Swatch only returns a hex literal or the accent variable, so nothing else from the
            // stored colour reaches the inline style.
            builder.AddAttribute(18, "style", "background: " + Swatch(instance));
            builder.CloseElement();
            builder.AddMarkupContent(19, "\n                ");

            builder.OpenElement(20, "span");
            builder.AddContent(21, instance.DisplayName);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Subscribed before loading so a selection made elsewhere during the load still triggers a
        // re-render. Dispose removes this handler; otherwise the shared holder would keep this
        // component alive.
        Selection.Changed += OnSelectionChanged;
        await LoadAsync();
    }

    public void Dispose()
    {
        Selection.Changed -= OnSelectionChanged;
        // Guarded so a token that is already cancelled is not cancelled again before it is
        // disposed.
        if (!_stopping.IsCancellationRequested) _stopping.Cancel();
        _stopping.Dispose();
    }

    /// <summary>Re-reads the instances and re-renders the pill row.</summary>
    public async Task RefreshAsync()
    {
        await LoadAsync();
        StateHasChanged();
    }

    private async Task LoadAsync()
    {
        try
        {
            // A fresh async scope per load keeps the service and its dependencies short-lived
            // instead of tying them to this component's lifetime.
            await using var scope = ScopeFactory.CreateAsyncScope();
            var service = scope.ServiceProvider.GetRequiredService<IMonitoringInstanceService>();

            // Disabled instances are listed too, so their pills can be shown as suspended.
            var instances = await service.ListAsync(includeDisabled: true, ct: _stopping.Token);

            // Sorted by SortOrder, then by Name ignoring case, so instances with equal SortOrder
            // still keep a stable pill order.
            _instances = instances
                .OrderBy(i => i.SortOrder)
                .ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (OperationCanceledException)
        {
            Logger.LogTrace("Loading the monitoring instances was cancelled while the circuit was closing.");
        }
        catch (Exception ex)
        {
            // The page must keep loading when instances cannot, so a failure here
            // hides the switcher rather than showing an error page.
            Logger.LogWarning(ex, "Could not load the monitoring instances for the switcher.");
            // Resetting to empty hides the switcher, because the visibility check needs at least
            // one instance.
            _instances = Array.Empty<MonitoringInstance>();
        }
    }

    private async Task SelectAsync(int? instanceId)
    {
        // The shared state changes first, so other listeners re-render before the parent's
        // OnChanged runs. Picking the pill that is already selected raises no Changed event, but
        // OnChanged still fires.
        Selection.Select(instanceId);
        await OnChanged.InvokeAsync(instanceId);
    }

    // Another component may move the selection, so re-render the pill row
    // whenever the shared state reports it.
    private void OnSelectionChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Any state other than Enabled counts as suspended, including Paused and any value added to
    /// the enum later.
    /// </summary>
    private static bool IsSuspended(MonitoringInstance instance) => instance.State != NetMon.Core.Domain.Enums.InstanceState.Enabled;

    /// <summary>The instance colour, falling back to the accent colour when none is usable.
    /// Applied as an inline background, so treat the stored value as untrusted.</summary>
    private static string Swatch(MonitoringInstance instance)
    {
        var colour = instance.Color?.Trim();
        return IsHexColour(colour) ? colour! : "var(--nm-accent)";
    }

    // Inline style values are written into the markup as-is, so anything that strays
    // beyond a hex literal could close or subvert the declaration. Swatch already
    // falls back to var(--nm-accent) when no colour is assigned.
    private static bool IsHexColour(string? value) =>
        !string.IsNullOrEmpty(value)
        && value[0] == '#'
        && (value.Length == 4 || value.Length == 7)
        && value.AsSpan(1).ToString().All(c => Uri.IsHexDigit(c));

    private static string Tooltip(MonitoringInstance instance)
    {
        var state = instance.State switch
        {
            NetMon.Core.Domain.Enums.InstanceState.Disabled => "disabled",
            NetMon.Core.Domain.Enums.InstanceState.Paused => "paused, notifications withheld",
            _ => "enabled"
        };

        var devices = instance.DeviceCount == 1 ? "1 device" : $"{instance.DeviceCount} devices";
        var reason = string.IsNullOrWhiteSpace(instance.StateReason) ? string.Empty : $" — {instance.StateReason}";

        return $"{instance.Name}: {state}, {devices}{reason}";
    }

    /// <summary>
    /// Selection of one monitoring instance, or all of them.
    /// </summary>
    public sealed class InstanceState
    {
        public int? SelectedInstanceId { get; private set; }

        public bool IsAllInstances => SelectedInstanceId is null;

        public event Action? Changed;

        public void Select(int? instanceId)
        {
            // Selecting the current value is a no-op, so subscribers only hear about real changes.
            if (SelectedInstanceId == instanceId) return;
            SelectedInstanceId = instanceId;
            Changed?.Invoke();
        }

        public void SelectAll() => Select(null);
    }
}
