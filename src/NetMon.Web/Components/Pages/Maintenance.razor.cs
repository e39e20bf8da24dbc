/*
 * Renders the maintenance-window admin page by hand on a RenderTreeBuilder and runs its create,
 * edit, enable/disable and delete actions. OnInitializedAsync loads the windows, the subset active
 * at load time, the site names and up to 1000 devices into fields that the render methods read.
 * OpenCreate or OpenEdit fills one shared editor state: the _editor entity plus separate
 * zone-local date, time and device-selection fields. The modal form binds to that state, and
 * SaveAsync validates it, converts the zone-local values to UTC and writes them. Every successful
 * write goes through InScopeAsync, commits the unit of work, asks the alert engine to reload its
 * rules and then reloads the page data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Web.Components.Shared;

namespace NetMon.Web.Components.Pages;

/// <summary>
/// Maintenance windows: time boxes during which selected devices are excused from
/// generating alerts.
/// </summary>
[Authorize(Policy = "MaintenanceEdit")]
[Route("/maintenance")]
[Maintenance.ServerRenderMode]
public class Maintenance : NetMonPage
{
    /// <summary>
    /// Pairs a day's checkbox label with the bit that day sets in RecurrenceDaysMask.
    /// </summary>
    private sealed record DayOption(int Bit, string Title);

    /// <summary>
    /// Fixes the page's render mode to interactive server, which the page needs because its buttons
    /// and inputs are wired to C# event callbacks. It is applied through the
    /// [Maintenance.ServerRenderMode] attribute on the class.
    /// </summary>
    private sealed class ServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }

    /// <summary>
    /// Listed Monday first for display, but each day's bit equals 1 shifted left by its DayOfWeek
    /// number, so Sunday (0) is 1 and Saturday (6) is 64. A Mon, Wed, Fri window therefore stores 2
    /// + 8 + 32 = 42, and all seven days give 127.
    /// </summary>
    private static readonly DayOption[] Days =
    [
        new(2, "Mon"), new(4, "Tue"), new(8, "Wed"), new(16, "Thu"),
        new(32, "Fri"), new(64, "Sat"), new(1, "Sun")
    ];

    /// <summary>
    /// Built once per process from the host's installed zones and sorted by standard offset, then
    /// by id, so zones sharing an offset sit together in the picker. Ids saved on another host may
    /// be absent here; ResolveZone handles that case.
    /// </summary>
    private static readonly IReadOnlyList<TimeZoneInfo> TimeZones = TimeZoneInfo.GetSystemTimeZones()
        .OrderBy(z => z.BaseUtcOffset)
        .ThenBy(z => z.Id)
        .ToArray();

    /// <summary>
    /// Every window from the last load, in repository order. Ordered re-sorts it for the table, and
    /// an empty list switches RenderWindowList to the empty state.
    /// </summary>
    private IReadOnlyList<MaintenanceWindow> _windows = System.Array.Empty<MaintenanceWindow>();
    /// <summary>
    /// Windows that were active when the data was loaded. This drives the warning banner and is
    /// only recomputed by the next load, unlike the per-row badges, which read the clock again on
    /// each render.
    /// </summary>
    private IReadOnlyList<MaintenanceWindow> _active = System.Array.Empty<MaintenanceWindow>();
    /// <summary>
    /// Devices offered for manual selection in the editor, narrowed by FilteredDevices.
    /// </summary>
    private IReadOnlyList<Device> _devices = System.Array.Empty<Device>();
    /// <summary>
    /// Site names from the device repository, offered as free-text suggestions in the site field's
    /// datalist.
    /// </summary>
    private IReadOnlyList<string> _sites = System.Array.Empty<string>();

    /// <summary>
    /// The editor flags: _editorOpen shows the modal, _saving disables the save button during
    /// SaveAsync, and _editorError holds the message shown at the top of the form. The error is
    /// cleared on each open and on each save attempt.
    /// </summary>
    private bool _editorOpen;
    private bool _saving;
    private string? _editorError;
    /// <summary>
    /// Shows the delete confirmation dialog, which acts on whichever window is in _editor.
    /// </summary>
    private bool _confirmDelete;

    /// <summary>
    /// The window being created or edited. For an edit it is the entity re-read in OpenEdit, and
    /// the form writes into it directly. Its UTC fields are only brought into line with the form
    /// when SaveAsync converts the zone-local fields below.
    /// </summary>
    private MaintenanceWindow _editor = new();
    /// <summary>
    /// Start and end of a one-off window as wall-clock times in the window's zone, not UTC;
    /// SaveAsync converts them using the selected zone.
    /// </summary>
    private DateTime? _start;
    private DateTime? _end;
    /// <summary>
    /// Daily start time of a recurring window. It is kept as TimeOnly for the time input and stored
    /// on the entity as a TimeSpan.
    /// </summary>
    private TimeOnly? _recurrenceStart;
    /// <summary>
    /// Optional last moment of a recurring window, as wall-clock time in the window's zone. Null
    /// leaves RecurrenceEndUtc unset on save.
    /// </summary>
    private DateTime? _recurrenceEnd;
    /// <summary>
    /// Ids of the devices ticked in the editor. The set is independent of the search filter, so
    /// ticks on devices hidden by a filter survive. SaveAsync copies it into the window's device
    /// links only when the window does not cover every device.
    /// </summary>
    private readonly HashSet<int> _selectedDevices = new();
    /// <summary>
    /// Text of the device filter box, updated on each keystroke; null or whitespace shows all
    /// loaded devices.
    /// </summary>
    private string? _deviceSearch;

    /// <summary>
    /// Builds the page head, an optional load-error alert, the active-window banner, the list and
    /// the editor modal. Sequence numbers are fixed per source position so the renderer can diff
    /// successive renders. Conditional blocks use their own numbers, so adding or dropping one does
    /// not shift the others.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Maintenance — NetMon")));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "nm-page-head");
        builder.AddMarkupContent(4, "<h1>Maintenance windows</h1>");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "nm-page-actions");
        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "type", "button");
        builder.AddAttribute(9, "class", "nm-btn nm-btn-primary nm-btn-sm");
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreate));
        builder.AddContent(11, "Add window");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (LoadError != null)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "nm-alert danger");
            builder.AddAttribute(14, "role", "alert");
            builder.AddContent(15, "The maintenance windows could not be loaded: ");
            builder.AddContent(16, LoadError);
            builder.CloseElement();
        }

        // Only windows that were active at load time are named here. The wording switches between
        // window and windows on a count of one.
        if (_active.Count > 0)
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "nm-alert warning");
            builder.AddAttribute(19, "role", "status");
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "nm-bold");
            builder.AddContent(22, Invariant(_active.Count));
            builder.AddContent(23, " window");
            builder.AddContent(24, _active.Count == 1 ? string.Empty : "s");
            builder.AddContent(25, " active now:");
            builder.CloseElement();
            builder.AddContent(26, " " + string.Join(", ", _active.Select(w => w.Name)));
            builder.AddMarkupContent(27, ". Alerts for the devices they cover are being suppressed.");
            builder.CloseElement();
        }

        builder.OpenComponent<LoadingBlock>(28);
        // The loading block replaces the list only while a load runs and no windows are held yet.
        // Reloads after a save, toggle or delete therefore keep the current table on screen.
        builder.AddComponentParameter(29, "Loading", Loading && _windows.Count == 0);
        builder.AddComponentParameter(30, "Message", "Reading the maintenance schedule");
        builder.AddComponentParameter(31, "ChildContent", (RenderFragment)RenderWindowList);
        builder.CloseComponent();

        builder.OpenComponent<Modal>(32);
        builder.AddComponentParameter(33, "Visible", _editorOpen);
        builder.AddComponentParameter(34, "Size", "wide");
        // An Id of 0 marks a window not yet stored. OpenCreate leaves it at 0, and SaveAsync uses
        // the same test to choose between add and update.
        builder.AddComponentParameter(35, "Title", _editor.Id == 0 ? "Add a maintenance window" : "Edit " + _editor.Name);
        builder.AddComponentParameter(36, "OnClose", EventCallback.Factory.Create(this, CloseEditor));
        builder.AddComponentParameter(37, "ChildContent", (RenderFragment)RenderEditor);
        builder.CloseComponent();

        // The dialog exists only while _confirmDelete is set. Cancelling clears the flag, and
        // confirming runs DeleteAsync, which clears it first.
        if (_confirmDelete)
        {
            builder.OpenComponent<ConfirmDialog>(38);
            builder.AddComponentParameter(39, "Title", "Delete this window?");
            builder.AddComponentParameter(40, "Message", _editor.Name + " will be removed and alerts will no longer be suppressed by it.");
            builder.AddComponentParameter(41, "ConfirmText", "Delete window");
            builder.AddComponentParameter(42, "Danger", true);
            builder.AddComponentParameter(43, "OnConfirm", EventCallback.Factory.Create(this, DeleteAsync));
            builder.AddComponentParameter(44, "OnCancel", EventCallback.Factory.Create(this, () => _confirmDelete = false));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Renders either an empty state with its own Add button or a table of windows in the order
    /// given by Ordered. Each row shows a timing and coverage summary, whether polling continues, a
    /// state badge, and Enable/Disable and Edit buttons.
    /// </summary>
    private void RenderWindowList(RenderTreeBuilder builder)
    {
        if (_windows.Count == 0)
        {
            builder.OpenComponent<EmptyState>(0);
            builder.AddComponentParameter(1, "Title", "No maintenance windows");
            builder.AddComponentParameter(2, "Description", "Create one before planned work so the change does not raise a wave of alerts.");
            builder.AddComponentParameter(3, "Actions", (RenderFragment)(actions =>
            {
                actions.OpenElement(0, "button");
                actions.AddAttribute(1, "type", "button");
                actions.AddAttribute(2, "class", "nm-btn nm-btn-primary");
                actions.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreate));
                actions.AddContent(4, "Add window");
                actions.CloseElement();
            }));
            builder.CloseComponent();
            // The early return keeps the table's sequence numbers, which start at 4, from mixing
            // with the empty-state ones in one render.
            return;
        }

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "nm-table-wrap");
        builder.OpenElement(6, "table");
        builder.AddAttribute(7, "class", "nm-table");
        builder.AddMarkupContent(8, "<thead><tr><th>Window</th><th>When</th><th>Covers</th><th>Polling</th><th>State</th><th></th></tr></thead>");
        builder.OpenElement(9, "tbody");
        foreach (var window in Ordered)
        {
            // Evaluated at render time, so a row's badge can show a window as active when the
            // banner, computed at load time, does not list it, or the reverse.
            var activeNow = window.IsActiveNow(DateTime.UtcNow);

            builder.OpenElement(10, "tr");
            // A null class value leaves the attribute off enabled rows; disabled rows get the
            // faded class.
            builder.AddAttribute(11, "class", window.IsEnabled ? null : "nm-faint");

            builder.OpenElement(12, "td");
            builder.AddAttribute(13, "class", "nm-truncate");
            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "type", "button");
            builder.AddAttribute(16, "class", "nm-btn nm-btn-ghost nm-btn-sm nm-bold");
            // Each foreach iteration has its own window variable, so every row's lambdas capture
            // that row's window, not the last one in the loop.
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEdit(window)));
            builder.AddContent(18, window.Name);
            builder.CloseElement();
            if (!string.IsNullOrWhiteSpace(window.Description))
            {
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "nm-small nm-muted nm-truncate");
                builder.AddContent(21, window.Description);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(22, "td");
            builder.AddAttribute(23, "class", "nm-small");
            builder.AddContent(24, WhenSummary(window));
            builder.CloseElement();

            builder.OpenElement(25, "td");
            builder.AddAttribute(26, "class", "nm-truncate nm-small");
            builder.AddContent(27, CoverageSummary(window));
            builder.CloseElement();

            builder.OpenElement(28, "td");
            builder.AddAttribute(29, "class", "nm-small");
            builder.AddContent(30, window.ContinuePolling ? "Continues" : "Suspended");
            builder.CloseElement();

            builder.OpenElement(31, "td");
            // Disabled is checked first, so a disabled window shows Disabled even if its times
            // cover the present. Only enabled windows reach the choice between Active now and
            // Scheduled.
            if (!window.IsEnabled)
            {
                builder.AddMarkupContent(32, "<span class=\"nm-badge\">Disabled</span>");
            }
            else if (activeNow)
            {
                builder.AddMarkupContent(33, "<span class=\"nm-badge maint\">Active now</span>");
            }
            else
            {
                builder.AddMarkupContent(34, "<span class=\"nm-badge up\">Scheduled</span>");
            }
            builder.CloseElement();

            builder.OpenElement(35, "td");
            builder.AddAttribute(36, "class", "nm-right nm-nowrap");
            builder.OpenElement(37, "span");
            builder.AddAttribute(38, "class", "nm-btn-group");
            builder.OpenElement(39, "button");
            builder.AddAttribute(40, "type", "button");
            builder.AddAttribute(41, "class", "nm-btn nm-btn-sm");
            // Toggles the stored row, not this list item; see ToggleAsync.
            builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleAsync(window)));
            builder.AddContent(43, window.IsEnabled ? "Disable" : "Enable");
            builder.CloseElement();
            builder.AddMarkupContent(44, " ");
            builder.OpenElement(45, "button");
            builder.AddAttribute(46, "type", "button");
            builder.AddAttribute(47, "class", "nm-btn nm-btn-sm");
            builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEdit(window)));
            builder.AddContent(49, "Edit");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the modal body: name, zone and description, a recurring switch that swaps between
    /// two sets of timing fields, coverage options, behaviour switches and the footer buttons.
    /// Fields bind into _editor or into the separate zone-local fields, and nothing is written to
    /// storage until Save.
    /// </summary>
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

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "nm-field");
        builder.AddMarkupContent(8, "<label class=\"nm-label\" for=\"window-name\">Name</label>");
        builder.OpenElement(9, "input");
        builder.AddAttribute(10, "id", "window-name");
        builder.AddAttribute(11, "class", "nm-input");
        builder.AddAttribute(12, "placeholder", "Core switch firmware upgrade");
        builder.AddAttribute(13, "value", BindConverter.FormatValue(_editor.Name));
        builder.AddAttribute(14, "onchange", EventCallback.Factory.CreateBinder(this, value => _editor.Name = value, _editor.Name));
        // The value attribute plus an onchange binder, with SetUpdatesAttributeName, forms a
        // two-way binding. The renderer treats value as updated by the browser, and each change is
        // written back when the input commits, not on every keystroke.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "nm-field");
        builder.AddMarkupContent(17, "<label class=\"nm-label\" for=\"window-timezone\">Time zone</label>");
        builder.OpenElement(18, "select");
        builder.AddAttribute(19, "id", "window-timezone");
        builder.AddAttribute(20, "class", "nm-input");
        // The select offers the ids from TimeZones; a stored id missing from that list matches no
        // option.
        builder.AddAttribute(21, "value", BindConverter.FormatValue(_editor.TimeZoneId));
        builder.AddAttribute(22, "onchange", EventCallback.Factory.CreateBinder(this, value => _editor.TimeZoneId = value, _editor.TimeZoneId));
        builder.SetUpdatesAttributeName("value");
        foreach (var zone in TimeZones)
        {
            builder.OpenElement(23, "option");
            builder.AddAttribute(24, "value", zone.Id);
            builder.AddContent(25, zone.DisplayName);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "nm-field");
        builder.AddMarkupContent(28, "<label class=\"nm-label\" for=\"window-description\">Description</label>");
        builder.OpenElement(29, "input");
        builder.AddAttribute(30, "id", "window-description");
        builder.AddAttribute(31, "class", "nm-input");
        builder.AddAttribute(32, "placeholder", "Change reference, or what is being worked on");
        builder.AddAttribute(33, "value", BindConverter.FormatValue(_editor.Description));
        builder.AddAttribute(34, "onchange", EventCallback.Factory.CreateBinder(this, value => _editor.Description = value, _editor.Description));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "nm-field");
        builder.OpenElement(37, "label");
        builder.AddAttribute(38, "class", "nm-check");
        builder.OpenElement(39, "input");
        builder.AddAttribute(40, "type", "checkbox");
        builder.AddAttribute(41, "checked", _editor.IsRecurring);
        // A checkbox change event carries a bool in Value, and the cast falls back to false if it
        // is null.
        builder.AddAttribute(42, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _editor.IsRecurring = (bool?)e.Value ?? false));
        builder.CloseElement();
        builder.AddMarkupContent(43, " <span>This window repeats</span>");
        builder.CloseElement();
        builder.CloseElement();

        // Regions give the called helper its own sequence-number scope. RenderRecurrenceFields and
        // RenderOneOffFields can therefore both start at 0 without clashing with the numbers here
        // or with each other.
        builder.OpenRegion(44);
        if (_editor.IsRecurring)
        {
            RenderRecurrenceFields(builder);
        }
        else
        {
            RenderOneOffFields(builder);
        }
        builder.CloseRegion();

        builder.AddMarkupContent(45, "<h3>What it covers</h3>");

        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "nm-field");
        builder.OpenElement(48, "label");
        builder.AddAttribute(49, "class", "nm-check");
        builder.OpenElement(50, "input");
        builder.AddAttribute(51, "type", "checkbox");
        builder.AddAttribute(52, "checked", _editor.AppliesToAllDevices);
        builder.AddAttribute(53, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _editor.AppliesToAllDevices = (bool?)e.Value ?? false));
        builder.CloseElement();
        builder.AddMarkupContent(54, " <span>Every device</span>");
        builder.CloseElement();
        builder.CloseElement();

        // When the window covers every device, the selection fields are hidden but
        // _selectedDevices keeps its contents; SaveAsync then ignores it.
        if (!_editor.AppliesToAllDevices)
        {
            builder.OpenRegion(55);
            RenderCoverageFields(builder);
            builder.CloseRegion();
        }

        builder.AddMarkupContent(56, "<h3>Behaviour</h3>");

        builder.OpenRegion(57);
        RenderBehaviourFields(builder);
        builder.CloseRegion();

        builder.OpenElement(58, "div");
        builder.AddAttribute(59, "class", "nm-modal-foot");
        // Delete is offered only for a stored window, since DeleteAsync looks the window up by
        // _editor.Id.
        if (_editor.Id != 0)
        {
            builder.OpenElement(60, "button");
            builder.AddAttribute(61, "type", "button");
            builder.AddAttribute(62, "class", "nm-btn nm-btn-danger");
            builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmDelete = true));
            builder.AddContent(64, "Delete");
            builder.CloseElement();
        }
        builder.AddMarkupContent(65, "<span class=\"nm-spacer\"></span>");
        builder.OpenElement(66, "button");
        builder.AddAttribute(67, "type", "button");
        builder.AddAttribute(68, "class", "nm-btn");
        builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseEditor));
        builder.AddContent(70, "Cancel");
        builder.CloseElement();
        builder.AddMarkupContent(71, " ");
        builder.OpenElement(72, "button");
        builder.AddAttribute(73, "type", "button");
        builder.AddAttribute(74, "class", "nm-btn nm-btn-primary");
        builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        // Disabled while SaveAsync runs so a second click cannot start an overlapping save. The
        // label changes at the same moment because the component re-renders when the handler first
        // awaits.
        builder.AddAttribute(76, "disabled", _saving);
        builder.AddContent(77, _saving ? "Saving" : "Save window");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the recurring-window inputs: daily start time, duration in minutes, one checkbox per
    /// day and an optional end. The start and end bind to _recurrenceStart and _recurrenceEnd,
    /// while duration and days write straight into _editor.
    /// </summary>
    private void RenderRecurrenceFields(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nm-form-grid");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "nm-field");
        builder.AddMarkupContent(4, "<label class=\"nm-label\" for=\"window-recurrence-start\">Starts at</label>");
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "id", "window-recurrence-start");
        builder.AddAttribute(7, "class", "nm-input");
        builder.AddAttribute(8, "type", "time");
        // The invariant HH:mm:ss format keeps the time value independent of the server culture.
        builder.AddAttribute(9, "value", BindConverter.FormatValue(_recurrenceStart, "HH:mm:ss", CultureInfo.InvariantCulture));
        builder.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder(this, value => _recurrenceStart = value, _recurrenceStart, "HH:mm:ss", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "nm-field");
        builder.AddMarkupContent(13, "<label class=\"nm-label\" for=\"window-duration\">Lasts <span class=\"nm-muted\">(minutes)</span></label>");
        builder.OpenElement(14, "input");
        builder.AddAttribute(15, "id", "window-duration");
        builder.AddAttribute(16, "class", "nm-input");
        builder.AddAttribute(17, "type", "number");
        // The bounds of 5 to 1440, one day at most, are browser input hints; SaveAsync itself
        // refuses only a duration of zero or less.
        builder.AddAttribute(18, "min", "5");
        builder.AddAttribute(19, "max", "1440");
        builder.AddAttribute(20, "value", BindConverter.FormatValue(_editor.RecurrenceDurationMinutes, CultureInfo.InvariantCulture));
        builder.AddAttribute(21, "onchange", EventCallback.Factory.CreateBinder(this, value => _editor.RecurrenceDurationMinutes = value, _editor.RecurrenceDurationMinutes, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "nm-field");
        builder.AddMarkupContent(24, "<label class=\"nm-label\">Days</label>");
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "nm-row");
        foreach (var day in Days)
        {
            builder.OpenElement(27, "label");
            builder.AddAttribute(28, "class", "nm-check nm-nowrap");
            builder.OpenElement(29, "input");
            builder.AddAttribute(30, "type", "checkbox");
            // Each box reads its bit from RecurrenceDaysMask, and ToggleDay sets or clears just
            // that bit, leaving the other days alone.
            builder.AddAttribute(31, "checked", IsDaySelected(day.Bit));
            builder.AddAttribute(32, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleDay(day.Bit, (bool?)e.Value ?? false)));
            builder.CloseElement();
            builder.AddMarkupContent(33, " ");
            builder.OpenElement(34, "span");
            builder.AddContent(35, day.Title);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "nm-field");
        builder.AddMarkupContent(38, "<label class=\"nm-label\" for=\"window-recurrence-end\">Stop repeating after <span class=\"nm-muted\">(optional)</span></label>");
        builder.OpenElement(39, "input");
        builder.AddAttribute(40, "id", "window-recurrence-end");
        builder.AddAttribute(41, "class", "nm-input");
        builder.AddAttribute(42, "type", "datetime-local");
        // A datetime-local value in the window's zone, which SaveAsync turns into
        // RecurrenceEndUtc.
        builder.AddAttribute(43, "value", BindConverter.FormatValue(_recurrenceEnd, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
        builder.AddAttribute(44, "onchange", EventCallback.Factory.CreateBinder(this, value => _recurrenceEnd = value, _recurrenceEnd, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the start and end inputs of a one-off window, bound to _start and _end as wall-clock
    /// times in the chosen zone.
    /// </summary>
    private void RenderOneOffFields(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nm-form-grid");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "nm-field");
        builder.AddMarkupContent(4, "<label class=\"nm-label\" for=\"window-start\">Starts</label>");
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "id", "window-start");
        builder.AddAttribute(7, "class", "nm-input");
        builder.AddAttribute(8, "type", "datetime-local");
        // yyyy-MM-ddTHH:mm:ss is the value format of a datetime-local input. It is fixed to the
        // invariant culture so parsing does not depend on the server culture.
        builder.AddAttribute(9, "value", BindConverter.FormatValue(_start, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
        builder.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder(this, value => _start = value, _start, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "nm-field");
        builder.AddMarkupContent(13, "<label class=\"nm-label\" for=\"window-end\">Ends</label>");
        builder.OpenElement(14, "input");
        builder.AddAttribute(15, "id", "window-end");
        builder.AddAttribute(16, "class", "nm-input");
        builder.AddAttribute(17, "type", "datetime-local");
        builder.AddAttribute(18, "value", BindConverter.FormatValue(_end, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
        builder.AddAttribute(19, "onchange", EventCallback.Factory.CreateBinder(this, value => _end = value, _end, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(20, "<p class=\"nm-hint\">Times are entered in the window time zone chosen above and stored in UTC.</p>");
    }

    /// <summary>
    /// Renders the partial-coverage inputs: an optional site, optional tags, and a filterable
    /// device checklist with a count of ticked devices.
    /// </summary>
    private void RenderCoverageFields(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nm-form-grid");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "nm-field");
        builder.AddMarkupContent(4, "<label class=\"nm-label\" for=\"window-site\">Site <span class=\"nm-muted\">(optional)</span></label>");
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "id", "window-site");
        builder.AddAttribute(7, "class", "nm-input");
        // The list attribute ties the input to the datalist below, so known sites are suggested
        // but any text is accepted.
        builder.AddAttribute(8, "list", "netmon-window-sites");
        builder.AddAttribute(9, "value", BindConverter.FormatValue(_editor.Site));
        builder.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder(this, value => _editor.Site = value, _editor.Site));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(11, "datalist");
        builder.AddAttribute(12, "id", "netmon-window-sites");
        foreach (var site in _sites)
        {
            builder.OpenElement(13, "option");
            builder.AddAttribute(14, "value", site);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "nm-field");
        builder.AddMarkupContent(17, "<label class=\"nm-label\" for=\"window-tags\">Tags <span class=\"nm-muted\">(comma separated, optional)</span></label>");
        builder.OpenElement(18, "input");
        builder.AddAttribute(19, "id", "window-tags");
        builder.AddAttribute(20, "class", "nm-input");
        builder.AddAttribute(21, "placeholder", "core, wan");
        // Tags stay one raw comma-separated string on the entity; nothing here splits or trims it.
        builder.AddAttribute(22, "value", BindConverter.FormatValue(_editor.Tags));
        builder.AddAttribute(23, "onchange", EventCallback.Factory.CreateBinder(this, value => _editor.Tags = value, _editor.Tags));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "nm-field");
        builder.AddMarkupContent(26, "<label class=\"nm-label\">Devices</label>");
        builder.OpenElement(27, "input");
        builder.AddAttribute(28, "class", "nm-input nm-search");
        builder.AddAttribute(29, "type", "search");
        builder.AddAttribute(30, "placeholder", "Filter the device list");
        builder.AddAttribute(31, "value", _deviceSearch);
        // oninput, not a binder, updates the filter on every keystroke and re-renders the
        // checklist. The value attribute is set directly rather than as a bound value.
        builder.AddAttribute(32, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _deviceSearch = e.Value?.ToString()));
        builder.AddAttribute(33, "aria-label", "Filter devices");
        builder.CloseElement();

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "nm-scroll-y nm-mt-sm");
        // Only loaded devices that pass the filter are listed, and OnInitializedAsync loads at
        // most the first 1000 by name.
        foreach (var device in FilteredDevices)
        {
            builder.OpenElement(36, "label");
            builder.AddAttribute(37, "class", "nm-check");
            builder.OpenElement(38, "input");
            builder.AddAttribute(39, "type", "checkbox");
            // Ticks come from _selectedDevices, so a device that is ticked, filtered out and shown
            // again is still ticked.
            builder.AddAttribute(40, "checked", _selectedDevices.Contains(device.Id));
            builder.AddAttribute(41, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleDevice(device.Id, (bool?)e.Value ?? false)));
            builder.CloseElement();
            builder.AddMarkupContent(42, " ");
            builder.OpenElement(43, "span");
            builder.AddContent(44, device.Name);
            builder.AddContent(45, " ");
            builder.OpenElement(46, "span");
            builder.AddAttribute(47, "class", "nm-muted nm-small nm-num");
            builder.AddContent(48, device.IpAddress);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(49, "p");
        builder.AddAttribute(50, "class", "nm-hint");
        // The count covers every selected id, including devices currently hidden by the filter.
        builder.AddContent(51, Invariant(_selectedDevices.Count));
        builder.AddContent(52, " device");
        builder.AddContent(53, _selectedDevices.Count == 1 ? string.Empty : "s");
        builder.AddContent(54, " selected.");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders four switches bound straight to _editor: continue polling, show maintenance status,
    /// notify on start and end, and enabled. Each uses a checked binding, so the change is written
    /// as a bool on click.
    /// </summary>
    private void RenderBehaviourFields(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nm-field");

        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "nm-check");
        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "type", "checkbox");
        builder.AddAttribute(6, "checked", BindConverter.FormatValue(_editor.ContinuePolling));
        builder.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, value => _editor.ContinuePolling = value, _editor.ContinuePolling));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(8, " <span>Keep polling during the window</span>");
        builder.CloseElement();
        builder.AddMarkupContent(9, "<p class=\"nm-hint\">Leave this on unless the work would make polling itself harmful. Continuing to poll keeps the history unbroken while alerts stay suppressed.</p>");

        builder.OpenElement(10, "label");
        builder.AddAttribute(11, "class", "nm-check");
        builder.OpenElement(12, "input");
        builder.AddAttribute(13, "type", "checkbox");
        builder.AddAttribute(14, "checked", BindConverter.FormatValue(_editor.ShowMaintenanceStatus));
        builder.AddAttribute(15, "onchange", EventCallback.Factory.CreateBinder(this, value => _editor.ShowMaintenanceStatus = value, _editor.ShowMaintenanceStatus));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(16, " <span>Show covered devices as in maintenance</span>");
        builder.CloseElement();

        builder.OpenElement(17, "label");
        builder.AddAttribute(18, "class", "nm-check");
        builder.OpenElement(19, "input");
        builder.AddAttribute(20, "type", "checkbox");
        builder.AddAttribute(21, "checked", BindConverter.FormatValue(_editor.NotifyOnStartAndEnd));
        builder.AddAttribute(22, "onchange", EventCallback.Factory.CreateBinder(this, value => _editor.NotifyOnStartAndEnd = value, _editor.NotifyOnStartAndEnd));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(23, " <span>Send a notification when the window opens and closes</span>");
        builder.CloseElement();

        builder.OpenElement(24, "label");
        builder.AddAttribute(25, "class", "nm-check");
        builder.OpenElement(26, "input");
        builder.AddAttribute(27, "type", "checkbox");
        builder.AddAttribute(28, "checked", BindConverter.FormatValue(_editor.IsEnabled));
        builder.AddAttribute(29, "onchange", EventCallback.Factory.CreateBinder(this, value => _editor.IsEnabled = value, _editor.IsEnabled));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(30, " <span>Window is enabled</span>");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Loads the page data through the base class's LoadAsync, which hands the callback a service
    /// provider and a cancellation token. SaveAsync, ToggleAsync and DeleteAsync call it again
    /// afterwards to refresh the windows, the active subset, the sites and the device list.
    /// </summary>
    protected override Task OnInitializedAsync() => LoadAsync(async (services, ct) =>
    {
        var windows = services.GetRequiredService<IRepository<MaintenanceWindow>>();
        var devices = services.GetRequiredService<IDeviceRepository>();

        _windows = await windows.ListAsync(ct);
        // DateTime.UtcNow is read once per window, so the windows are tested against a clock that
        // advances slightly across the list.
        _active = _windows.Where(w => w.IsActiveNow(DateTime.UtcNow)).ToArray();

        _sites = await devices.ListSitesAsync(ct);
        // The editor offers devices for a by-hand selection.
        var page = await devices.SearchAsync(
            new DeviceQuery { PageSize = 1000, SortBy = "Name" }, ct);
        // Only this first page is kept, so a site with more than 1000 devices offers just the
        // first 1000 by name for selection.
        _devices = page.Items;
    }, true);

    /// <summary>
    /// Recomputed on every access: windows active now come first, then enabled ones, then those
    /// with the earliest StartUtc. SaveAsync sets a recurring window's StartUtc to the save time,
    /// so recurring windows sort among themselves by when they were last saved.
    /// </summary>
    private IReadOnlyList<MaintenanceWindow> Ordered =>
        _windows.OrderByDescending(w => w.IsActiveNow(DateTime.UtcNow))
            .ThenByDescending(w => w.IsEnabled)
            .ThenBy(w => w.StartUtc)
            .ToArray();

    private IReadOnlyList<Device> FilteredDevices =>
        string.IsNullOrWhiteSpace(_deviceSearch)
            ? _devices
            : _devices.Where(d =>
                    d.Name.Contains(_deviceSearch, StringComparison.OrdinalIgnoreCase)
                    || d.IpAddress.Contains(_deviceSearch, StringComparison.OrdinalIgnoreCase))
                .ToArray();

    /// <summary>
    /// Starts a new, enabled window in the server's local zone, lasting two hours from now. The day
    /// mask starts at 0, so SaveAsync accepts a recurring window only after a day is ticked.
    /// </summary>
    private void OpenCreate()
    {
        var now = DateTime.UtcNow;
        _editor = new MaintenanceWindow
        {
            IsEnabled = true,
            AppliesToAllDevices = false,
            ContinuePolling = true,
            ShowMaintenanceStatus = true,
            TimeZoneId = TimeZoneInfo.Local.Id,
            StartUtc = now,
            EndUtc = now.AddHours(2),
            RecurrenceDurationMinutes = 120,
            RecurrenceDaysMask = 0
        };
        // TimeZoneInfo.Local is the server's zone here, since the page runs interactively on the
        // server. The form shows now in that zone, matching the TimeZoneId set above.
        var localStart = TimeZoneInfo.ConvertTimeFromUtc(now, TimeZoneInfo.Local);
        _start = localStart;
        _end = localStart.AddHours(2);
        // Recurring windows default to starting at 02:00.
        _recurrenceStart = new TimeOnly(0, 0).AddHours(2);
        _recurrenceEnd = null;
        _selectedDevices.Clear();
        _deviceSearch = null;
        _editorError = null;
        _editorOpen = true;
    }

    /// <summary>
    /// Loads the stored window by id and fills the editor from it. The UTC bounds are converted
    /// into the window's own zone, so the form shows the wall-clock times they were entered in.
    /// Leftover search text, errors and delete confirmations are cleared before the modal opens.
    /// </summary>
    private async Task OpenEdit(MaintenanceWindow window)
    {
        // Re-read so the editor reflects the stored state, not a stale list projection.
        var fresh = await InScopeAsync(async (services, ct) =>
        {
            var windows = services.GetRequiredService<IRepository<MaintenanceWindow>>();
            return await windows.GetByIdAsync(window.Id, ct);
        });

        // If the lookup finds nothing, the list item itself is edited, so the form still opens;
        // saving then takes the update path with that item.
        _editor = fresh ?? window;
        _start = ToZoneTime(_editor.StartUtc, _editor.TimeZoneId);
        _end = ToZoneTime(_editor.EndUtc, _editor.TimeZoneId);
        // A window without a stored daily start falls back to 02:00, the same default as
        // OpenCreate.
        _recurrenceStart = _editor.RecurrenceStart is { } s ? TimeOnly.FromTimeSpan(s) : new TimeOnly(0, 0).AddHours(2);
        _recurrenceEnd = _editor.RecurrenceEndUtc is { } re ? ToZoneTime(re, _editor.TimeZoneId) : null;
        _selectedDevices.Clear();
        // The selection is rebuilt from the window's device links, so ticks from a previously
        // opened window never carry over.
        foreach (var link in _editor.Devices)
        {
            _selectedDevices.Add(link.DeviceId);
        }

        _deviceSearch = null;
        _editorError = null;
        _confirmDelete = false;
        _editorOpen = true;
    }

    /// <summary>
    /// Hides the modal and any pending delete confirmation. The editor state is left as it is and
    /// is replaced on the next open.
    /// </summary>
    private void CloseEditor()
    {
        _editorOpen = false;
        _confirmDelete = false;
    }

    /// <summary>
    /// With a mask of 42 (Mon, Wed, Fri), Wed's bit 8 gives 42 &amp; 8 = 8, so it is ticked, while
    /// Tue's bit 4 gives 0.
    /// </summary>
    private bool IsDaySelected(int bit) => (_editor.RecurrenceDaysMask & bit) != 0;

    /// <summary>
    /// Setting ORs the bit in, and clearing ANDs with its complement. From 42, clearing Wed (8)
    /// gives 34 and setting Sun (1) gives 43; setting a bit that is already set changes nothing.
    /// </summary>
    private void ToggleDay(int bit, bool selected) =>
        _editor.RecurrenceDaysMask = selected ? _editor.RecurrenceDaysMask | bit : _editor.RecurrenceDaysMask & ~bit;

    /// <summary>
    /// Adding or removing an id that is already in the wanted state is harmless, because the set
    /// ignores duplicates and missing ids.
    /// </summary>
    private void ToggleDevice(int deviceId, bool selected)
    {
        if (selected)
        {
            _selectedDevices.Add(deviceId);
        }
        else
        {
            _selectedDevices.Remove(deviceId);
        }
    }

    /// <summary>
    /// Validates the form, converts the zone-local inputs to UTC on _editor, then adds or updates
    /// the window and its device links, commits, reloads the alert engine's rules and refreshes the
    /// page. A validation failure returns early with _editorError set. Any exception from the
    /// conversion or the write also lands in _editorError and leaves the modal open for another
    /// try.
    /// </summary>
    private async Task SaveAsync()
    {
        _editorError = null;
        // Checks run in order, and only the first failure is shown.
        if (string.IsNullOrWhiteSpace(_editor.Name))
        {
            _editorError = "Give the window a name.";
            return;
        }

        if (_editor.IsRecurring)
        {
            if (_editor.RecurrenceDaysMask == 0)
            {
                _editorError = "Choose at least one day for a repeating window.";
                return;
            }
            if (_editor.RecurrenceDurationMinutes <= 0)
            {
                _editorError = "A repeating window needs a duration.";
                return;
            }
        }
        else if (_start is null || _end is null || _end <= _start)
        {
            // A one-off window needs both bounds, with the end strictly after the start, compared
            // as wall-clock values in the window's zone.
            _editorError = "The window must end after it starts.";
            return;
        }

        // Set before the first await, so the save button shows Saving and stays disabled while the
        // write runs; finally clears it on every outcome.
        _saving = true;
        try
        {
            // An id unknown on this host resolves to UTC, and the entered times are then taken as
            // UTC times.
            var zone = ResolveZone(_editor.TimeZoneId);
            if (_editor.IsRecurring)
            {
                // A recurring window's bounds are times in its own zone.
                _editor.RecurrenceStart = _recurrenceStart?.ToTimeSpan();
                // SpecifyKind marks the picker's value as unspecified, so ConvertTimeToUtc reads
                // it as a time in the given zone. A DateTime of another kind that does not match
                // the zone would make the call throw.
                _editor.RecurrenceEndUtc = _recurrenceEnd is { } re
                    ? TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(re, DateTimeKind.Unspecified), zone)
                    : null;
                // For a recurring window, StartUtc and EndUtc are filled from the save time and
                // the duration, so they hold a span of the right length. WhenSummary shows the
                // recurrence fields instead of them.
                _editor.StartUtc = DateTime.UtcNow;
                _editor.EndUtc = _editor.StartUtc.AddMinutes(_editor.RecurrenceDurationMinutes);
            }
            else
            {
                // Conversion starts again from _start and _end on every attempt, so a retry after
                // a failed save works from the form values, not from an earlier result. A
                // wall-clock time that falls in a daylight-saving gap of the zone makes
                // ConvertTimeToUtc throw, and the message ends up in _editorError.
                _editor.StartUtc = TimeZoneInfo.ConvertTimeToUtc(
                    DateTime.SpecifyKind(_start!.Value, DateTimeKind.Unspecified), zone);
                _editor.EndUtc = TimeZoneInfo.ConvertTimeToUtc(
                    DateTime.SpecifyKind(_end!.Value, DateTimeKind.Unspecified), zone);
                // Clearing the recurrence fields stops a window switched from recurring to one-off
                // from carrying its old schedule.
                _editor.RecurrenceStart = null;
                _editor.RecurrenceEndUtc = null;
            }

            // Captured before the scope runs, so neither the add-or-update choice nor the device
            // list can change under the callback.
            var isNew = _editor.Id == 0;
            var deviceIds = _selectedDevices.ToArray();

            await InScopeAsync(async (services, ct) =>
            {
                var windows = services.GetRequiredService<IRepository<MaintenanceWindow>>();
                var unitOfWork = services.GetRequiredService<IUnitOfWork>();

                if (isNew)
                {
                    // A new window gets its device links from the selection; a window covering
                    // every device stores none.
                    _editor.Devices = _editor.AppliesToAllDevices
                        ? new List<MaintenanceWindowDevice>()
                        : deviceIds.Select(id => new MaintenanceWindowDevice { DeviceId = id }).ToList();
                    await windows.AddAsync(_editor, ct);
                }
                else
                {
                    // Rebuild the device set rather than diffing it: the join is tiny and this
                    // is the least error-prone way to keep it exact.
                    _editor.Devices.Clear();
                    // Links are only re-added for partial coverage, so switching a window to every
                    // device leaves it with no links. Each link carries the window id because the
                    // window already exists.
                    if (!_editor.AppliesToAllDevices)
                    {
                        foreach (var id in deviceIds)
                        {
                            _editor.Devices.Add(new MaintenanceWindowDevice
                            {
                                MaintenanceWindowId = _editor.Id,
                                DeviceId = id
                            });
                        }
                    }
                    // This update path stamps UpdatedUtc, and ToggleAsync stamps it too.
                    _editor.UpdatedUtc = DateTime.UtcNow;
                    windows.Update(_editor);
                }

                // The alert engine is reloaded only after the commit succeeds. If SaveChangesAsync
                // throws, the reload is skipped and the error reaches the catch below.
                await unitOfWork.SaveChangesAsync(ct);
                // A changed coverage must reach the engine now.
                await services.GetRequiredService<IAlertEngine>().ReloadRulesAsync(ct);
            });

            // After a successful save, the modal closes and all page data is reloaded, so the
            // list, banner and device links reflect what was stored.
            Toast.Success(isNew ? _editor.Name + " was added." : _editor.Name + " was saved.");
            _editorOpen = false;
            await OnInitializedAsync();
        }
        catch (Exception ex)
        {
            // The exception message is shown in the form, and the editor stays open with the
            // user's input intact.
            _editorError = ex.Message;
        }
        finally
        {
            // Runs on success and on failure, so the save button is always re-enabled.
            _saving = false;
        }
    }

    /// <summary>
    /// Flips IsEnabled on the stored row rather than on the list item, so the result depends on
    /// what is stored. It then commits, reloads the engine's rules and refreshes the page. A row
    /// that no longer exists ends the scope without a change, and failures surface as a toast, not
    /// in the editor.
    /// </summary>
    private async Task ToggleAsync(MaintenanceWindow window)
    {
        try
        {
            await InScopeAsync(async (services, ct) =>
            {
                var windows = services.GetRequiredService<IRepository<MaintenanceWindow>>();
                var unitOfWork = services.GetRequiredService<IUnitOfWork>();

                var row = await windows.GetByIdAsync(window.Id, ct);
                if (row is null)
                {
                    return;
                }

                row.IsEnabled = !row.IsEnabled;
                row.UpdatedUtc = DateTime.UtcNow;
                windows.Update(row);
                await unitOfWork.SaveChangesAsync(ct);
                await services.GetRequiredService<IAlertEngine>().ReloadRulesAsync(ct);
            });
            // The refresh also runs when the row was missing, so a window deleted elsewhere drops
            // out of the list.
            await OnInitializedAsync();
        }
        catch (Exception ex)
        {
            Toast.Error("The window could not be changed: " + ex.Message);
        }
    }

    /// <summary>
    /// Deletes the window in the editor, the only window the confirm dialog can be opened for, then
    /// reloads the engine's rules and the page.
    /// </summary>
    private async Task DeleteAsync()
    {
        // Cleared first, so the dialog closes whatever the outcome.
        _confirmDelete = false;
        try
        {
            await InScopeAsync(async (services, ct) =>
            {
                var windows = services.GetRequiredService<IRepository<MaintenanceWindow>>();
                var unitOfWork = services.GetRequiredService<IUnitOfWork>();

                // Looked up again by id in this scope, so the remove acts on a row loaded here
                // rather than on the editor's object. A missing row returns without error, and the
                // success path below still runs.
                var row = await windows.GetByIdAsync(_editor.Id, ct);
                if (row is null)
                {
                    return;
                }

                windows.Remove(row);
                await unitOfWork.SaveChangesAsync(ct);
                await services.GetRequiredService<IAlertEngine>().ReloadRulesAsync(ct);
            });

            Toast.Success(_editor.Name + " was deleted.");
            _editorOpen = false;
            await OnInitializedAsync();
        }
        catch (Exception ex)
        {
            Toast.Error("The window could not be deleted: " + ex.Message);
        }
    }

    /// <summary>
    /// Resolves a stored zone id, falling back to UTC rather than failing the whole save
    /// because an id was copied from another machine.
    /// </summary>
    private static TimeZoneInfo ResolveZone(string id)
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(id);
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            // Returning UTC means wall-clock input for an unknown zone is read as UTC, and stored
            // UTC times are shown unchanged.
            return TimeZoneInfo.Utc;
        }
    }

    /// <summary>
    /// Shows a stored UTC time in the window's own zone, the zone the editor takes its input in.
    /// </summary>
    private static DateTime ToZoneTime(DateTime utc, string zoneId)
    {
        // An empty or null id means UTC; any other id goes through ResolveZone and its UTC
        // fallback.
        var zone = string.IsNullOrEmpty(zoneId) ? TimeZoneInfo.Utc : ResolveZone(zoneId);
        // Forcing the UTC kind keeps ConvertTimeFromUtc from rejecting a value marked local and
        // makes it treat an unspecified one as UTC. For example, 14:00 UTC shown in a zone two
        // hours ahead on that date becomes 16:00.
        return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), zone);
    }

    /// <summary>
    /// Describes when a window applies. A one-off window shows its UTC start and end; a recurring
    /// one shows its days, start time, duration and zone id.
    /// </summary>
    private static string WhenSummary(MaintenanceWindow window)
    {
        if (!window.IsRecurring)
        {
            return Formatting.FormatUtc(window.StartUtc) + " to " + Formatting.FormatUtc(window.EndUtc);
        }

        // Days come out in the Monday-first display order of Days, not in bit order.
        var days = Days.Where(d => (window.RecurrenceDaysMask & d.Bit) != 0).Select(d => d.Title).ToArray();
        // For a TimeSpan, hh is the hours component, so 14:30 prints as 14:30, not as a
        // twelve-hour time; a missing start prints a dash.
        var when = window.RecurrenceStart is { } start ? start.ToString("hh\\:mm", CultureInfo.InvariantCulture) : "—";
        // For example, mask 42 with a start of 02:30 and 90 minutes in zone UTC gives Mon, Wed,
        // Fri at 02:30 for 90 min (UTC). Mask 127 gives Every day, and 0 gives No days.
        var daysText = days.Length == 7 ? "Every day" : days.Length == 0 ? "No days" : string.Join(", ", days);
        return $"{daysText} at {when} for {Invariant(window.RecurrenceDurationMinutes)} min ({window.TimeZoneId})";
    }

    /// <summary>
    /// Summarizes coverage as Every device, or as whichever of the device-link count, site and tags
    /// are set, joined by commas.
    /// </summary>
    private static string CoverageSummary(MaintenanceWindow window)
    {
        if (window.AppliesToAllDevices)
        {
            return "Every device";
        }

        var parts = new List<string>();
        if (window.Devices.Count > 0)
        {
            parts.Add(Invariant(window.Devices.Count) + " device(s)");
        }
        if (!string.IsNullOrWhiteSpace(window.Site))
        {
            parts.Add("site " + window.Site);
        }
        if (!string.IsNullOrWhiteSpace(window.Tags))
        {
            parts.Add("tags " + window.Tags);
        }
        // For example, three device links and site HQ give 3 device(s), site HQ; with none of the
        // three set it reads Nothing selected.
        return parts.Count == 0 ? "Nothing selected" : string.Join(", ", parts);
    }

    /// <summary>
    /// Formats counts with invariant digits, so page text does not vary with the server culture.
    /// </summary>
    private static string Invariant(int value) => value.ToString(CultureInfo.InvariantCulture);
}
