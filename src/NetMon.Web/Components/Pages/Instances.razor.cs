using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Web.Components.Shared;

namespace NetMon.Web.Components.Pages;

/// <summary>
/// Every monitoring instance with its own numbers, and the place to add or retire one.
///
/// Nothing on this page changes what is monitored in the *current* instance until its
/// state is confirmed. Pausing an instance is destructive enough in effect that it is
/// never a single click.
/// </summary>
[Authorize(Policy = "DeviceView")]
[Route("/instances")]
[Instances.InteractiveServerRenderMode]
public class Instances : NetMonPage, IDisposable
{
    /// <summary>
    /// Shared selection of the instance the rest of the app is scoped to. This page only nudges it:
    /// it re-selects the current id after a state change, and falls back to SelectAll when the
    /// selected instance is deleted.
    /// </summary>
    [Inject] private NetMon.Web.Components.Shared.InstanceSwitcher.InstanceState Selection { get; set; } = default!;

    /// <summary>
    /// Instances in display order, SortOrder first and then name ignoring case. Each refresh
    /// replaces the whole list rather than changing it in place.
    /// </summary>
    private IReadOnlyList<MonitoringInstance> _instances = [];
    /// <summary>
    /// Summaries keyed by instance id. An instance can be missing here, for example while a refresh
    /// has already swapped in _instances but not yet this dictionary, so readers use
    /// GetValueOrDefault and fall back to the instance's own counts.
    /// </summary>
    private Dictionary<int, InstanceSummary> _summaries = [];

    // The editor doubles as the create form.
    private bool _editorOpen;
    /// <summary>
    /// Working copy bound to the editor inputs and also read by the delete dialog. An Id of 0 marks
    /// it as not yet created, which switches the modal title, the save call and whether Delete is
    /// offered.
    /// </summary>
    private MonitoringInstance _editor = new();
    /// <summary>
    /// True while SaveAsync runs; it disables the Save button and changes its text so the form is
    /// not submitted twice.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Message shown at the top of the editor; it is cleared on every open and at the start of each
    /// save.
    /// </summary>
    private string? _editorError;

    // State changes are named and explained before they happen.
    private bool _stateOpen;
    /// <summary>
    /// The state the confirmation dialog will apply; it drives the dialog's title, explanation and
    /// button text.
    /// </summary>
    private InstanceState _targetState;
    /// <summary>
    /// The instance the pending state change applies to. It is null until the first OpenState, and
    /// ConfirmStateAsync does nothing while it is null.
    /// </summary>
    private MonitoringInstance? _stateTarget;
    /// <summary>
    /// Reason typed in the state dialog; a blank or whitespace value is sent to the service as
    /// null.
    /// </summary>
    private string? _stateReason;
    /// <summary>
    /// Shared by the state and delete dialogs to disable their confirm buttons while a call is
    /// running.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// The delete dialog only opens from inside the editor, and CloseEditor clears this flag too.
    /// </summary>
    private bool _deleteOpen;
    /// <summary>
    /// Id of the instance that will receive the deleted instance's devices. A value of 0 means no
    /// other instance exists, and DeleteAsync refuses to proceed.
    /// </summary>
    private int _reassignTo;

    /// <summary>
    /// Background refresh timer, created after the first load and disposed with the page.
    /// </summary>
    private System.Threading.Timer? _timer;

