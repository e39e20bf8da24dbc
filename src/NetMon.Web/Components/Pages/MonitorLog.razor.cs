using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Web.Components.Shared;
using InstanceState = NetMon.Web.Components.Shared.InstanceSwitcher.InstanceState;
using System.Globalization;
using System.Text;

namespace NetMon.Web.Components.Pages;

/// <summary>
/// The detailed monitoring log: every ping, SNMP poll, trace route, port check
/// and status change NetMon recorded, in one filterable table with CSV and PDF
/// export.
/// </summary>
/// <remarks>
/// The monitoring instance comes from the shared instance selection; the
/// instance dropdown on this page changes that selection rather than keeping
/// one of its own. Columns and formatting stay local to the page until
/// Save as the default view writes them into the selected profile.
/// </remarks>
[Authorize(Policy = "DeviceView")]
[Route("/monitor-log")]
[MonitorLog.InteractiveServerRenderMode]
public class MonitorLog : NetMonPage, IDisposable
{
    /// <summary>
    /// The most rows one CSV or PDF will carry. A week-long window across a
    /// thousand devices is millions of rows; rendering every one of them is how
    /// a "quick export" hangs the server and produces a file nobody can open.
    /// </summary>
    private const int MaxExportRows = LogExporter.MaxRows;

    /// <summary>The default window: the last seven days.</summary>
    private const int DefaultWindowHours = 168;

    /// <summary>
    /// The default window is fixed at the moment the page is built and does not slide. A page
    /// opened at 14:00 keeps reading from 14:00 seven days earlier until a filter or reset
    /// recomputes it.
    /// </summary>
    private readonly MonitorLogQuery _query = new()
    {
        PageSize = 100,
        SortBy = "TimestampUtc",
        SortDescending = true,
        FromUtc = DateTime.UtcNow.AddHours(-DefaultWindowHours)
    };

    /// <summary>The page of log entries on screen, or null before the first load.</summary>
    private PagedResult<MonitorLogEntry>? _page;

    /// <summary>The profiles this account can see, for the profile dropdown.</summary>
    private IReadOnlyList<MonitorLogProfile> _profiles = [];

    /// <summary>
    /// The profile the on-screen view is built from.
    /// </summary>
    private MonitorLogProfile? _profile;

    /// <summary>
    /// The profile's id, for the select that keeps its current pick. Kept
    /// beside <see cref="_profile"/> because a primitive is what the select
    /// binds to and the object is what the view reads.
    /// </summary>
    private int _profileId;

    /// <summary>
    /// The columns and formatting on screen. Entirely client-side state: it is
    /// never written to the server unless the user hits Save as the default
    /// view, because one person changing their layout must not rearrange
    /// everyone else's table.
    /// </summary>
    private LogView _view = new();

    /// <summary>The rows-per-page value in the customise dialog, applied with Apply.</summary>
    private int _pageSize = 100;

    /// <summary>The monitoring instance lens, or zero for every instance.</summary>
    private int _instanceFilter;

    /// <summary>The devices to offer as a filter, already inside that instance.</summary>
    private IReadOnlyList<Device> _devices = [];

    /// <summary>The monitoring instances that exist, for the lens above.</summary>
    private IReadOnlyList<MonitoringInstance> _instances = [];

    /// <summary>The device the caller asked for - a link from Device Details.</summary>
    [SupplyParameterFromQuery(Name = "deviceId")]
    private int? DeviceIdFromQuery { get; set; }

    /// <summary>The device filter: zero for every device.</summary>
    private int _deviceFilter;

    /// <summary>The entry-type filter, as its enum name so the select has a value.</summary>
    private string _typeFilter = string.Empty;

    /// <summary>The outcome filter: empty, or "true"/"false" for success.</summary>
    private string _outcomeFilter = string.Empty;

    /// <summary>The chosen look-back in hours; zero means "everything kept".</summary>
    private int _windowHours = DefaultWindowHours;

    /// <summary>Whether the Columns and format dialog is open.</summary>
    private bool _columnsOpen;

    /// <summary>The PDF renderer used by the PDF export.</summary>
    [Inject]
    private ITabularPdfExporter Pdf { get; set; } = default!;

    /// <summary>The JavaScript bridge, for the export download.</summary>
    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Whether the table follows the log: every five seconds it reloads the
    /// current query, so a window left open is a live tail rather than a
    /// snapshot already out of date. Turning it on goes to page one, and
    /// paging away turns it off, because a tail scrolling while you read row
    /// 60 is unusable.
    /// </summary>
    private bool _follow;

    /// <summary>The five-second refresh behind <see cref="_follow"/>, or null.</summary>
    private Timer? _timer;

    /// <summary>Whether an export is being produced, for the Export button.</summary>
    private bool _exporting;

    /// <summary>Whether the default view is being saved, for its button.</summary>
    private bool _savingProfile;

    /// <summary>
    /// The page subscribes to this shared selection in OnInitializedAsync and unsubscribes in
    /// Dispose. Every handler that changes the instance goes through it rather than through _query.
    /// </summary>
    [Inject]
    private InstanceState Selection { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // This sets the browser tab title for this page.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Monitor log — NetMon")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "nm-page-head");
        builder.AddMarkupContent(5, "<h1>Monitor log</h1>");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "nm-page-actions");