    protected override async Task OnInitializedAsync()
    {
        await RefreshAsync();
        // The timer is created only after the first load has finished. Its refreshes pass quiet:
        // true, so they run without the loading spinner.
        _timer = CreateRefreshTimer(() => RefreshAsync(quiet: true), TimeSpan.FromSeconds(45));
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is released only on an explicit dispose, and the base class's disposal runs
        // afterwards in either case.
        if (disposing) _timer?.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Parameterless overload used on first load and after saves, state changes and deletes; unlike
    /// the timer's refresh, it asks for the spinner.
    /// </summary>
    private Task RefreshAsync() => RefreshAsync(quiet: false);

    /// <summary>
    /// showSpinner is the inverse of quiet. LoadingBlock is only told it is loading while no
    /// instances are held, so even a visible refresh keeps the existing cards on screen once the
    /// first load has succeeded.
    /// </summary>
    private Task RefreshAsync(bool quiet) => LoadAsync(async (services, ct) =>
    {
        var instances = services.GetRequiredService<IMonitoringInstanceService>();
        // includeDisabled is true so that disabled instances still get a card and can be enabled
        // again from this page.
        var all = await instances.ListAsync(includeDisabled: true, ct);

        _instances = all
            .OrderBy(i => i.SortOrder)
            .ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Summaries are collected in a local dictionary and assigned in one step at the end. The
        // cards therefore keep the previous figures until every summary has been read, and if a
        // call throws, _summaries is left as it was.
        var summaries = new Dictionary<int, InstanceSummary>(_instances.Count);
        foreach (var instance in _instances)
        {
            // One awaited call per instance, run one after another, so ten instances mean ten
            // sequential round trips on every refresh.
            summaries[instance.Id] = await instances.GetSummaryAsync(instance.Id, ct);
        }

        _summaries = summaries;
    }, showSpinner: !quiet);

    private void OpenCreate()
    {
        // New instances start enabled as a Tenant, with 60 s SNMP polling, 30 s pings and a
        // DownAfterFailures of 3. SortOrder places the new instance after the current last one:
        // with existing orders 0, 10 and 25 it gets 35, and with no instances it gets 0.
        _editor = new MonitoringInstance
        {
            State = InstanceState.Enabled,
            Kind = InstanceKind.Tenant,
            DefaultPollIntervalSeconds = 60,
            DefaultPingIntervalSeconds = 30,
            DownAfterFailures = 3,
            SortOrder = _instances.Count == 0 ? 0 : _instances.Max(i => i.SortOrder) + 10,
            Color = "#3b82f6"
        };
        _editorError = null;
        _editorOpen = true;
    }

    private async Task OpenEditAsync(MonitoringInstance instance)
    {
        // Re-read the row so nothing recorded for it since the page loaded is lost.
        var fresh = await InScopeAsync((services, ct) =>
            services.GetRequiredService<IMonitoringInstanceService>().GetAsync(instance.Id, ct));

        // If GetAsync returns null, the editor falls back to the instance object as it was loaded
        // into the list.
        _editor = fresh ?? instance;
        _editorError = null;
        _editorOpen = true;
    }

    private void CloseEditor()
    {
        _editorOpen = false;
        // Also closes the nested delete dialog, so cancelling the editor never leaves that dialog
        // behind.
        _deleteOpen = false;
    }

    private async Task SaveAsync()
    {
        _editorError = null;

        // Only the name is checked on the page; any rejection from the service reaches the user
        // through saved.Error further down.
        if (string.IsNullOrWhiteSpace(_editor.Name))
        {
            _editorError = "Give the instance a name.";
            return;
        }

        _saving = true;
        try
        {
            // isNew and makeDefault are read before any await, so the values used are the ones in
            // place when Save was pressed.
            var isNew = _editor.Id == 0;
            var makeDefault = _editor.IsDefault;

            var saved = await InScopeAsync((services, ct) =>
            {
                var instances = services.GetRequiredService<IMonitoringInstanceService>();
                // Both calls return a result that carries either an Error or the saved Value. The
                // Value supplies the id for the default step and the name for the toast.
                return isNew
                    ? instances.CreateAsync(_editor, ct)
                    : instances.UpdateAsync(_editor, ct);
            });

            // On failure the editor stays open showing the service's message, and no refresh
            // happens.
            if (saved.IsFailure)
            {
                _editorError = saved.Error;
                return;
            }

            // Making an instance the default is its own operation so that the one
            // instance that must always exist cannot be handed away by mistake.
            if (makeDefault && !isNew)
            {
                // For a new instance, the checkbox value travels only inside the object passed to
                // CreateAsync; this separate call runs only for instances that already exist.
                await InScopeAsync((services, ct) =>
                    services.GetRequiredService<IMonitoringInstanceService>()
                            .SetDefaultAsync(saved.Value.Id, ct));
            }

            Toast.Success(isNew
                ? $"{saved.Value.Name} was created."
                : $"{saved.Value.Name} was saved.");

            // The editor is closed before the reload, so the refreshed list appears without the
            // modal over it.
            _editorOpen = false;
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            // Any exception thrown during the save is caught here and shown as the editor's
            // message instead of escaping the click handler.
            _editorError = ex.Message;
        }
        finally
        {
            // Runs on every path, including the early return after a failed result, so the Save
            // button is always re-enabled.
            _saving = false;
        }
    }

    // ---- State changes --------------------------------------------------

    private void OpenState(MonitoringInstance instance, InstanceState state)
    {
        _stateTarget = instance;
        _targetState = state;
        // Moving to Paused or Disabled pre-fills the last recorded reason so it can be kept or
        // edited. Enabling starts with no reason.
        _stateReason = state == InstanceState.Enabled ? null : instance.StateReason;
        _stateOpen = true;
    }

    private async Task ConfirmStateAsync()
    {
        // Guards against a confirm before any instance has been chosen.
        if (_stateTarget is null) return;

        _busy = true;
        try
        {
            // Id, state and reason are copied into locals so the lambda passed to ActAsync works
            // with the values as they were confirmed, even if the dialog fields change while it
            // runs.
            var instanceId = _stateTarget.Id;
            var state = _targetState;
            var reason = string.IsNullOrWhiteSpace(_stateReason) ? null : _stateReason;

            // ActAsync receives both the service call and the success text, and returns whether
            // the call succeeded. For an instance named Lab moving to Paused, the text reads "Lab
            // is now paused."
            var ok = await ActAsync(
                (services, ct) => services.GetRequiredService<IMonitoringInstanceService>()
                                          .SetStateAsync(instanceId, state, reason, ct),
                $"{_stateTarget.Name} is now {state.ToString().ToLowerInvariant()}.");

            // On failure the dialog stays open with the entered reason still in place.
            if (ok)
            {
                _stateOpen = false;

                // If the instance that was paused is the one the services are currently
                // scoped to, re-resolve it so its own state shows straight away instead
                // waiting for the next refresh.
                Selection.Select(Selection.SelectedInstanceId);

                await RefreshAsync();
            }
        }
        finally
        {
            // Re-enables the dialog buttons whether ActAsync reports failure or throws.
            _busy = false;
        }
    }

    private void OpenDelete()
    {
        // The preferred target is the default instance other than the one being edited, then any
        // other instance in display order, and otherwise 0. For example, editing instance 3 among
        // 1 (default), 2 and 3 gives 1; with instance 3 alone it gives 0.
        _reassignTo = _instances.FirstOrDefault(i => i.IsDefault && i.Id != _editor.Id)?.Id
                      ?? _instances.FirstOrDefault(i => i.Id != _editor.Id)?.Id
                      ?? 0;
        _deleteOpen = true;
    }

    private async Task DeleteAsync()
    {
        // With nowhere to move the devices, the delete is refused before any service call is made.
        if (_reassignTo == 0)
        {
            Toast.Error("There is nowhere to move the devices to. Create another instance first.");
            return;
        }

        _busy = true;
        try
        {
            var instanceId = _editor.Id;
            var target = _reassignTo;

            var ok = await ActAsync(
                (services, ct) => services.GetRequiredService<IMonitoringInstanceService>()
                                          .DeleteAsync(instanceId, target, ct),
                $"{_editor.Name} was deleted and its devices were moved.");

            if (ok)
            {
                _deleteOpen = false;
                // Both the delete dialog and the editor close, because the edited instance no
                // longer exists.
                _editorOpen = false;

                // If the app was scoped to the deleted instance, the selection widens to all
                // instances instead of pointing at an id that is gone.
                if (Selection.SelectedInstanceId == instanceId)
                {
                    Selection.SelectAll();
                }

                await RefreshAsync();
            }
        }
        finally
        {
            _busy = false;
        }
    }

    // ---- Presentation ---------------------------------------------------

    private static string StateClass(InstanceState state) => state switch
    {
        InstanceState.Enabled => "up",
        InstanceState.Paused => "warn",
        _ => "down"
    };

    /// <summary>
    /// This property and the two below map Enabled and Paused explicitly and treat any other state
    /// as Disable. Like the title, they are evaluated on every render, even while the dialog is
    /// hidden.
    /// </summary>
    private string StateDialogTitle => _targetState switch
    {
        InstanceState.Enabled => $"Enable {_stateTarget?.Name}?",
        InstanceState.Paused => $"Pause {_stateTarget?.Name}?",
        _ => $"Disable {_stateTarget?.Name}?"
    };

    private string StateDialogExplanation => _targetState switch
    {
        InstanceState.Enabled =>
            "Polling, alerting and notifications resume for every device in this instance.",
        InstanceState.Paused =>
            "Collection continues so the history stays unbroken, but alerts stop being notified.",
        _ =>
            "Polling stops entirely for every device in this instance, and their open alerts are " +
            "suppressed. Nothing is deleted and the collected history is kept."
    };

    private string StateDialogAction => _targetState switch
    {
        InstanceState.Enabled => "Enable",
        InstanceState.Paused => "Pause",
        _ => "Disable"
    };

    /// <summary>
    /// Thresholds in practice: 99.5 gives "up", 95 gives "warn" and 89.9 gives "down". The same
    /// value also sets the bar width through Percent.
    /// </summary>
    private static string AvailabilityClass(double percent) => percent switch
    {
        >= 99 => "up",
        >= 90 => "warn",
        _ => "down"
    };

    /// <summary>
    /// Clamped to 0–100 and formatted with the invariant culture because the result ends up in a
    /// CSS width, where a decimal comma would not parse. For example, 104.2 gives "100%", 97.26
    /// gives "97.3%" and -3 gives "0%".
    /// </summary>
    private static string Percent(double value) =>
        Math.Clamp(value, 0, 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Used for counts, for ids in links and for input limits, so the text does not depend on the
    /// current culture.
    /// </summary>
    private static string Invariant(int value) =>
        value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    // ---- Markup ---------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(0, "Instances — ");
            title.AddContent(1, "NetMon");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(2, "\n\n");

        RenderHeader(builder);

        // LoadError comes from the base class and is shown above the grid; the grid below still
        // renders whatever was last loaded.
        if (LoadError != null)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "nm-alert danger");
            builder.AddAttribute(32, "role", "alert");
            builder.AddContent(33, "The instances could not be loaded: ");
            builder.AddContent(34, LoadError);
            builder.CloseElement();
        }

        builder.OpenComponent<LoadingBlock>(40);
        // The spinner replaces the content only while nothing has been loaded yet; later reloads
        // leave the cards in place.
        builder.AddComponentParameter(41, "Loading", Loading && _instances.Count == 0);
        builder.AddComponentParameter(42, "Message", "Reading the instances");
        builder.AddAttribute(43, "ChildContent", (RenderFragment)RenderInstances);
        builder.CloseComponent();
        builder.AddMarkupContent(44, "\n\n");

        // All three modals are always emitted and toggled through Visible. Each RenderModal claims
        // six sequence numbers, so 50 reserves 50–55 and the next literal is 56.
        RenderModal(builder, 50, _editorOpen,
            _editor.Id == 0 ? "Add a monitoring instance" : "Edit " + _editor.Name,
            CloseEditor, RenderEditor, size: "wide");
        builder.AddMarkupContent(56, "\n\n");

        RenderModal(builder, 60, _stateOpen, StateDialogTitle, () => _stateOpen = false, RenderStateDialog);
        builder.AddMarkupContent(66, "\n\n");

        // The delete title reads the editor's working copy, so it names the instance currently
        // open in the editor.
        RenderModal(builder, 70, _deleteOpen, "Delete " + _editor.Name + "?", () => _deleteOpen = false, RenderDeleteDialog);
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "nm-page-head");
        builder.AddMarkupContent(12, "<h1>Monitoring instances</h1>\n    ");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "nm-page-actions");
        // The Add button appears only for users meeting the DeviceEdit policy, while the page
        // itself needs only DeviceView.
        RenderAuthorized(builder, 15, "DeviceEdit", actions =>
            AddButton(actions, 0, "nm-btn nm-btn-primary nm-btn-sm", "Add instance", OnClick(OpenCreate)));
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderInstances(RenderTreeBuilder builder)
    {
        // With no instances, the empty state is rendered in place of the grid and the method
        // returns early.
        if (_instances.Count == 0)
        {
            builder.OpenComponent<EmptyState>(0);
            builder.AddComponentParameter(1, "Title", "No instances");
            builder.AddComponentParameter(2, "Description",
                "NetMon creates a default instance on first run. Add another to keep a site, tenant or lab separate.");
            builder.AddAttribute(3, "Actions", (RenderFragment)(actions =>
                AddButton(actions, 0, "nm-btn nm-btn-primary", "Add instance", OnClick(OpenCreate))));
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "nm-grid nm-grid-3");
        // Every card is emitted with the same sequence numbers, the usual pattern for markup
        // inside a loop. Without keys, cards are matched by position when the list changes.
        foreach (var instance in _instances)
        {
            RenderCard(builder, instance);
        }
        builder.CloseElement();
    }

    private void RenderCard(RenderTreeBuilder builder, MonitoringInstance instance)
    {
        // Null when no summary is stored for this instance; the fallbacks below then use counts
        // carried on the instance itself.
        var summary = _summaries.GetValueOrDefault(instance.Id);

        builder.OpenElement(20, "div");
        // Disabled instances are drawn faint; for any other state, the class string simply ends in
        // a trailing space.
        builder.AddAttribute(21, "class", "nm-card " + (instance.State == InstanceState.Disabled ? "nm-faint" : null));

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "nm-card-head");
        builder.OpenElement(24, "span");
        builder.AddAttribute(25, "class", "nm-instance-swatch");
        // Instances without a colour use the theme's accent variable.
        builder.AddAttribute(26, "style", "background:" + (instance.Color ?? "var(--nm-accent)"));
        builder.CloseElement();
        builder.AddMarkupContent(27, "\n                        ");
        builder.OpenElement(28, "span");
        builder.AddAttribute(29, "class", "nm-bold nm-truncate");
        builder.AddContent(30, instance.Name);
        builder.CloseElement();
        if (instance.IsDefault)
        {
            builder.AddMarkupContent(31, "<span class=\"nm-chip\" title=\"New devices land here by default\">Default</span>");
        }
        builder.AddMarkupContent(32, "<span class=\"nm-spacer\"></span>\n                        ");
        builder.OpenElement(33, "span");
        builder.AddAttribute(34, "class", "nm-badge " + StateClass(instance.State));
        builder.AddContent(35, instance.State);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(36, "\n\n                    ");

        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "nm-card-body");
        if (!string.IsNullOrWhiteSpace(instance.Description))
        {
            builder.OpenElement(39, "p");
            builder.AddAttribute(40, "class", "nm-small nm-muted");
            builder.AddContent(41, instance.Description);
            builder.CloseElement();
        }

        // The device and down counts fall back to the instance's own figures, while open alerts
        // show 0 when no summary is present.
        var devicesDown = summary?.DevicesDown ?? instance.DevicesDown;
        var openAlerts = summary?.OpenAlerts ?? 0;

        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "nm-grid nm-grid-3");
        RenderStat(builder, 44, "Devices", summary?.DeviceCount ?? instance.DeviceCount, null);
        // "is-down" and "is-warn" are added only for non-zero values. Each RenderStat takes six
        // sequence numbers, which is why the calls start at 44, 50 and 56.
        RenderStat(builder, 50, "Down", devicesDown, devicesDown > 0 ? "is-down" : null);
        RenderStat(builder, 56, "Alerts", openAlerts, openAlerts > 0 ? "is-warn" : null);
        builder.CloseElement();

        // The availability meter and the interface and latency figures need a summary and are left
        // out entirely when it is missing.
        if (summary is not null)
        {
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "nm-meter-row nm-mt");
            builder.AddMarkupContent(64, "<span class=\"nm-small nm-muted nm-nowrap\">Availability</span>\n                                ");
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "nm-meter");
            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "nm-meter-fill " + AvailabilityClass(summary.AvailabilityPercent));
            // The bar width uses the clamped Percent text, while the number beside the bar is
            // formatted separately and is not clamped.
            builder.AddAttribute(69, "style", "width:" + Percent(summary.AvailabilityPercent));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(70, "\n                                ");
            builder.OpenElement(71, "span");
            builder.AddAttribute(72, "class", "nm-small nm-num nm-nowrap");
            builder.AddContent(73, Formatting.Number(summary.AvailabilityPercent, 1));
            builder.AddContent(74, " %");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(75, "dl");
            builder.AddAttribute(76, "class", "nm-dl nm-mt");
            builder.AddMarkupContent(77, "<dt>Interfaces down</dt>\n                                ");
            builder.OpenElement(78, "dd");
            builder.AddAttribute(79, "class", "nm-num");
            builder.AddContent(80, Invariant(summary.InterfacesDown));
            builder.AddContent(81, " of ");
            builder.AddContent(82, Invariant(summary.InterfacesTotal));
            builder.CloseElement();
            builder.AddMarkupContent(83, "\n\n                                <dt>Average latency</dt>\n                                ");
            builder.OpenElement(84, "dd");
            builder.AddAttribute(85, "class", "nm-num");
            // A missing average latency is shown as a dash rather than as 0 ms.
            builder.AddContent(86, summary.AverageLatencyMs is { } latency
                ? Formatting.Number(latency, 1) + " ms"
                : "—");
            builder.CloseElement();
            builder.CloseElement();
        }

        // The reason is shown only for paused or disabled instances that have one, with the time
        // of the state change as its tooltip.
        if (instance.State != InstanceState.Enabled && !string.IsNullOrWhiteSpace(instance.StateReason))
        {
            builder.OpenElement(87, "p");
            builder.AddAttribute(88, "class", "nm-small nm-muted nm-mt");
            builder.AddAttribute(89, "title", Formatting.FormatUtc(instance.StateChangedUtc));
            builder.AddContent(90, instance.StateReason);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(91, "\n\n                    ");

        builder.OpenElement(92, "div");
        builder.AddAttribute(93, "class", "nm-card-foot");
        builder.OpenElement(94, "a");
        builder.AddAttribute(95, "class", "nm-btn nm-btn-sm");
        // The Charts and Devices links pass the instance id as a query-string value, formatted
        // invariantly.
        builder.AddAttribute(96, "href", "/charts?instanceId=" + Invariant(instance.Id));
        builder.AddContent(97, "Charts");
        builder.CloseElement();
        builder.AddMarkupContent(98, "\n                        ");
        builder.OpenElement(99, "a");
        builder.AddAttribute(100, "class", "nm-btn nm-btn-sm");
        builder.AddAttribute(101, "href", "/devices?instanceId=" + Invariant(instance.Id));
        builder.AddContent(102, "Devices");
        builder.CloseElement();
        builder.AddMarkupContent(103, "\n                        <span class=\"nm-spacer\"></span>\n\n                        ");
        // The state and Edit buttons are wrapped in the DeviceEdit policy, so view-only users see
        // just the two links.
        RenderAuthorized(builder, 104, "DeviceEdit", buttons => RenderStateButtons(buttons, instance));
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderStateButtons(RenderTreeBuilder builder, MonitoringInstance instance)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "nm-btn-group");

        // Enabled offers Pause and Disable, Paused offers Enable and Disable, and any other state
        // offers only Enable. Each AddButton uses seven sequence numbers, which leaves room for
        // the markup at 9 and the buttons at 10, 17, 24 and 31.
        if (instance.State == InstanceState.Enabled)
        {
            AddButton(builder, 2, "nm-btn nm-btn-sm", "Pause",
                OnClick(() => OpenState(instance, InstanceState.Paused)),
                title: "Keep collecting but stop notifying");
            builder.AddMarkupContent(9, "\n                                    ");
            AddButton(builder, 10, "nm-btn nm-btn-sm", "Disable",
                OnClick(() => OpenState(instance, InstanceState.Disabled)),
                title: "Stop polling this instance entirely");
        }
        else
        {
            AddButton(builder, 17, "nm-btn nm-btn-sm", "Enable",
                OnClick(() => OpenState(instance, InstanceState.Enabled)),
                title: "Resume polling and alerting");

            if (instance.State == InstanceState.Paused)
            {
                AddButton(builder, 24, "nm-btn nm-btn-sm", "Disable",
                    OnClick(() => OpenState(instance, InstanceState.Disabled)));
            }
        }

        // Edit is always present, and it reloads the row through OpenEditAsync before showing the
        // editor.
        AddButton(builder, 31, "nm-btn nm-btn-sm", "Edit", OnClick(() => OpenEditAsync(instance)));
        builder.CloseElement();
    }

    private void RenderEditor(RenderTreeBuilder builder)
    {
        if (_editorError != null)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "nm-alert danger");
            builder.AddAttribute(2, "role", "alert");
            builder.AddContent(3, _editorError);
            builder.CloseElement();
        }

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "nm-form-grid");
        // The null-forgiving operator only silences the nullable warning. SaveAsync's
        // IsNullOrWhiteSpace check covers a null or blank name.
        RenderTextField(builder, 10, "instance-name", "Name",
            _editor.Name, value => _editor.Name = value!, placeholder: "Head office");
        // Label text is passed as markup, which is how the muted "(optional)" span ends up inside
        // the label. maxLength limits the browser input to 16 characters.
        RenderTextField(builder, 21, "instance-code", "Short code <span class=\"nm-muted\">(optional)</span>",
            _editor.Code, value => _editor.Code = value, placeholder: "HO", maxLength: "16");
        builder.CloseElement();

        RenderTextField(builder, 32, "instance-description", "Description",
            _editor.Description, value => _editor.Description = value, placeholder: "What this instance covers");

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "nm-form-grid");

        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "nm-field");
        builder.AddMarkupContent(47, Label("instance-kind", "Kind"));
        builder.OpenElement(48, "select");
        builder.AddAttribute(49, "id", "instance-kind");
        builder.AddAttribute(50, "class", "nm-input");
        // The select is bound by hand. FormatValue writes the current enum value, CreateBinder
        // parses the chosen option back into InstanceKind, and SetUpdatesAttributeName tells the
        // renderer that the browser changes value itself.
        builder.AddAttribute(51, "value", BindConverter.FormatValue(_editor.Kind));
        builder.AddAttribute(52, "onchange", EventCallback.Factory.CreateBinder(this, kind => _editor.Kind = kind, _editor.Kind));
        builder.SetUpdatesAttributeName("value");
        // One option per InstanceKind member, in order of their numeric values, with the member
        // name as both value and text.
        foreach (var kind in Enum.GetValues<InstanceKind>())
        {
            builder.OpenElement(53, "option");
            builder.AddAttribute(54, "value", kind);
            builder.AddContent(55, kind);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "nm-field");
        builder.AddMarkupContent(58, Label("instance-colour", "Colour"));
        builder.OpenElement(59, "input");
        builder.AddAttribute(60, "id", "instance-colour");
        builder.AddAttribute(61, "class", "nm-input");
        builder.AddAttribute(62, "type", "color");
        // A null colour is shown as the same blue the create form uses, but it stays null until
        // the picker is changed.
        builder.AddAttribute(63, "value", _editor.Color ?? "#3b82f6");
        builder.AddAttribute(64, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _editor.Color = e.Value?.ToString()));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(65,
            "<h3>Polling defaults</h3>\n    " +
            "<p class=\"nm-hint\">Devices in this instance use these unless they set their own.</p>\n\n    ");

        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", "nm-form-grid");
        // The limits reach the number input as min and max attributes: 10–86400 seconds for SNMP
        // polling and 5–86400 for pings.
        RenderNumberField(builder, 68, "instance-poll", "SNMP poll interval <span class=\"nm-muted\">(seconds)</span>",
            10, 86400, _editor.DefaultPollIntervalSeconds, value => _editor.DefaultPollIntervalSeconds = value);
        RenderNumberField(builder, 79, "instance-ping", "Ping interval <span class=\"nm-muted\">(seconds)</span>",
            5, 86400, _editor.DefaultPingIntervalSeconds, value => _editor.DefaultPingIntervalSeconds = value);
        builder.CloseElement();

        builder.OpenElement(90, "div");
        builder.AddAttribute(91, "class", "nm-form-grid");
        // Down after failures allows 1–100 and sort order allows 0–9999. Sort order feeds both the
        // ordering in RefreshAsync and the +10 step in OpenCreate.
        RenderNumberField(builder, 92, "instance-failures", "Down after failures",
            1, 100, _editor.DownAfterFailures, value => _editor.DownAfterFailures = value);
        RenderNumberField(builder, 103, "instance-sort", "Sort order",
            0, 9999, _editor.SortOrder, value => _editor.SortOrder = value);
        builder.CloseElement();

        builder.AddMarkupContent(114, "<h3>Contact</h3>\n\n    ");

        builder.OpenElement(115, "div");
        builder.AddAttribute(116, "class", "nm-form-grid");
        RenderTextField(builder, 117, "instance-contact", "Contact name",
            _editor.ContactName, value => _editor.ContactName = value);
        RenderTextField(builder, 128, "instance-email", "Contact e-mail",
            _editor.ContactEmail, value => _editor.ContactEmail = value, type: "email");
        builder.CloseElement();

        RenderTextField(builder, 139, "instance-location", "Location",
            _editor.Location, value => _editor.Location = value);

        builder.OpenElement(150, "div");
        builder.AddAttribute(151, "class", "nm-field");

        builder.OpenElement(152, "label");
        builder.AddAttribute(153, "class", "nm-check");
        builder.OpenElement(154, "input");
        builder.AddAttribute(155, "type", "checkbox");
        // Bound like the selects, with checked as the attribute the browser updates itself.
        builder.AddAttribute(156, "checked", BindConverter.FormatValue(_editor.SuppressNotifications));
        builder.AddAttribute(157, "onchange", EventCallback.Factory.CreateBinder(this, value => _editor.SuppressNotifications = value, _editor.SuppressNotifications));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(158, "\n            <span>Never send notifications for this instance</span>");
        builder.CloseElement();

        builder.AddMarkupContent(159,
            "\n        <p class=\"nm-hint\">\n            Alerts are still raised and shown; only delivery is stopped. Useful for a lab\n" +
            "            whose failures nobody needs to be paged about.\n        </p>\n\n        ");

        builder.OpenElement(160, "label");
        builder.AddAttribute(161, "class", "nm-check");
        builder.OpenElement(162, "input");
        builder.AddAttribute(163, "type", "checkbox");
        // Unlike the checkbox above, this one uses a plain change handler. The box's value arrives
        // as a boolean, so anything other than true clears IsDefault. Ticking it on an existing
        // instance leads to SetDefaultAsync on save.
        builder.AddAttribute(164, "checked", _editor.IsDefault);
        builder.AddAttribute(165, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _editor.IsDefault = e.Value is true));
        builder.CloseElement();
        builder.AddMarkupContent(166, "\n            <span>New devices land in this instance by default</span>");
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(167, "div");
        builder.AddAttribute(168, "class", "nm-modal-foot");
        // Delete is offered only for saved instances that are not the default, and only to users
        // meeting the DeviceDelete policy.
        if (_editor.Id != 0 && !_editor.IsDefault)
        {
            RenderAuthorized(builder, 169, "DeviceDelete", remove =>
                AddButton(remove, 0, "nm-btn nm-btn-danger", "Delete", OnClick(OpenDelete)));
        }
        builder.AddMarkupContent(172, "<span class=\"nm-spacer\"></span>\n        ");
        AddButton(builder, 173, "nm-btn", "Cancel", OnClick(CloseEditor));
        builder.AddMarkupContent(180, "\n        ");
        // While a save runs, the button reads "Saving" and is disabled.
        AddButton(builder, 181, "nm-btn nm-btn-primary", _saving ? "Saving" : "Save instance",
            OnClick(SaveAsync), disabled: _saving);
        builder.CloseElement();
    }

    private void RenderStateDialog(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "p");
        builder.AddContent(1, StateDialogExplanation);
        builder.CloseElement();

        // The field starts from the reason OpenState pre-filled, and it writes every change back
        // to _stateReason.
        RenderTextField(builder, 2, "instance-reason",
            "Reason <span class=\"nm-muted\">(recorded against the instance)</span>",
            _stateReason, value => _stateReason = value,
            placeholder: "Decommissioned, on hold, cut over to the new core");

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "nm-modal-foot");
        builder.AddMarkupContent(15, "<span class=\"nm-spacer\"></span>\n        ");
        AddButton(builder, 16, "nm-btn", "Cancel", OnClick(() => _stateOpen = false));
        builder.AddMarkupContent(23, "\n        ");
        // The button text matches the target state, and the button is disabled while _busy is set.
        AddButton(builder, 24, "nm-btn nm-btn-primary", StateDialogAction,
            OnClick(ConfirmStateAsync), disabled: _busy);
        builder.CloseElement();
    }

    private void RenderDeleteDialog(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0,
            "<p>\n        Deleting an instance does not delete its devices. Choose where they should go.\n    </p>\n\n    ");

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "nm-field");
        builder.AddMarkupContent(3, Label("instance-reassign", "Move its devices to"));
        builder.OpenElement(4, "select");
        builder.AddAttribute(5, "id", "instance-reassign");
        builder.AddAttribute(6, "class", "nm-input");
        // The select starts on the target OpenDelete chose; CreateBinder parses the chosen
        // option's value back into an int.
        builder.AddAttribute(7, "value", BindConverter.FormatValue(_reassignTo));
        builder.AddAttribute(8, "onchange", EventCallback.Factory.CreateBinder(this, value => _reassignTo = value, _reassignTo));
        builder.SetUpdatesAttributeName("value");
        // The instance being deleted is left out, so it cannot receive its own devices. Each
        // option shows DisplayName and carries the id as its value.
        foreach (var candidate in _instances.Where(i => i.Id != _editor.Id))
        {
            builder.OpenElement(9, "option");
            builder.AddAttribute(10, "value", candidate.Id);
            builder.AddContent(11, candidate.DisplayName);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "nm-modal-foot");
        builder.AddMarkupContent(14, "<span class=\"nm-spacer\"></span>\n        ");
        AddButton(builder, 15, "nm-btn", "Cancel", OnClick(() => _deleteOpen = false));
        builder.AddMarkupContent(22, "\n        ");
        AddButton(builder, 23, "nm-btn nm-btn-danger", "Delete instance",
            OnClick(DeleteAsync), disabled: _busy);
        builder.CloseElement();
    }

    /// <summary>
    /// Claims sequence through sequence + 5. Size at +2 is added only when given, and the other
    /// parameters keep fixed offsets either way, so the diff stays stable.
    /// </summary>
    private void RenderModal(RenderTreeBuilder builder, int sequence, bool visible, string title,
        Action onClose, RenderFragment content, string? size = null)
    {
        builder.OpenComponent<Modal>(sequence);
        builder.AddComponentParameter(sequence + 1, "Visible", visible);
        if (size is not null)
        {
            builder.AddComponentParameter(sequence + 2, "Size", size);
        }
        builder.AddComponentParameter(sequence + 3, "Title", title);
        // onClose is wrapped with this page as the receiver, so closing a modal through its own
        // control re-renders the page.
        builder.AddComponentParameter(sequence + 4, "OnClose", EventCallback.Factory.Create(this, onClose));
        builder.AddAttribute(sequence + 5, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// AuthorizeView renders ChildContent only when the current user satisfies the named policy.
    /// The authentication state passed in is ignored, and the same fragment is returned. Uses
    /// sequence through sequence + 2.
    /// </summary>
    private static void RenderAuthorized(RenderTreeBuilder builder, int sequence, string policy, RenderFragment content)
    {
        builder.OpenComponent<AuthorizeView>(sequence);
        builder.AddComponentParameter(sequence + 1, "Policy", policy);
        builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment<AuthenticationState>)(_ => content));
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses six sequence numbers from sequence. The label is inserted as markup, and callers pass
    /// only fixed words.
    /// </summary>
    private static void RenderStat(RenderTreeBuilder builder, int sequence, string label, int value, string? modifier)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", "nm-stat");
        builder.AddMarkupContent(sequence + 2, $"<div class=\"nm-stat-label\">{label}</div>\n                                ");
        builder.OpenElement(sequence + 3, "div");
        builder.AddAttribute(sequence + 4, "class", modifier is null ? "nm-stat-value" : "nm-stat-value " + modifier);
        builder.AddContent(sequence + 5, Invariant(value));
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Uses eleven sequence numbers from sequence. type, placeholder and maxlength may be null;
    /// Blazor omits attributes whose value is null, so an unset type leaves the browser's text
    /// default.
    /// </summary>
    private void RenderTextField(RenderTreeBuilder builder, int sequence, string id, string label,
        string? value, Action<string?> setValue, string? placeholder = null, string? type = null, string? maxLength = null)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", "nm-field");
        builder.AddMarkupContent(sequence + 2, Label(id, label));
        builder.OpenElement(sequence + 3, "input");
        builder.AddAttribute(sequence + 4, "id", id);
        builder.AddAttribute(sequence + 5, "class", "nm-input");
        builder.AddAttribute(sequence + 6, "type", type);
        builder.AddAttribute(sequence + 7, "placeholder", placeholder);
        builder.AddAttribute(sequence + 8, "maxlength", maxLength);
        builder.AddAttribute(sequence + 9, "value", BindConverter.FormatValue(value));
        // The binder is given the current value, and on change it writes the parsed text back
        // through setValue.
        builder.AddAttribute(sequence + 10, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Same layout as RenderTextField. The value is formatted and parsed with the invariant
    /// culture, so the number input's text does not vary with the current culture.
    /// </summary>
    private void RenderNumberField(RenderTreeBuilder builder, int sequence, string id, string label,
        int min, int max, int value, Action<int> setValue)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", "nm-field");
        builder.AddMarkupContent(sequence + 2, Label(id, label));
        builder.OpenElement(sequence + 3, "input");
        builder.AddAttribute(sequence + 4, "id", id);
        builder.AddAttribute(sequence + 5, "class", "nm-input");
        builder.AddAttribute(sequence + 6, "type", "number");
        builder.AddAttribute(sequence + 7, "min", Invariant(min));
        builder.AddAttribute(sequence + 8, "max", Invariant(max));
        builder.AddAttribute(sequence + 9, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
        builder.AddAttribute(sequence + 10, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Uses seven sequence numbers from sequence. A null title is omitted; Blazor drops a false
    /// disabled attribute and renders it when the value is true.
    /// </summary>
    private static void AddButton(RenderTreeBuilder builder, int sequence, string cssClass, string text,
        EventCallback<MouseEventArgs> onClick, string? title = null, bool disabled = false)
    {
        builder.OpenElement(sequence, "button");
        builder.AddAttribute(sequence + 1, "type", "button");
        builder.AddAttribute(sequence + 2, "class", cssClass);
        builder.AddAttribute(sequence + 3, "title", title);
        builder.AddAttribute(sequence + 4, "onclick", onClick);
        builder.AddAttribute(sequence + 5, "disabled", disabled);
        builder.AddContent(sequence + 6, text);
        builder.CloseElement();
    }

    /// <summary>
    /// Handlers are created with the page as the receiver, so the page re-renders after each click,
    /// and for the async overload again once the task completes.
    /// </summary>
    private EventCallback<MouseEventArgs> OnClick(Action action) =>
        EventCallback.Factory.Create<MouseEventArgs>(this, action);

    private EventCallback<MouseEventArgs> OnClick(Func<Task> action) =>
        EventCallback.Factory.Create<MouseEventArgs>(this, action);

    /// <summary>
    /// Builds the label as a markup string, so the text may itself contain markup such as the muted
    /// unit hints.
    /// </summary>
    private static string Label(string id, string text) =>
        $"<label class=\"nm-label\" for=\"{id}\">{text}</label>\n            ";

    /// <summary>
    /// Lets the page carry its render mode as an attribute. It always reports interactive server
    /// rendering, which the click handlers and the refresh timer need in order to run over a live
    /// connection.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