        builder.OpenElement(8, "label");
        builder.AddAttribute(9, "class", "nm-check nm-nowrap");
        builder.OpenElement(10, "input");
        builder.AddAttribute(11, "type", "checkbox");
        builder.AddAttribute(12, "checked", _follow);
        builder.AddAttribute(13, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnFollowChanged));
        builder.CloseElement();
        builder.AddMarkupContent(14, "<span>Follow</span>");
        builder.CloseElement();

        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "type", "button");
        builder.AddAttribute(17, "class", "nm-btn nm-btn-sm");
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _columnsOpen = true));
        builder.AddContent(19, "Columns");
        builder.CloseElement();

        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "type", "button");
        builder.AddAttribute(22, "class", "nm-btn nm-btn-sm");
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExportAsync(false)));
        builder.AddAttribute(24, "disabled", _exporting);
        builder.AddContent(25, _exporting ? "Exporting" : "CSV");
        builder.CloseElement();

        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "type", "button");
        builder.AddAttribute(28, "class", "nm-btn nm-btn-sm");
        builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExportAsync(true)));
        builder.AddAttribute(30, "disabled", _exporting);
        builder.AddContent(31, "PDF");
        builder.CloseElement();

        // The save button renders only for accounts meeting SettingsEdit. The click handler does
        // not check the policy again.
        builder.OpenComponent<AuthorizeView>(32);
        builder.AddAttribute(33, "Policy", "SettingsEdit");
        builder.AddAttribute(34, "ChildContent", (RenderFragment<AuthenticationState>)(_ => save =>
        {
            save.OpenElement(35, "button");
            save.AddAttribute(36, "type", "button");
            save.AddAttribute(37, "class", "nm-btn nm-btn-sm");
            save.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveProfileAsync));
            save.AddAttribute(39, "disabled", _profile is null || _savingProfile);
            save.AddContent(40, "Save as the default view");
            save.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<PurgeRecords>(41);
        builder.AddAttribute(42, "Scope", PurgeScope.MonitorLog);
        builder.AddAttribute(43, "Noun", "monitor log entries");
        // After a purge the current page is reloaded, so deleted rows do not linger on screen.
        builder.AddAttribute(44, "OnPurged", EventCallback.Factory.Create(this, SearchAsync));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();

        if (LoadError is not null)
        {
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "nm-alert danger");
            builder.AddAttribute(47, "role", "alert");
            builder.AddContent(48, "The log could not be read: ");
            builder.AddContent(49, LoadError);
            builder.CloseElement();
        }

        // Each sub-renderer numbers its frames from zero. Its own region keeps those sequence
        // numbers from colliding with the ones in this method.
        builder.OpenRegion(50);
        RenderFilters(builder);
        builder.CloseRegion();

        builder.OpenRegion(51);
        RenderLog(builder);
        builder.CloseRegion();

        builder.OpenRegion(52);
        RenderCustomiseModal(builder);
        builder.CloseRegion();
    }

    /// <summary>The toolbar of filter dropdowns above the table.</summary>
    private void RenderFilters(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nm-toolbar");

        // The instance dropdown is hidden when no instances exist. The lens then stays at every
        // instance.
        if (_instances.Count > 0)
        {
            builder.OpenElement(2, "select");
            builder.AddAttribute(3, "class", "nm-input");
            builder.AddAttribute(4, "value", _instanceFilter);
            builder.AddAttribute(5, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInstanceChangedAsync));
            builder.AddAttribute(6, "aria-label", "Monitoring instance");
            AddOption(builder, 7, "0", "All monitoring instances");
            foreach (var instance in _instances)
            {
                AddOption(builder, 8, instance.Id, instance.DisplayName);
            }
            builder.CloseElement();
        }

        builder.OpenElement(9, "select");
        builder.AddAttribute(10, "class", "nm-input");
        // This holds the id and not the object, so the select can show the current pick.
        builder.AddAttribute(11, "value", _profileId);
        builder.AddAttribute(12, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnProfileChangedAsync));
        builder.AddAttribute(13, "aria-label", "Log profile");
        foreach (var profile in _profiles)
        {
            AddOption(builder, 14, profile.Id, profile.Name);
        }
        builder.CloseElement();

        builder.OpenElement(15, "select");
        builder.AddAttribute(16, "class", "nm-input");
        builder.AddAttribute(17, "value", _deviceFilter);
        builder.AddAttribute(18, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnDeviceChangedAsync));
        builder.AddAttribute(19, "aria-label", "Device");
        AddOption(builder, 20, "0", "Any device");
        foreach (var device in _devices)
        {
            AddOption(builder, 21, device.Id, device.Name);
        }
        builder.CloseElement();

        builder.OpenElement(22, "select");
        builder.AddAttribute(23, "class", "nm-input");
        builder.AddAttribute(24, "value", _typeFilter);
        builder.AddAttribute(25, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnTypeChangedAsync));
        builder.AddAttribute(26, "aria-label", "Entry type");
        AddOption(builder, 27, string.Empty, "Any entry");
        foreach (var type in Enum.GetValues<MonitorLogEntryType>())
        {
            AddOption(builder, 28, type, EntryTypeTitle(type));
        }
        builder.CloseElement();

        builder.OpenElement(29, "select");
        builder.AddAttribute(30, "class", "nm-input");
        builder.AddAttribute(31, "value", _outcomeFilter);
        builder.AddAttribute(32, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnOutcomeChangedAsync));
        builder.AddAttribute(33, "aria-label", "Outcome");
        AddOption(builder, 34, string.Empty, "Any outcome");
        AddOption(builder, 35, "true", "Successful only");
        AddOption(builder, 36, "false", "Failures only");
        builder.CloseElement();

        builder.OpenElement(37, "select");
        builder.AddAttribute(38, "class", "nm-input");
        builder.AddAttribute(39, "value", _windowHours);
        builder.AddAttribute(40, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnWindowChangedAsync));
        builder.AddAttribute(41, "aria-label", "Time window");
        AddOption(builder, 42, "1", "Last hour");
        AddOption(builder, 43, "24", "Last 24 hours");
        AddOption(builder, 44, "168", "Last 7 days");
        AddOption(builder, 45, "720", "Last 30 days");
        AddOption(builder, 46, "0", "Everything kept");
        builder.CloseElement();

        builder.AddMarkupContent(47, "<span class=\"nm-spacer\"></span>");

        builder.OpenElement(48, "button");
        builder.AddAttribute(49, "type", "button");
        builder.AddAttribute(50, "class", "nm-btn nm-btn-sm");
        builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetAsync));
        builder.AddContent(52, "Clear filters");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>The paged table of log entries and the scope hint beneath it.</summary>
    private void RenderLog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<LoadingBlock>(0);
        // The loading block only covers the table before the first page arrives. Later reloads,
        // including the follow timer, leave the old rows visible until the new ones replace them.
        builder.AddAttribute(1, "Loading", Loading && _page is null);
        builder.AddAttribute(2, "Message", "Reading the monitoring log");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<PagedTable<MonitorLogEntry>>(4);
            content.AddAttribute(5, "Items", _page?.Items ?? Array.Empty<MonitorLogEntry>());
            content.AddAttribute(6, "Page", _query.Page);
            content.AddAttribute(7, "PageSize", _query.PageSize);
            content.AddAttribute(8, "OnPageSizeChanged", EventCallback.Factory.Create<int>(this, OnPageSizeChangedAsync));
            content.AddAttribute(9, "TotalCount", _page?.TotalCount ?? 0);
            content.AddAttribute(10, "Compact", true);
            content.AddAttribute(11, "Empty", "Nothing logged for these filters");
            content.AddAttribute(12, "OnPageChanged", EventCallback.Factory.Create<int>(this, GoToPageAsync));
            content.AddAttribute(13, "Header", (RenderFragment)RenderHeaderCells);
            content.AddAttribute(14, "Row", (RenderFragment<MonitorLogEntry>)RenderRow);
            content.CloseComponent();

            content.OpenElement(15, "p");
            content.AddAttribute(16, "class", "nm-hint");
            content.AddContent(17, ScopeDescription);
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>The table headings for the columns the view shows.</summary>
    private void RenderHeaderCells(RenderTreeBuilder builder)
    {
        if (_view.Timestamp) { builder.AddMarkupContent(0, "<th class=\"nm-right\">Time</th>"); }
        if (_view.Device) { builder.AddMarkupContent(1, "<th>Device</th>"); }
        if (_view.IpAddress) { builder.AddMarkupContent(2, "<th>Address</th>"); }
        if (_view.EntryType) { builder.AddMarkupContent(3, "<th>Entry</th>"); }
        if (_view.Status) { builder.AddMarkupContent(4, "<th>Status</th>"); }
        if (_view.SentReceived) { builder.AddMarkupContent(5, "<th class=\"nm-right\">Sent / received</th>"); }
        if (_view.Rtt) { builder.AddMarkupContent(6, "<th class=\"nm-right\">RTT</th>"); }
        if (_view.MinMaxAvg) { builder.AddMarkupContent(7, "<th class=\"nm-right\">Min / avg / max</th>"); }
        if (_view.Jitter) { builder.AddMarkupContent(8, "<th class=\"nm-right\">Jitter</th>"); }
        if (_view.PacketLoss) { builder.AddMarkupContent(9, "<th class=\"nm-right\">Loss</th>"); }
        if (_view.Ttl) { builder.AddMarkupContent(10, "<th class=\"nm-right\">TTL</th>"); }
        if (_view.Message) { builder.AddMarkupContent(11, "<th>Message</th>"); }
    }

    /// <summary>One table row, faint when the entry did not succeed.</summary>
    private RenderFragment RenderRow(MonitorLogEntry entry) => builder =>
    {
        builder.OpenElement(0, "tr");
        // A null class omits the attribute entirely. A successful row therefore carries no class
        // at all.
        builder.AddAttribute(1, "class", entry.Success ? null : "nm-faint");

        if (_view.Timestamp)
        {
            builder.OpenElement(2, "td");
            builder.AddAttribute(3, "class", "nm-right nm-nowrap nm-small nm-muted");
            builder.AddAttribute(4, "title", Formatting.FormatUtc(entry.TimestampUtc));
            builder.AddContent(5, FormatTimestamp(entry.TimestampUtc));
            builder.CloseElement();
        }

        if (_view.Device)
        {
            builder.OpenElement(6, "td");
            builder.AddAttribute(7, "class", "nm-truncate");
            if (entry.DeviceId is int deviceId)
            {
                builder.OpenComponent<DeviceLink>(8);
                builder.AddAttribute(9, "DeviceId", deviceId);
                builder.AddAttribute(10, "Name", entry.DeviceName);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(11, "span");
                builder.AddAttribute(12, "class", "nm-muted");
                // An entry without a device id is not linked. A blank name is shown as "NetMon",
                // so the cell is never empty.
                builder.AddContent(13, string.IsNullOrWhiteSpace(entry.DeviceName) ? "NetMon" : entry.DeviceName);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        if (_view.IpAddress)
        {
            builder.OpenElement(14, "td");
            builder.AddAttribute(15, "class", "nm-num nm-nowrap");
            builder.AddContent(16, entry.IpAddress);
            builder.CloseElement();
        }

        if (_view.EntryType)
        {
            builder.OpenElement(17, "td");
            builder.AddAttribute(18, "class", "nm-nowrap");
            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", "nm-badge " + (entry.Success ? "up" : "down"));
            builder.AddContent(21, EntryTypeTitle(entry.EntryType));
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_view.Status)
        {
            builder.OpenElement(22, "td");
            builder.AddAttribute(23, "class", "nm-nowrap");
            if (entry.Status is DeviceStatus status)
            {
                builder.OpenComponent<StatusBadge>(24);
                builder.AddAttribute(25, "Status", status);
                builder.AddAttribute(26, "Description", entry.StatusText);
                builder.CloseComponent();

                // "from" is only shown for a real transition. A previous status equal to the
                // current one, or a missing one, shows the badge alone.
                if (entry.PreviousStatus is DeviceStatus previous && previous != status)
                {
                    builder.OpenElement(27, "span");
                    builder.AddAttribute(28, "class", "nm-small nm-muted");
                    builder.AddContent(29, " from ");
                    builder.AddContent(30, Formatting.StatusLabel(previous));
                    builder.CloseElement();
                }
            }
            else
            {
                builder.AddMarkupContent(31, "<span class=\"nm-muted\">—</span>");
            }
            builder.CloseElement();
        }

        if (_view.SentReceived)
        {
            builder.OpenElement(32, "td");
            builder.AddAttribute(33, "class", "nm-right nm-num nm-nowrap");
            builder.AddContent(34, Display(entry.SentCount));
            builder.AddContent(35, " / ");
            builder.AddContent(36, Display(entry.ReceivedCount));
            builder.CloseElement();
        }

        if (_view.Rtt)
        {
            builder.OpenElement(37, "td");
            builder.AddAttribute(38, "class", "nm-right nm-num nm-nowrap " + RttClass(entry.RttMs));
            builder.AddContent(39, Display(entry.RttMs, 2, " ms"));
            builder.CloseElement();
        }

        if (_view.MinMaxAvg)
        {
            builder.OpenElement(40, "td");
            builder.AddAttribute(41, "class", "nm-right nm-num nm-nowrap nm-small");
            builder.AddContent(42, Display(entry.MinRttMs, 1));
            builder.AddContent(43, " / ");
            builder.AddContent(44, Display(entry.AvgRttMs, 1));
            builder.AddContent(45, " / ");
            builder.AddContent(46, Display(entry.MaxRttMs, 1));
            builder.CloseElement();
        }

        if (_view.Jitter)
        {
            builder.OpenElement(47, "td");
            builder.AddAttribute(48, "class", "nm-right nm-num nm-nowrap " + JitterClass(entry.JitterMs));
            builder.AddContent(49, Display(entry.JitterMs, 2, " ms"));
            builder.CloseElement();
        }

        if (_view.PacketLoss)
        {
            builder.OpenElement(50, "td");
            builder.AddAttribute(51, "class", "nm-right nm-num nm-nowrap " + LossClass(entry.PacketLossPercent));
            builder.AddContent(52, Display(entry.PacketLossPercent, 1, " %"));
            builder.CloseElement();
        }

        if (_view.Ttl)
        {
            builder.OpenElement(53, "td");
            builder.AddAttribute(54, "class", "nm-right nm-num");
            builder.AddContent(55, Display(entry.Ttl));
            builder.CloseElement();
        }

        if (_view.Message)
        {
            builder.OpenElement(56, "td");
            builder.AddAttribute(57, "class", "nm-truncate");
            builder.AddAttribute(58, "title", entry.Message);
            builder.AddContent(59, entry.Message);
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    /// <summary>The Columns and format dialog.</summary>
    private void RenderCustomiseModal(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Modal>(0);
        builder.AddAttribute(1, "Visible", _columnsOpen);
        builder.AddAttribute(2, "Size", "wide");
        builder.AddAttribute(3, "Title", "Customise the log view");
        builder.AddAttribute(4, "OnClose", EventCallback.Factory.Create(this, () => _columnsOpen = false));
        builder.AddAttribute(5, "ChildContent", (RenderFragment)RenderCustomiseForm);
        builder.CloseComponent();
    }

    private void RenderCustomiseForm(RenderTreeBuilder builder)
    {
        // This wording has to match what the code does: the view is local until saved, and it also
        // shapes the CSV.
        builder.AddMarkupContent(0, "<p class=\"nm-muted\">These settings shape the table above and the CSV export. Saving them to the profile makes them the default for everyone.</p>");
        builder.AddMarkupContent(1, "<h3>Columns</h3>");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "nm-field");
        AddColumnToggle(builder, 4, "Time", _view.Timestamp, value => _view.Timestamp = value);
        AddColumnToggle(builder, 5, "Device", _view.Device, value => _view.Device = value);
        AddColumnToggle(builder, 6, "Address", _view.IpAddress, value => _view.IpAddress = value);
        AddColumnToggle(builder, 7, "Entry type", _view.EntryType, value => _view.EntryType = value);
        AddColumnToggle(builder, 8, "Status", _view.Status, value => _view.Status = value);
        AddColumnToggle(builder, 9, "Sent and received", _view.SentReceived, value => _view.SentReceived = value);
        AddColumnToggle(builder, 10, "Round-trip time", _view.Rtt, value => _view.Rtt = value);
        AddColumnToggle(builder, 11, "Minimum, average and maximum", _view.MinMaxAvg, value => _view.MinMaxAvg = value);
        AddColumnToggle(builder, 12, "Jitter", _view.Jitter, value => _view.Jitter = value);
        AddColumnToggle(builder, 13, "Packet loss", _view.PacketLoss, value => _view.PacketLoss = value);
        AddColumnToggle(builder, 14, "TTL", _view.Ttl, value => _view.Ttl = value);
        AddColumnToggle(builder, 15, "Message", _view.Message, value => _view.Message = value);
        builder.CloseElement();

        builder.AddMarkupContent(16, "<h3>Format</h3>");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "nm-form-grid");

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "nm-field");
        builder.AddMarkupContent(21, "<label class=\"nm-label\" for=\"log-timestamp-format\">Timestamp format</label>");
        builder.OpenElement(22, "select");
        builder.AddAttribute(23, "id", "log-timestamp-format");
        builder.AddAttribute(24, "class", "nm-input");
        builder.AddAttribute(25, "value", BindConverter.FormatValue(_view.TimestampFormat));
        builder.AddAttribute(26, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => _view.TimestampFormat = value, _view.TimestampFormat));
        // Tells the renderer that the onchange binder updates "value". The select then keeps the
        // new pick without waiting for a re-render.
        builder.SetUpdatesAttributeName("value");
        foreach (var format in TimestampFormats)
        {
            AddOption(builder, 27, format.Pattern, format.Title);
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "nm-field");
        builder.AddMarkupContent(30, "<label class=\"nm-label\" for=\"log-timezone\">Time zone</label>");
        builder.OpenElement(31, "select");
        builder.AddAttribute(32, "id", "log-timezone");
        builder.AddAttribute(33, "class", "nm-input");
        builder.AddAttribute(34, "value", BindConverter.FormatValue(_view.TimeZoneId));
        builder.AddAttribute(35, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => _view.TimeZoneId = value, _view.TimeZoneId));
        builder.SetUpdatesAttributeName("value");
        // UTC is always offered first, because FormatTimestamp treats that id specially and skips
        // the zone lookup.
        AddOption(builder, 36, "UTC", "UTC");
        foreach (var zone in TimeZones)
        {
            AddOption(builder, 37, zone.Id, zone.DisplayName);
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "nm-form-grid");

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "nm-field");
        builder.AddMarkupContent(42, "<label class=\"nm-label\" for=\"log-delimiter\">Export delimiter</label>");
        builder.OpenElement(43, "select");
        builder.AddAttribute(44, "id", "log-delimiter");
        builder.AddAttribute(45, "class", "nm-input");
        builder.AddAttribute(46, "value", BindConverter.FormatValue(_view.Delimiter));
        builder.AddAttribute(47, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => _view.Delimiter = value, _view.Delimiter));
        builder.SetUpdatesAttributeName("value");
        AddOption(builder, 48, ",", "Comma");
        AddOption(builder, 49, ";", "Semicolon");
        AddOption(builder, 50, "|", "Pipe");
        // The tab option's value is a real tab character, which the CSV writer uses as is.
        AddOption(builder, 51, "\t", "Tab");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "nm-field");
        builder.AddMarkupContent(54, "<label class=\"nm-label\" for=\"log-page-size\">Rows per page</label>");
        builder.OpenElement(55, "input");
        builder.AddAttribute(56, "id", "log-page-size");
        builder.AddAttribute(57, "class", "nm-input");
        builder.AddAttribute(58, "type", "number");
        builder.AddAttribute(59, "min", "10");
        builder.AddAttribute(60, "max", "500");
        // The number is written and read with the invariant culture, so a locale's digit grouping
        // cannot break parsing.
        builder.AddAttribute(61, "value", BindConverter.FormatValue(_pageSize, CultureInfo.InvariantCulture));
        builder.AddAttribute(62, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _pageSize = value, _pageSize, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "nm-modal-foot");
        builder.OpenElement(65, "button");
        builder.AddAttribute(66, "type", "button");
        builder.AddAttribute(67, "class", "nm-btn");
        builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetColumns));
        builder.AddContent(69, "Reset to the profile");
        builder.CloseElement();
        builder.AddMarkupContent(70, "<span class=\"nm-spacer\"></span>");
        builder.OpenElement(71, "button");
        builder.AddAttribute(72, "type", "button");
        builder.AddAttribute(73, "class", "nm-btn nm-btn-primary");
        builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyColumnsAsync));
        builder.AddContent(75, "Apply");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>One option of a select, in its own region so loops can reuse it.</summary>
    private static void AddOption(RenderTreeBuilder builder, int sequence, object value, string? text)
    {
        // Inside a region, every option gets the same inner sequence numbers 0 to 2. A loop can
        // therefore call this with one fixed sequence per call site, and Blazor's diffing still
        // pairs options up by position.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "option");
        builder.AddAttribute(1, "value", value);
        builder.AddContent(2, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>One column checkbox in the customise dialog, bound to the view.</summary>
    private void AddColumnToggle(RenderTreeBuilder builder, int sequence, string label, bool value, Action<bool> setValue)
    {
        // This uses the same region trick as AddOption, so twelve toggles can share inner sequence
        // numbers 0 to 7.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "nm-check");
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "type", "checkbox");
        builder.AddAttribute(4, "checked", BindConverter.FormatValue(value));
        builder.AddAttribute(5, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value));
        // The checkbox's bound attribute is "checked", not "value". Without this the box can snap
        // back to its old state after a click.
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.OpenElement(6, "span");
        builder.AddContent(7, label);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    protected override async Task OnInitializedAsync()
    {
        Selection.Changed += OnSelectionChanged;

        // A null selection means every instance. The dropdown uses 0 for that, and the query keeps
        // null.
        _instanceFilter = Selection.SelectedInstanceId ?? 0;
        _query.InstanceId = Selection.SelectedInstanceId;

        // A device id in the address pins the log to that device; the
        // instance selection is left as it is.
        if (DeviceIdFromQuery is > 0 and var pinned)
        {
            _deviceFilter = pinned;
            _query.DeviceId = pinned;
        }

        // Reference data comes first so that the search which follows reads the chosen profile's
        // id into the query.
        await LoadReferenceDataAsync();
        await SearchAsync();
    }

    protected override void Dispose(bool disposing)
    {
        // The timer and the subscription are released only on a disposing call. A stale
        // subscription would keep reloading a page that is gone.
        if (disposing)
        {
            Selection.Changed -= OnSelectionChanged;
            _timer?.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// The shared instance selection changed: re-scope the reference data,
    /// the device dropdown and the log to that instance.
    /// </summary>
    private void OnSelectionChanged() => _ = ApplyInstanceAsync();

    private async Task ApplyInstanceAsync()
    {
        _instanceFilter = Selection.SelectedInstanceId ?? 0;
        _query.InstanceId = Selection.SelectedInstanceId;
        // The instance changes what every page holds, so paging starts again from one.
        _query.Page = 1;

        // The device list has to be reloaded before the check below. That check compares the old
        // pick against the new instance's devices.
        await LoadReferenceDataAsync();

        // A device picked under the previous instance is no longer on offer;
        // pretending it is a filter would silently return nothing.
        if (_deviceFilter != 0 && _devices.All(d => d.Id != _deviceFilter))
        {
            _deviceFilter = 0;
            _query.DeviceId = null;
        }

        await SearchAsync();
    }

    /// <summary>
    /// Pick up the monitoring instances, the profiles and the devices for the
    /// selected instance. Runs on first load and whenever the instance changes.
    /// </summary>
    private Task LoadReferenceDataAsync() => LoadAsync(async (services, ct) =>
    {
        var profiles = services.GetRequiredService<IRepository<MonitorLogProfile>>();
        var devices = services.GetRequiredService<IDeviceRepository>();
        var instances = services.GetRequiredService<IMonitoringInstanceService>();

        _instances = (await instances.ListAsync(true, ct))
            .OrderBy(i => i.SortOrder)
            .ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var all = await profiles.ListAsync(ct);
        // Profiles tied to no instance are always offered. With no instance selected, every
        // profile is offered. Enabled profiles sort before disabled ones, then by name ignoring
        // case.
        _profiles = all
            .Where(p => p.InstanceId is null
                        || Selection.SelectedInstanceId is null
                        || p.InstanceId == Selection.SelectedInstanceId)
            .OrderByDescending(p => p.IsEnabled)
            .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // The current pick is kept when the new list still holds it, and otherwise the first
        // profile is used. With no profiles at all, the id becomes 0 and the view stays as it was.
        _profile = _profiles.FirstOrDefault(p => p.Id == _profileId) ?? _profiles.FirstOrDefault();
        _profileId = _profile?.Id ?? 0;

        if (_profile is not null)
        {
            // This replaces any unsaved local column changes with the profile's layout. It happens
            // on every instance change, not only on first load.
            _view = LogView.From(_profile);
            // This keeps the dialog's rows-per-page field in step with the query, so opening the
            // dialog shows the size in force.
            _pageSize = _query.PageSize;
        }

        // The device dropdown is capped at a thousand devices, sorted by name.
        var page = await devices.SearchAsync(
            new DeviceQuery
            {
                InstanceId = Selection.SelectedInstanceId,
                PageSize = 1000,
                SortBy = "Name"
            },
            ct);

        _devices = page.Items;
    }, false);

    /// <summary>
    /// Load one page of the log for the current filters.
    /// </summary>
    private Task SearchAsync() => SearchAsync(quiet: false);

    /// <summary>
    /// Load one page. Quiet is what the follow timer uses, so a window left
    /// open does not flash its loading block every five seconds.
    /// </summary>
    private Task SearchAsync(bool quiet) => LoadAsync(async (services, ct) =>
    {
        // The select uses 0 for "no profile", and the query needs null for that case.
        _query.ProfileId = _profileId == 0 ? null : _profileId;
        _page = await services.GetRequiredService<IMonitorLogRepository>().SearchAsync(_query, ct);
    }, !quiet);

    private void OnFollowChanged(ChangeEventArgs args)
    {
        // The checkbox value arrives as a boxed bool. A missing value counts as off.
        _follow = (bool?)args.Value ?? false;
        // Any earlier timer is always disposed first. Toggling twice must never leave two timers
        // reloading at once.
        _timer?.Dispose();
        _timer = null;

        if (_follow)
        {
            // The tail shows the newest rows, so it starts on page one before the first tick.
            _query.Page = 1;
            _timer = CreateRefreshTimer(() => SearchAsync(quiet: true), TimeSpan.FromSeconds(5));
        }
    }

    private async Task OnProfileChangedAsync(ChangeEventArgs args)
    {
        // An unparseable value gives 0. No profile matches 0, so the view keeps its current
        // columns, but the search then runs unprofiled.
        _profileId = int.TryParse(args.Value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
            ? id
            : 0;

        _profile = _profiles.FirstOrDefault(p => p.Id == _profileId);
        if (_profile is not null)
        {
            _view = LogView.From(_profile);
        }

        _query.Page = 1;
        await SearchAsync();
    }

    private Task OnInstanceChangedAsync(ChangeEventArgs args)
    {
        _ = int.TryParse(args.Value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value);
        // Picking the instance already selected does nothing. Otherwise Select raises Changed, and
        // ApplyInstanceAsync does the reload, so no search is started here.
        if ((Selection.SelectedInstanceId ?? 0) == value) return Task.CompletedTask;
        Selection.Select(value == 0 ? null : value);
        return Task.CompletedTask;
    }

    private Task OnDeviceChangedAsync(ChangeEventArgs args)
    {
        _deviceFilter = int.TryParse(args.Value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
            ? id
            : 0;

        _query.DeviceId = _deviceFilter == 0 ? null : _deviceFilter;
        _query.Page = 1;

        return SearchAsync();
    }

    private Task OnTypeChangedAsync(ChangeEventArgs args)
    {
        _typeFilter = args.Value?.ToString() ?? string.Empty;
        // The empty "Any entry" value fails to parse and becomes null, which means no type filter.
        _query.EntryType = Enum.TryParse<MonitorLogEntryType>(_typeFilter, out var type) ? type : null;
        _query.Page = 1;

        return SearchAsync();
    }

    private Task OnOutcomeChangedAsync(ChangeEventArgs args)
    {
        _outcomeFilter = args.Value?.ToString() ?? string.Empty;
        // bool.TryParse accepts "true" and "false" in any case. The empty "Any outcome" value
        // becomes null.
        _query.Success = bool.TryParse(_outcomeFilter, out var outcome) ? outcome : null;
        _query.Page = 1;

        return SearchAsync();
    }

    private Task OnWindowChangedAsync(ChangeEventArgs args)
    {
        // An unparseable value falls back to 24 hours, not to the seven-day default.
        _windowHours = int.TryParse(args.Value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var hours)
            ? hours
            : 24;

        // The window is measured from now at the moment of the change. For example, 24 picked at
        // 09:30 reads from 09:30 the day before. Zero drops the lower bound and keeps everything.
        _query.FromUtc = _windowHours == 0 ? null : DateTime.UtcNow.AddHours(-_windowHours);
        _query.ToUtc = null;
        _query.Page = 1;

        return SearchAsync();
    }

    /// <summary>
    /// Clear every filter back to the defaults: any device, any entry type and
    /// outcome, the last seven days, and every monitoring instance.
    /// </summary>
    private Task ResetAsync()
    {
        // The instance lens is not cleared here. It is widened below through the shared selection,
        // so the page, the selection and the other pages that listen to it stay agreed.
        _deviceFilter = 0;
        _typeFilter = string.Empty;
        _outcomeFilter = string.Empty;
        _windowHours = DefaultWindowHours;

        _query.DeviceId = null;
        _query.EntryType = null;
        _query.Success = null;
        _query.FromUtc = DateTime.UtcNow.AddHours(-DefaultWindowHours);
        _query.ToUtc = null;
        _query.Page = 1;

        // With an instance selected, clearing the filters also widens the
        // shared selection to every instance; its Changed event reloads this
        // page, so no search is started here.
        if (Selection.SelectedInstanceId is not null)
        {
            // SelectAll raises Changed. Starting a search here as well would load the log twice,
            // once under the old instance.
            Selection.SelectAll();
            return Task.CompletedTask;
        }

        return SearchAsync();
    }

    private async Task OnPageSizeChangedAsync(int size)
    {
        // A new page size reshapes every page, so the current page number no longer points at the
        // same rows.
        _query.PageSize = size;
        _query.Page = 1;
        await SearchAsync();
    }

    private Task GoToPageAsync(int page)
    {
        // Following is a tail of the newest rows; a later page would be
        // yanked back to one every five seconds, which is plainly unusable.
        // Switching follow off makes the page change stick.
        if (page != 1 && _follow)
        {
            _follow = false;
            _timer?.Dispose();
            _timer = null;
        }

        // Page one while following keeps the tail running. Any other page has already stopped it
        // above.
        _query.Page = page;
        return SearchAsync();
    }

    /// <summary>
    /// Reload the dialog from the selected profile, discarding what was on
    /// screen: the escape hatch after a few local changes.
    /// </summary>
    private void ResetColumns()
    {
        // Without a profile there is nothing to reset to, and the dialog keeps its current state.
        if (_profile is not null)
        {
            _view = LogView.From(_profile);
        }
    }

    private Task ApplyColumnsAsync()
    {
        // Columns and format take effect at once through _view. Apply only closes the dialog,
        // commits the rows-per-page value and reloads.
        _columnsOpen = false;
        // The value is clamped to the 10 to 500 range the input advertises. Typing 5 gives 10, and
        // typing 900 gives 500.
        _query.PageSize = Math.Clamp(_pageSize, 10, 500);
        _query.Page = 1;

        return SearchAsync();
    }

    /// <summary>
    /// The fixed list of timestamp layouts offered, each shown beside an
    /// example so nobody has to read a format string to know what it prints.
    /// The values are .NET date and time patterns.
    /// </summary>
    private static readonly TimestampFormat[] TimestampFormats =
    [
        new("yyyy-MM-dd HH:mm:ss", "2026-09-11 14:05:09"),
        new("yyyy-MM-dd HH:mm:ss.fff", "2026-09-11 14:05:09.482"),
        new("HH:mm:ss", "14:05:09"),
        new("dd/MM/yyyy HH:mm:ss", "11/09/2026 14:05:09"),
        new("MM/dd/yyyy hh:mm:ss tt", "09/11/2026 02:05:09 PM"),
        new("O", "ISO 8601")
    ];

    /// <summary>
    /// Writes the current view into the selected profile, so everyone pulling
    /// up the log after you sees what you see. The button is only offered
    /// with the <c>SettingsEdit</c> policy, because the profile is shared
    /// configuration.
    /// </summary>
    private async Task SaveProfileAsync()
    {
        // The button is disabled without a profile. This also covers a click that arrives as the
        // profile list empties.
        if (_profile is null)
        {
            return;
        }

        _savingProfile = true;
        try
        {
            // The view's values are copied onto the shared profile object before the write.
            _view.ApplyTo(_profile);

            await InScopeAsync(async (services, ct) =>
            {
                var profiles = services.GetRequiredService<IRepository<MonitorLogProfile>>();
                var unitOfWork = services.GetRequiredService<IUnitOfWork>();

                // The stamp is set inside the scope, just before the write, so it records the save
                // time and not the click time.
                _profile.UpdatedUtc = DateTime.UtcNow;
                profiles.Update(_profile);
                await unitOfWork.SaveChangesAsync(ct);
            });

            // _profile is the same object written above, so the name shown is the name of the
            // profile just saved.
            Toast.Success($"{_profile.Name} was saved as the default view.");
        }
        catch (Exception ex)
        {
            Toast.Error($"The profile could not be saved: {ex.Message}");
        }
        finally
        {
            _savingProfile = false;
        }
    }

    /// <summary>The instance the lens is set to, for labelling exports.</summary>
    private MonitoringInstance? SelectedInstance => _instanceFilter == 0
        ? null
        : _instances.FirstOrDefault(i => i.Id == _instanceFilter);

    /// <summary>
    /// Tell the operator exactly whose log this is, in words the column layout
    /// does not: every instance, or one instance's devices.
    /// </summary>
    private string ScopeDescription
    {
        get
        {
            var instance = SelectedInstance;

            if (instance is null)
            {
                // With one instance or none there is nothing to narrow to, so no hint is shown.
                return _instances.Count > 1
                    ? "Showing the monitoring log for every monitoring instance. Pick one above to narrow the " +
                      "table and the exports to it."
                    : string.Empty;
            }

            return $"Showing the monitoring log for {instance.DisplayName} only. Entries not tied to a device " +
                   "in that instance are not listed, and the CSV, PDF and report exports cover exactly these " +
                   "rows.";
        }
    }

    /// <summary>
    /// The column headings, in the order the view shows them - the same cells
    /// <see cref="PlainCells"/> yields, so a CSV cannot drift from the screen.
    /// </summary>
    private IEnumerable<string> HeaderCells()
    {
        if (_view.Timestamp) { yield return "Time"; }
        if (_view.Device) { yield return "Device"; }
        if (_view.IpAddress) { yield return "Address"; }
        if (_view.EntryType) { yield return "Entry"; }
        if (_view.Status) { yield return "Status"; }
        // The screen's single Sent / received column becomes two CSV columns here, Sent and
        // Received. PlainCells must yield exactly the same count and order, or every later cell
        // lands under the wrong heading.
        if (_view.SentReceived) { yield return "Sent"; }
        if (_view.SentReceived) { yield return "Received"; }
        if (_view.Rtt) { yield return "RttMs"; }
        if (_view.MinMaxAvg) { yield return "MinRttMs"; }
        if (_view.MinMaxAvg) { yield return "AvgRttMs"; }
        if (_view.MinMaxAvg) { yield return "MaxRttMs"; }
        if (_view.Jitter) { yield return "JitterMs"; }
        if (_view.PacketLoss) { yield return "PacketLossPercent"; }
        if (_view.Ttl) { yield return "Ttl"; }
        if (_view.Message) { yield return "Message"; }
    }

    /// <summary>
    /// Only the CSV path escapes cells through Formatting.CsvField. The PDF export takes PlainCells
    /// unescaped, so escaping belongs here and not in PlainCells.
    /// </summary>
    private IEnumerable<string> RowCells(MonitorLogEntry entry) =>
        PlainCells(entry).Select(Formatting.CsvField);

    private IEnumerable<string> PlainCells(MonitorLogEntry entry)
    {
        if (_view.Timestamp) { yield return FormatTimestamp(entry.TimestampUtc); }
        if (_view.Device) { yield return entry.DeviceName ?? string.Empty; }
        if (_view.IpAddress) { yield return entry.IpAddress ?? string.Empty; }
        if (_view.EntryType) { yield return entry.EntryType.ToString(); }
        // The enum name is used when there is a status. Otherwise the entry's own text is used,
        // and otherwise the cell is empty.
        if (_view.Status) { yield return entry.Status?.ToString() ?? entry.StatusText ?? string.Empty; }
        if (_view.SentReceived) { yield return Number(entry.SentCount); }
        // This pairs with the Sent and Received headings. Any column added or reordered here must
        // be changed in HeaderCells in the same place.
        if (_view.SentReceived) { yield return Number(entry.ReceivedCount); }
        if (_view.Rtt) { yield return Number(entry.RttMs); }
        if (_view.MinMaxAvg) { yield return Number(entry.MinRttMs); }
        if (_view.MinMaxAvg) { yield return Number(entry.AvgRttMs); }
        if (_view.MinMaxAvg) { yield return Number(entry.MaxRttMs); }
        if (_view.Jitter) { yield return Number(entry.JitterMs); }
        if (_view.PacketLoss) { yield return Number(entry.PacketLossPercent); }
        if (_view.Ttl) { yield return Number(entry.Ttl); }
        if (_view.Message) { yield return entry.Message ?? string.Empty; }
    }

    /// <summary>
    /// The unrounded culture-invariant form of a nullable count; empty rather
    /// than "0" when there is nothing, so an empty cell stays an empty cell.
    /// </summary>
    private static string Number(int? value) =>
        value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// At most three decimals, with no trailing zeros, in invariant form. For example, 12.34567
    /// gives "12.346", 3.0 gives "3" and 0.5 gives "0.5".
    /// </summary>
    private static string Number(double? value) =>
        value?.ToString("0.###", CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>A whole number for the table, or a dash when there is none.</summary>
    private static string Display(int? value) =>
        value is int number ? Invariant(number) : "—";

    /// <summary>A measurement for the table with its unit, or a dash when there is none.</summary>
    private static string Display(double? value, int decimals, string unit = "") =>
        value is double number ? Formatting.Number(number, decimals) + unit : "—";

    /// <summary>
    /// Renders an entry's UTC instant with the chosen layout and time zone. An
    /// unknown zone id falls back to UTC rather than throwing, because a render
    /// exception on one row is not worth losing the whole export for.
    /// </summary>
    private string FormatTimestamp(DateTime utc)
    {
        var local = utc;

        // "utc" in any case skips the zone lookup altogether.
        if (!string.Equals(_view.TimeZoneId, "UTC", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // An unknown or corrupt zone id renders in UTC. The column does not say so.
                local = TimeZoneInfo.ConvertTimeFromUtc(utc, TimeZoneInfo.FindSystemTimeZoneById(_view.TimeZoneId));
            }
            catch (TimeZoneNotFoundException)
            {
                local = utc;
            }
            catch (InvalidTimeZoneException)
            {
                local = utc;
            }
        }

        // The layout is formatted with the invariant culture, so "tt" prints AM/PM and separators
        // do not follow the server's locale. With "O", 14:05:09 UTC prints as a round-trip string
        // ending in Z when no zone was applied.
        return local.ToString(_view.TimestampFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Every zone on this host, ordered by UTC offset and then id so an
    /// operator scans east to west rather than through an alphabet.
    /// </summary>
    private static readonly IReadOnlyList<TimeZoneInfo> TimeZones =
        TimeZoneInfo.GetSystemTimeZones()
            .OrderBy(z => z.BaseUtcOffset)
            .ThenBy(z => z.Id)
            .ToArray();

    private static string Invariant(int value) =>
        value.ToString(CultureInfo.InvariantCulture);

    /// <summary>The wording each entry type is shown under.</summary>
    private static string EntryTypeTitle(MonitorLogEntryType type) => type switch
    {
        MonitorLogEntryType.PingProbe => "Ping",
        MonitorLogEntryType.SnmpPoll => "SNMP poll",
        MonitorLogEntryType.StatusChange => "Status change",
        MonitorLogEntryType.ThresholdBreach => "Threshold",
        MonitorLogEntryType.DiscoveryEvent => "Discovery",
        MonitorLogEntryType.ConfigBackup => "Backup",
        MonitorLogEntryType.ServiceEvent => "Service",
        MonitorLogEntryType.TraceRoute => "Trace route",
        _ => "Port check"
    };

    /// <summary>
    /// Emphasises a round trip at or above the profile's warning value, so the
    /// eye is pulled to the rows that mattered.
    /// </summary>
    private string RttClass(double? rtt) =>
        _profile?.RttWarningMs is double warning && rtt is double value && value >= warning
            ? "nm-bold"
            : string.Empty;

    /// <summary>
    /// This follows the RttClass rule: at or above the profile's jitter warning, and never bold
    /// without a profile or a value.
    /// </summary>
    private string JitterClass(double? jitter) =>
        _profile?.JitterWarningMs is double warning && jitter is double value && value >= warning
            ? "nm-bold"
            : string.Empty;

    /// <summary>
    /// This follows the RttClass rule for loss. With a 5 % threshold, a 5.0 % row is emphasised.
    /// </summary>
    private string LossClass(double? loss) =>
        _profile?.LossWarningPercent is double warning && loss is double value && value >= warning
            ? "nm-bold"
            : string.Empty;

    /// <summary>
    /// Reads the entries matching the current filters, up to
    /// <see cref="MaxExportRows"/>, and hands them to the browser as CSV or PDF
    /// in the columns the view shows.
    /// </summary>
    /// <param name="asPdf"><c>true</c> for PDF, <c>false</c> for CSV.</param>
    private async Task ExportAsync(bool asPdf)
    {
        _exporting = true;

        try
        {
            // The export reads the same query as the table, filters and scope included. What is
            // exported is what the filters select, capped at MaxExportRows.
            var rows = await InScopeAsync(
                (services, ct) => services.GetRequiredService<IMonitorLogRepository>()
                    .ExportAsync(_query, MaxExportRows, ct));

            // An empty result stops here with a warning instead of downloading a header-only file.
            // The finally block still re-enables the buttons.
            if (rows.Count == 0)
            {
                Toast.Warning("There is nothing to export for these filters.");
                return;
            }

            var instanceName = SelectedInstance?.DisplayName;
            var fileName = "netmon-monitor-log" + Shared.LogExporter.FileNameScope(instanceName);

            if (asPdf)
            {
                // Headings and cells come from the same view at the same moment, so their column
                // counts match.
                var header = HeaderCells().ToArray();
                var plain = rows
                    .Select(e => PlainCells(e).Cast<object>().ToArray())
                    .ToList();

                await Shared.LogExporter.DownloadPdfAsync(
                    JS, Pdf, fileName, "Monitoring log",
                    Shared.LogExporter.RangeSubtitle(
                        _query.FromUtc, _query.ToUtc, plain.Count,
                        Shared.LogExporter.ScopeLabel(instanceName)),
                    header, plain);
            }
            else
            {
                // An empty delimiter falls back to a comma, so the CSV never runs its fields
                // together.
                var separator = string.IsNullOrEmpty(_view.Delimiter) ? "," : _view.Delimiter;
                var sb = new StringBuilder();

                sb.AppendLine(string.Join(separator, HeaderCells()));
                foreach (var entry in rows)
                {
                    sb.AppendLine(string.Join(separator, RowCells(entry)));
                }

                // The stamp is UTC and accurate to the second. Two exports within the same second
                // share a file name.
                var name = $"{fileName}-{DateTime.UtcNow:yyyyMMdd-HHmmss}.csv";
                await JS.InvokeVoidAsync("netmon.downloadText", name, "text/csv", sb.ToString());
            }

            // A count equal to the cap is reported as reaching the limit, because more rows may
            // lie beyond it. For example, 100000 rows triggers the narrowing advice and 99999 does
            // not.
            Toast.Success(rows.Count >= MaxExportRows
                ? $"{Invariant(rows.Count)} rows exported, which is the limit for one export. Narrow the time window for the rest."
                : $"{Invariant(rows.Count)} rows exported.");
        }
        catch (JSDisconnectedException)
        {
            // The window went away mid-export; nothing to report to.
        }
        catch (Exception ex)
        {
            Toast.Error($"The export failed: {ex.Message}");
        }
        finally
        {
            // The buttons are re-enabled on every path, including the early return for an empty
            // result.
            _exporting = false;
        }
    }

    /// <summary>
    /// The on-screen column and format state: which columns show, and how the
    /// timestamp column is rendered. Deliberately a client-local record rather
    /// than a write to <see cref="MonitorLogProfile"/> - the profile is
    /// shared, so changing your own view of it must not change anyone else's.
    /// </summary>
    private sealed class LogView
    {
        /// <summary>
        /// These defaults apply only until a profile is loaded. They show Sent / received and Min /
        /// avg / max hidden.
        /// </summary>
        public bool Timestamp { get; set; } = true;

        public bool Device { get; set; } = true;

        public bool IpAddress { get; set; } = true;

        public bool EntryType { get; set; } = true;

        public bool Status { get; set; } = true;

        public bool SentReceived { get; set; }

        public bool Rtt { get; set; } = true;

        public bool MinMaxAvg { get; set; }

        public bool Jitter { get; set; } = true;

        public bool PacketLoss { get; set; } = true;

        public bool Ttl { get; set; } = true;

        public bool Message { get; set; } = true;

        public string TimestampFormat { get; set; } = "yyyy-MM-dd HH:mm:ss";

        public string TimeZoneId { get; set; } = "UTC";

        public string Delimiter { get; set; } = ",";

        /// <summary>Copies a profile's columns and format onto the view.</summary>
        public static LogView From(MonitorLogProfile profile) => new()
        {
            Timestamp = profile.ColumnTimestamp,
            Device = profile.ColumnDevice,
            IpAddress = profile.ColumnIpAddress,
            EntryType = profile.ColumnEntryType,
            Status = profile.ColumnStatus,
            SentReceived = profile.ColumnSentReceived,
            Rtt = profile.ColumnRtt,
            MinMaxAvg = profile.ColumnMinMaxAvg,
            Jitter = profile.ColumnJitter,
            PacketLoss = profile.ColumnPacketLoss,
            Ttl = profile.ColumnTtl,
            Message = profile.ColumnMessage,
            TimestampFormat = string.IsNullOrWhiteSpace(profile.TimestampFormat) ? "yyyy-MM-dd HH:mm:ss" : profile.TimestampFormat,
            TimeZoneId = string.IsNullOrWhiteSpace(profile.TimeZoneId) ? "UTC" : profile.TimeZoneId,
            Delimiter = string.IsNullOrEmpty(profile.Delimiter) ? "," : profile.Delimiter
        };

        /// <summary>Writes the view back onto a profile, ready to save.</summary>
        public void ApplyTo(MonitorLogProfile profile)
        {
            profile.ColumnTimestamp = Timestamp;
            profile.ColumnDevice = Device;
            profile.ColumnIpAddress = IpAddress;
            profile.ColumnEntryType = EntryType;
            profile.ColumnStatus = Status;
            profile.ColumnSentReceived = SentReceived;
            profile.ColumnRtt = Rtt;
            profile.ColumnMinMaxAvg = MinMaxAvg;
            profile.ColumnJitter = Jitter;
            profile.ColumnPacketLoss = PacketLoss;
            profile.ColumnTtl = Ttl;
            profile.ColumnMessage = Message;
            profile.TimestampFormat = TimestampFormat;
            profile.TimeZoneId = TimeZoneId;
            profile.Delimiter = Delimiter;
        }
    }

    /// <summary>
    /// One timestamp layout and an example of what it prints. Positional, so
    /// the dialog can render the pair without a lookup table.
    /// </summary>
    private sealed record TimestampFormat(string Pattern, string Title);

    /// <summary>Runs this page with interactive server rendering.</summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        /// <summary>
        /// The page needs a live circuit for the follow timer, the shared selection event and the
        /// JS download.
        /// </summary>
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
