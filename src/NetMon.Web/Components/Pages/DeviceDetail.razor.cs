/*
 * Renders the detail page for one device as a server-interactive Blazor component, built directly
 * with RenderTreeBuilder calls. When the route Id is set or changes, OnParametersSetAsync resets
 * per-device state, loads the device with its instance, template, dependencies and latency trend,
 * then loads only the tab on screen. Every other tab fetches its data the first time it is
 * selected, and _loadedTabs records which tabs are current. The Poll, Test and Back up now buttons
 * share the _busy flag, while the ping, trace and port tools share _toolBusy; each handler writes
 * the same fields that BuildRenderTree and the tab fragments read on the next render. On a
 * MikroTik device with an API credential, a torch stream fills a capped, sorted flow table until
 * Stop, a route change or disposal cancels its token.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Core.Domain.ValueObjects;
using NetMon.Web.Components.Charts;
using NetMon.Web.Components.Shared;
using System.Globalization;

namespace NetMon.Web.Components.Pages;

/// <summary>One device in full: identity, status, interfaces, power, metrics, alerts and tools.</summary>
[Authorize(Policy = "DeviceView")]
[Route("/devices/{Id:int}")]
[DeviceDetail.InteractiveServerRenderMode]
public class DeviceDetail : NetMonPage, IDisposable
{
    /// <summary>ICMP echo requests per on-demand ping.</summary>
    private const int PingCount = 5;

    /// <summary>The well-known syslog UDP port, for the hint in the empty log.</summary>
    private const int SyslogPort = 514;

    /// <summary>How many points a metric chart asks for.</summary>
    private const int MetricPoints = 400;

    /// <summary>How many flow rows the torch table keeps.</summary>
    private const int TorchRows = 40;

    /// <summary>The devices this one depends on.</summary>
    private IReadOnlyList<Device> _dependencies = [];

    /// <summary>The devices that depend on this one.</summary>
    private IReadOnlyList<Device> _dependents = [];

    /// <summary>The device being shown.</summary>
    private Device? _device;

    /// <summary>The tab currently on screen.</summary>
    private Tab _tab = Tab.Overview;

    /// <summary>The tabs already loaded, so returning to one does not refetch it.</summary>
    private readonly HashSet<Tab> _loadedTabs = [];

    /// <summary>True while an on-demand poll or test is running.</summary>
    private bool _busy;

    /// <summary>The instance this device belongs to.</summary>
    private MonitoringInstance? _instance;

    /// <summary>The template that shaped this device, if any.</summary>
    private DeviceTemplate? _template;

    /// <summary>The interfaces found on a poll.</summary>
    private IReadOnlyList<NetworkInterface> _interfaces = [];

    /// <summary>True to show only the interfaces that have a problem.</summary>
    private bool _interfaceProblemsOnly;

    /// <summary>True while the SSH session is open.</summary>
    private bool _sshOpen;

    /// <summary>The alerts raised against this device.</summary>
    private IReadOnlyList<Alert> _deviceAlerts = [];

    /// <summary>The syslog lines this device sent.</summary>
    private IReadOnlyList<SyslogEntry> _syslog = [];

    /// <summary>The neighbours this device reports by LLDP or CDP.</summary>
    private IReadOnlyList<TopologyLink> _neighbours = [];

    /// <summary>The ARP table collected from the device.</summary>
    private IReadOnlyList<ArpEntry> _arp = [];

    /// <summary>The routing table collected from the device.</summary>
    private IReadOnlyList<RouteEntry> _routes = [];

    /// <summary>The VLANs the device carries.</summary>
    private IReadOnlyList<VlanEntry> _vlans = [];

    /// <summary>The routing neighbours the device holds (OSPF, BGP or EIGRP).</summary>
    private IReadOnlyList<RoutingNeighbor> _routingNeighbours = [];

    /// <summary>The recent configuration backups.</summary>
    private IReadOnlyList<ConfigBackup> _backups = [];

    /// <summary>The value-over-time series charted on the metrics tab.</summary>
    private IReadOnlyList<MetricSeries> _metricSeries = [];

    /// <summary>Recent UDP latency, for the headline stat tile.</summary>
    private IReadOnlyList<MetricPoint> _latencyTrend = [];

    /// <summary>True while a tool (ping, trace or port check) is running.</summary>
    private bool _toolBusy;

    /// <summary>The tool that is running, so its button can show the right word.</summary>
    private string? _runningTool;

    /// <summary>The ports to probe, a comma separated list.</summary>
    private string _portsToProbe = "22, 80, 443, 161";

    /// <summary>How far back the Metrics tab ranges, in minutes.</summary>
    private int _rangeMinutes = 360;

    /// <summary>The most recent ping.</summary>
    private PingProbeResult? _ping;

    /// <summary>The most recent trace route.</summary>
    private IReadOnlyList<TraceRouteHop> _trace = [];

    /// <summary>The most recent port probe.</summary>
    private IReadOnlyList<PortProbeResult> _ports = [];

    /// <summary>The live traffic flows of a MikroTik device being torched.</summary>
    private readonly List<TorchEntry> _torch = [];

    /// <summary>The interface being torched.</summary>
    private string? _torchInterface;

    /// <summary>True while a torch stream is running.</summary>
    private bool _torchRunning;

    /// <summary>Why torch could not start.</summary>
    private string? _torchError;

    /// <summary>Tears a torch stream down when it or this page is stopped.</summary>
    private CancellationTokenSource? _torchStop;

    /// <summary>The device id from the route.</summary>
    [Parameter] public int Id { get; set; }

    /// <summary>Which tabs this device has something to show on.</summary>
    private IReadOnlyList<TabDefinition> VisibleTabs => new[]
    {
        new TabDefinition(Tab.Overview, "Overview"),
        _device?.IsSnmpEnabled == true
            ? new TabDefinition(Tab.Interfaces, "Interfaces")
            : null,
        new TabDefinition(Tab.Metrics, "Metrics"),
        new TabDefinition(Tab.Alerts, "Alerts"),
        new TabDefinition(Tab.Syslog, "Syslog"),
        _device?.IsSnmpEnabled == true
            ? new TabDefinition(Tab.Tables, "Neighbours and tables")
            : null,
        new TabDefinition(Tab.Backups, "Backups"),
        new TabDefinition(Tab.Tools, "Tools"),
    }.Where(t => t is not null).Cast<TabDefinition>().ToArray();

    /// <summary>The interfaces the tab shows, narrowed by the filter.</summary>
    private IReadOnlyList<NetworkInterface> FilteredInterfaces => _interfaceProblemsOnly
        ? _interfaces.Where(i => i.IsUnexpectedlyDown || i.TotalInErrors + i.TotalOutErrors > 0L).ToArray()
        : _interfaces;

    /// <summary>A readable name for the monitoring mode.</summary>
    private string ModeLabel => _device?.MonitoringMode switch
    {
        DeviceMonitoringMode.PingOnly => "Ping only",
        DeviceMonitoringMode.SnmpOnly => "SNMP only",
        DeviceMonitoringMode.InventoryOnly => "Inventory only",
        _ => "Ping + SNMP",
    };

    /// <summary>What the monitoring mode does.</summary>
    private string ModeDescription => _device?.MonitoringMode switch
    {
        DeviceMonitoringMode.PingOnly => "NetMon never sends SNMP to this device.",
        DeviceMonitoringMode.SnmpOnly => "This device is polled by SNMP but never pinged.",
        DeviceMonitoringMode.InventoryOnly => "Recorded but never contacted.",
        _ => "Polled by both ICMP and SNMP.",
    };

    /// <summary>The badge colour of the owning instance.</summary>
    private string InstanceBadgeClass => _instance?.State switch
    {
        InstanceState.Enabled => "up",
        InstanceState.Paused => "warn",
        _ => "down",
    };

    /// <summary>True when this device is a MikroTik with an API credential.</summary>
    private bool SupportsTorch =>
        _device is { Vendor: DeviceVendor.MikroTik, ApiCredentialId: not null } && _interfaces.Count > 0;

    /// <summary>Renders the page head, the headline tiles, the tab strip and the SSH dialog.</summary>
    /// <param name="builder">The render tree builder.</param>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle sets the document title from its child content, so the browser tab shows the
        // device name and the product name, or Device until a device is loaded. Each builder call
        // carries a fixed sequence number that Blazor uses to match frames between renders. Gaps
        // in the numbering are harmless, but each number must stay tied to its place in the source
        // and must not be computed at run time, or the diff would pair the wrong frames.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            // _device is null both before LoadDeviceAsync finishes and after it finds no device
            // for the id, so this fallback covers the first render and a missing device.
            title.AddContent(2, _device?.Name ?? "Device");
            title.AddMarkupContent(3, " — ");
            title.AddContent(4, "NetMon");
        }));
        builder.CloseComponent();

        // The error alert sits outside LoadingBlock, so it renders alongside whatever device
        // content is already on screen rather than replacing it.
        if (LoadError is not null)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "nm-alert danger");
            builder.AddAttribute(7, "role", "alert");
            builder.AddContent(8, "This device could not be loaded: ");
            builder.AddContent(9, LoadError);
            builder.CloseElement();
        }

        // LoadingBlock receives the whole device body as one RenderFragment. The lambda reads the
        // page fields only when it is invoked, so each render shows their current values and not
        // values captured when the fragment was created.
        builder.OpenComponent<LoadingBlock>(10);
        // The spinner shows only while loading with no device yet, so a reload after a poll keeps
        // the current content on screen.
        builder.AddComponentParameter(11, "Loading", Loading && _device is null);
        builder.AddComponentParameter(12, "Message", "Reading the device");
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(content =>
        {
            if (_device is null)
            {
                // An id that matches no device reaches this branch once LoadDeviceAsync returns
                // with _device still null. The way back to the list is plain markup, so it needs
                // no event handler.
                content.OpenComponent<EmptyState>(14);
                content.AddComponentParameter(15, "Title", "No such device");
                content.AddComponentParameter(16, "Description", "It may have been deleted since this link was made.");
                content.AddAttribute(17, "Actions", (RenderFragment)(actions =>
                    actions.AddMarkupContent(18, "<a class=\"nm-btn nm-btn-primary\" href=\"/devices\">Back to devices</a>")));
                content.CloseComponent();
                // Nothing else renders for a missing device, so every tab below can assume _device
                // is set.
                return;
            }

            content.OpenElement(19, "div");
            content.AddAttribute(20, "class", "nm-page-head");
            content.OpenElement(21, "h1");
            // The status badge receives both the device status and the last error message, and the
            // device name follows as separate text after a space inside the same heading.
            content.OpenComponent<StatusBadge>(22);
            content.AddComponentParameter(23, "Status", _device.Status);
            content.AddComponentParameter(24, "Description", _device.LastErrorMessage);
            content.AddComponentParameter(25, "DotOnly", true);
            content.CloseComponent();
            content.AddMarkupContent(26, " ");
            content.AddContent(27, _device.Name);
            content.CloseElement();

            content.OpenElement(29, "div");
            content.AddAttribute(30, "class", "nm-page-actions");
            // The chip shows the short mode label and carries the longer description as its
            // tooltip, the same two properties the Monitoring card on the overview spells out in
            // full.
            content.OpenElement(31, "span");
            content.AddAttribute(32, "class", "nm-chip");
            content.AddAttribute(33, "title", ModeDescription);
            content.AddContent(34, ModeLabel);
            content.CloseElement();
            content.AddMarkupContent(35, " ");

            // AuthorizeView renders its ChildContent only for users who satisfy the ToolsRun
            // policy, so users without it get no SSH button at all rather than a disabled one. The
            // authentication state passed to the lambda is not used.
            content.OpenComponent<AuthorizeView>(36);
            content.AddComponentParameter(37, "Policy", "ToolsRun");
            content.AddAttribute(38, "ChildContent", (RenderFragment<AuthenticationState>)(ssh => tools =>
            {
                tools.OpenElement(39, "button");
                tools.AddAttribute(40, "type", "button");
                tools.AddAttribute(41, "class", "nm-btn nm-btn-sm");
                tools.AddAttribute(42, "title", "Open an SSH session on this device");
                // The click only sets _sshOpen. Because the callback is created with this page as
                // its receiver, the page re-renders after the handler, and the SSH dialog at the
                // end of BuildRenderTree then receives the device.
                tools.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _sshOpen = true; }));
                tools.AddContent(44, "SSH");
                tools.CloseElement();
            }));
            content.CloseComponent();
            content.AddMarkupContent(45, " ");

            // Test and Poll sit behind the DeviceEdit policy, not ToolsRun. Both are disabled
            // while _busy is true, and the Back up now button on the Backups tab sets and honours
            // the same flag, so this page starts only one of the three at a time.
            content.OpenComponent<AuthorizeView>(46);
            content.AddComponentParameter(47, "Policy", "DeviceEdit");
            content.AddAttribute(48, "ChildContent", (RenderFragment<AuthenticationState>)(context => edit =>
            {
                edit.OpenElement(49, "button");
                edit.AddAttribute(50, "type", "button");
                edit.AddAttribute(51, "class", "nm-btn nm-btn-sm");
                // TestAsync and PollAsync are async methods wrapped as EventCallbacks. Blazor
                // re-renders once when the handler first awaits, which shows the buttons disabled,
                // and again when the returned task completes.
                edit.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TestAsync));
                edit.AddAttribute(53, "disabled", _busy);
                edit.AddContent(54, "Test");
                edit.CloseElement();
                edit.AddMarkupContent(55, " ");
                edit.OpenElement(56, "button");
                edit.AddAttribute(57, "type", "button");
                edit.AddAttribute(58, "class", "nm-btn nm-btn-primary nm-btn-sm");
                edit.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PollAsync));
                edit.AddAttribute(60, "disabled", _busy);
                // The caption reads Working whenever _busy is set, so it also changes while a Test
                // or a configuration backup is running, not only during a poll.
                edit.AddContent(61, _busy ? "Working" : "Poll now");
                edit.CloseElement();
            }));
            content.CloseComponent();
            content.AddMarkupContent(62, " ");
            content.AddMarkupContent(63, "<a class=\"nm-btn nm-btn-sm\" href=\"/devices\">All devices</a>");
            content.CloseElement();
            content.CloseElement();

            // Four headline tiles follow, built from the device's last recorded values. Every tile
            // except Status shows a dash for a value the device has not reported instead of
            // showing zero.
            content.OpenElement(64, "div");
            content.AddAttribute(65, "class", "nm-grid nm-grid-4");

            content.OpenComponent<StatTile>(66);
            content.AddComponentParameter(67, "Label", "Status");
            content.AddComponentParameter(68, "Value", Formatting.StatusLabel(_device.Status));
            // StatusChangedUtc is turned into a relative time, so the sub line reads Since
            // followed by how long ago the status last changed.
            content.AddComponentParameter(69, "Sub", "Since " + Formatting.FormatRelative(_device.StatusChangedUtc));
            content.AddComponentParameter(70, "Status", Formatting.StatusCssClass(_device.Status));
            content.CloseComponent();

            content.OpenComponent<StatTile>(72);
            content.AddComponentParameter(73, "Label", "Round trip");
            // The pattern `is { } responseMs` both tests the nullable value and unwraps it. A
            // present reading is formatted to one decimal with an ms suffix, and a null reading
            // becomes a dash.
            content.AddComponentParameter(74, "Value",
                _device.LastResponseMs is { } responseMs ? Formatting.Number(responseMs, 1) + " ms" : "—");
            content.AddComponentParameter(75, "Sub",
                _device.LastJitterMs is { } jitterMs ? "Jitter " + Formatting.Number(jitterMs, 1) + " ms" : "Last probe");
            // _latencyTrend is the six-hour series loaded with the device, not the Metrics tab
            // data, so the tile's trend line does not move when the Metrics range picker changes.
            content.AddComponentParameter(76, "Trend", _latencyTrend);
            content.AddComponentParameter(77, "Status", "accent");
            content.CloseComponent();

            content.OpenComponent<StatTile>(79);
            content.AddComponentParameter(80, "Label", "Packet loss");
            content.AddComponentParameter(81, "Value",
                _device.LastPacketLossPercent is { } loss ? Formatting.Number(loss, 0) + " %" : "—");
            content.AddComponentParameter(82, "Sub",
                _device.LastTtl is { } ttl ? "TTL " + ttl.ToString(CultureInfo.InvariantCulture) : "Last probe");
            // A missing loss reading counts as zero and the tile shows up.
            content.AddComponentParameter(83, "Status", (_device.LastPacketLossPercent ?? 0d) > 0d ? "warn" : "up");
            content.CloseComponent();

            // Uptime and boot time are separate optional readings. A device that reports uptime
            // but no boot time still gets a sub line, because the fixed caption stands in for the
            // missing boot time.
            content.OpenComponent<StatTile>(85);
            content.AddComponentParameter(86, "Label", "Uptime");
            content.AddComponentParameter(87, "Value",
                _device.UptimeSeconds is { } uptime ? Formatting.FormatUptime(uptime) : "—");
            content.AddComponentParameter(88, "Sub",
                _device.LastBootUtc is { } booted ? "Booted " + Formatting.FormatRelative(booted) : "Reported by the device");
            content.AddComponentParameter(89, "Status", "up");
            content.CloseComponent();
            content.CloseElement();

            // The failure banner shows only while the device is not up, so an old error does not
            // linger once it recovers.
            if (_device.LastErrorMessage is { Length: > 0 } lastError && !_device.IsUp)
            {
                content.OpenElement(90, "div");
                content.AddAttribute(91, "class", "nm-alert danger nm-mt");
                content.AddAttribute(92, "role", "alert");
                content.AddMarkupContent(93, "<span class=\"nm-bold\">Last failure:</span> ");
                content.AddContent(94, lastError);
                content.CloseElement();
            }

            // The tab strip is rebuilt on every render from VisibleTabs, so it follows the
            // device's SNMP setting after a reload or a Test.
            content.OpenElement(95, "div");
            content.AddAttribute(96, "class", "nm-tabs nm-mt");
            content.AddAttribute(97, "role", "tablist");
            // VisibleTabs builds a fresh array on each access and drops the two SNMP-only entries
            // for a device without SNMP. Such a device gets six tabs: Overview, Metrics, Alerts,
            // Syslog, Backups and Tools.
            foreach (var tab in VisibleTabs)
            {
                content.OpenElement(98, "button");
                content.AddAttribute(99, "type", "button");
                // The inactive tabs get the class text with a trailing space, since adding null to
                // a string appends nothing; only the selected tab gains active.
                content.AddAttribute(100, "class", "nm-tab " + (_tab == tab.Key ? "active" : null));
                content.AddAttribute(101, "role", "tab");
                content.AddAttribute(102, "aria-selected", _tab == tab.Key);
                // The tab key is copied per iteration by foreach, so each button's handler selects
                // its own tab.
                content.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectTabAsync(tab.Key)));
                content.AddContent(104, tab.Title);
                content.CloseElement();
            }

            content.CloseElement();

            // Only the selected tab's fragment is added to the tree, so the other tabs are not
            // built at all. Each case has its own sequence number, so switching tabs replaces one
            // fragment with another instead of diffing unrelated content.
            switch (_tab)
            {
                case Tab.Overview:
                    content.AddContent(105, OverviewTab);
                    break;
                case Tab.Interfaces:
                    content.AddContent(106, InterfacesTab);
                    break;
                case Tab.Metrics:
                    content.AddContent(107, MetricsTab);
                    break;
                case Tab.Alerts:
                    content.AddContent(108, AlertsTab);
                    break;
                case Tab.Syslog:
                    content.AddContent(109, SyslogTab);
                    break;
                case Tab.Tables:
                    content.AddContent(110, TablesTab);
                    break;
                case Tab.Backups:
                    content.AddContent(111, BackupsTab);
                    break;
                case Tab.Tools:
                    content.AddContent(112, ToolsTab);
                    break;
            }
        }));
        builder.CloseComponent();

        builder.OpenComponent<SshSessionDialog>(114);
        // The dialog receives the device only while _sshOpen is true; passing null is how it is
        // told to close.
        builder.AddComponentParameter(115, "Device", _sshOpen ? _device : null);
        builder.AddComponentParameter(116, "CliCredential", _device?.CliCredential);
        // OnClose clears _sshOpen. The re-render that the callback triggers on this page then
        // passes a null Device to the dialog.
        builder.AddComponentParameter(117, "OnClose", EventCallback.Factory.Create(this, () => { _sshOpen = false; }));
        builder.CloseComponent();
    }

    /// <summary>Identity, monitoring, placement, health, dependencies and sysDescr.</summary>
    private RenderFragment OverviewTab => builder =>
    {
        // The overview is built entirely from fields that LoadDeviceAsync fills. That is why
        // EnsureTabLoadedAsync has no case for this tab and why it never waits on a tab load of
        // its own.
        builder.OpenElement(118, "div");
        builder.AddAttribute(119, "class", "nm-grid nm-grid-2 nm-mt");

        builder.OpenElement(120, "div");
        builder.AddAttribute(121, "class", "nm-card");
        builder.AddMarkupContent(122, "<div class=\"nm-card-head\"><span>Identity</span></div>");
        builder.OpenElement(123, "div");
        builder.AddAttribute(124, "class", "nm-card-body");
        builder.OpenElement(125, "dl");
        builder.AddAttribute(126, "class", "nm-dl");
        builder.AddMarkupContent(127, "<dt>Address</dt>");
        builder.OpenElement(128, "dd");
        builder.AddAttribute(129, "class", "nm-num");
        builder.AddContent(130, _device!.IpAddress);
        builder.CloseElement();
        // Optional identity rows are emitted only for non-blank values. A device with no host
        // name, model, serial, firmware, software or MAC shows just Address, Vendor and Category.
        if (!string.IsNullOrWhiteSpace(_device.Hostname))
        {
            builder.AddMarkupContent(131, "<dt>Host name</dt>");
            builder.OpenElement(132, "dd");
            builder.AddContent(133, _device.Hostname);
            builder.CloseElement();
        }

        builder.AddMarkupContent(134, "<dt>Vendor</dt>");
        builder.OpenElement(135, "dd");
        // A blank VendorName falls back to the enum name of Vendor, so the Vendor row always has
        // text.
        builder.AddContent(136, !string.IsNullOrWhiteSpace(_device.VendorName) ? _device.VendorName : _device.Vendor.ToString());
        builder.CloseElement();
        builder.AddMarkupContent(138, "<dt>Category</dt>");
        builder.OpenElement(139, "dd");
        builder.AddContent(140, _device.Category);
        builder.CloseElement();
        if (!string.IsNullOrWhiteSpace(_device.Model))
        {
            builder.AddMarkupContent(141, "<dt>Model</dt>");
            builder.OpenElement(142, "dd");
            builder.AddContent(143, _device.Model);
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(_device.SerialNumber))
        {
            builder.AddMarkupContent(144, "<dt>Serial</dt>");
            builder.OpenElement(145, "dd");
            builder.AddAttribute(146, "class", "nm-num");
            builder.AddContent(147, _device.SerialNumber);
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(_device.FirmwareVersion))
        {
            builder.AddMarkupContent(148, "<dt>Firmware</dt>");
            builder.OpenElement(149, "dd");
            builder.AddContent(150, _device.FirmwareVersion);
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(_device.SoftwareVersion))
        {
            builder.AddMarkupContent(151, "<dt>Software</dt>");
            builder.OpenElement(152, "dd");
            builder.AddContent(153, _device.SoftwareVersion);
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(_device.MacAddress))
        {
            builder.AddMarkupContent(154, "<dt>MAC</dt>");
            builder.OpenElement(155, "dd");
            builder.AddAttribute(156, "class", "nm-num");
            builder.AddContent(157, _device.MacAddress);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(159, "div");
        builder.AddAttribute(160, "class", "nm-card");
        builder.AddMarkupContent(161, "<div class=\"nm-card-head\"><span>Monitoring</span></div>");
        builder.OpenElement(162, "div");
        builder.AddAttribute(163, "class", "nm-card-body");
        builder.OpenElement(164, "dl");
        builder.AddAttribute(165, "class", "nm-dl");
        builder.AddMarkupContent(166, "<dt>Mode</dt>");
        builder.OpenElement(167, "dd");
        // ModeLabel and ModeDescription both treat a null device, or any mode they do not list, as
        // Ping + SNMP polled by both ICMP and SNMP. The label and its explanation therefore always
        // agree.
        builder.AddContent(168, ModeLabel);
        builder.AddContent(169, " ");
        builder.OpenElement(170, "span");
        builder.AddAttribute(171, "class", "nm-muted nm-small");
        builder.AddMarkupContent(172, "— ");
        builder.AddContent(173, ModeDescription);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(175, "<dt>Instance</dt>");
        builder.OpenElement(176, "dd");
        // The instance row links to the instance page by id and shows the instance state as a
        // badge. When no instance was loaded for the device, the row reads Unassigned instead.
        if (_instance is not null)
        {
            builder.OpenElement(177, "a");
            builder.AddAttribute(178, "href", "/instances/" + Invariant(_instance.Id));
            builder.AddContent(179, _instance.DisplayName);
            builder.CloseElement();
            builder.AddMarkupContent(180, " ");
            builder.OpenElement(181, "span");
            // InstanceBadgeClass maps Enabled to up and Paused to warn. Any other state renders
            // with the down colour.
            builder.AddAttribute(182, "class", "nm-badge " + InstanceBadgeClass);
            builder.AddContent(183, _instance.State);
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(184, "<span class=\"nm-muted\">Unassigned</span>");
        }

        builder.CloseElement();

        builder.AddMarkupContent(186, "<dt>Polling</dt>");
        builder.OpenElement(187, "dd");
        // This row shows the device's own IsMonitoringEnabled flag. It is separate from the
        // instance state shown in the badge above, so a device can read Enabled here while its
        // instance is paused.
        builder.AddContent(188, _device.IsMonitoringEnabled ? "Enabled" : "Paused");
        builder.CloseElement();

        builder.AddMarkupContent(190, "<dt>Last polled</dt>");
        builder.OpenElement(191, "dd");
        // Each timestamp row shows a relative time as its text and the full UTC value as a
        // tooltip. Last polled, Last seen and Last SNMP reply all follow this pattern.
        builder.AddAttribute(192, "title", Formatting.FormatUtc(_device.LastPolledUtc));
        builder.AddContent(193, Formatting.FormatRelative(_device.LastPolledUtc));
        builder.CloseElement();

        builder.AddMarkupContent(195, "<dt>Last seen</dt>");
        builder.OpenElement(196, "dd");
        builder.AddAttribute(197, "title", Formatting.FormatUtc(_device.LastSeenUtc));
        builder.AddContent(198, Formatting.FormatRelative(_device.LastSeenUtc));
        builder.CloseElement();

        // The Last SNMP reply row appears only for SNMP-enabled devices; the other timestamp rows
        // appear for every device.
        if (_device.IsSnmpEnabled)
        {
            builder.AddMarkupContent(199, "<dt>Last SNMP reply</dt>");
            builder.OpenElement(200, "dd");
            builder.AddAttribute(201, "title", Formatting.FormatUtc(_device.LastSnmpSuccessUtc));
            builder.AddContent(202, Formatting.FormatRelative(_device.LastSnmpSuccessUtc));
            builder.CloseElement();
        }

        builder.AddMarkupContent(203, "<dt>Consecutive failures</dt>");
        builder.OpenElement(204, "dd");
        // The failure counter is shown against DownAfterFailures. With ConsecutiveFailures 2 and
        // DownAfterFailures 3, the row reads 2 of 3 before down.
        builder.AddContent(205, Invariant(_device.ConsecutiveFailures));
        builder.AddContent(206, " ");
        builder.OpenElement(207, "span");
        builder.AddAttribute(208, "class", "nm-muted nm-small");
        builder.AddContent(209, "of ");
        builder.AddContent(210, Invariant(_device.DownAfterFailures));
        builder.AddContent(211, " before down");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(213, "<dt>Template</dt>");
        builder.OpenElement(214, "dd");
        // A device with no TemplateId, or whose template lookup returned null, shows Matched
        // automatically, because _template is null in both cases.
        builder.AddContent(215, _template?.Name ?? "Matched automatically");
        builder.CloseElement();

        builder.AddMarkupContent(217, "<dt>Source</dt>");
        builder.OpenElement(218, "dd");
        builder.AddContent(219, _device.Source);
        builder.AddContent(220, " ");
        // A device without DiscoveredUtc gets an empty string after the source, so the cell holds
        // only the source and a space. With a date, a dash and the formatted UTC time follow the
        // source.
        builder.AddContent(221, _device.DiscoveredUtc is { } discovered
            ? "— " + Formatting.FormatUtc(discovered)
            : string.Empty);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(223, "div");
        builder.AddAttribute(224, "class", "nm-card");
        builder.AddMarkupContent(225, "<div class=\"nm-card-head\"><span>Placement</span></div>");
        builder.OpenElement(226, "div");
        builder.AddAttribute(227, "class", "nm-card-body");
        builder.OpenElement(228, "dl");
        builder.AddAttribute(229, "class", "nm-dl");
        builder.AddMarkupContent(230, "<dt>Site</dt>");
        builder.OpenElement(231, "dd");
        // Site and Location always get a row, showing a dash when blank, while Rack appears only
        // when it has a value.
        builder.AddContent(232, string.IsNullOrWhiteSpace(_device.Site) ? "—" : _device.Site);
        builder.CloseElement();
        builder.AddMarkupContent(234, "<dt>Location</dt>");
        builder.OpenElement(235, "dd");
        builder.AddContent(236, string.IsNullOrWhiteSpace(_device.Location) ? "—" : _device.Location);
        builder.CloseElement();
        if (!string.IsNullOrWhiteSpace(_device.Rack))
        {
            builder.AddMarkupContent(237, "<dt>Rack</dt>");
            builder.OpenElement(238, "dd");
            builder.AddContent(239, _device.Rack);
            builder.CloseElement();
        }

        builder.AddMarkupContent(240, "<dt>Tags</dt>");
        builder.OpenElement(241, "dd");
        // Each tag becomes its own chip. An empty TagList shows None instead of leaving the cell
        // blank.
        if (_device.TagList.Count == 0)
        {
            builder.AddMarkupContent(242, "<span class=\"nm-muted\">None</span>");
        }
        else
        {
            foreach (var tag in _device.TagList)
            {
                builder.OpenElement(243, "span");
                builder.AddAttribute(244, "class", "nm-chip");
                builder.AddContent(245, tag);
                builder.CloseElement();
            }
        }

        builder.CloseElement();
        if (!string.IsNullOrWhiteSpace(_device.SysLocation))
        {
            builder.AddMarkupContent(246, "<dt>sysLocation</dt>");
            builder.OpenElement(247, "dd");
            builder.AddAttribute(248, "class", "nm-muted");
            builder.AddContent(249, _device.SysLocation);
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(_device.SysContact))
        {
            builder.AddMarkupContent(250, "<dt>sysContact</dt>");
            builder.OpenElement(251, "dd");
            builder.AddAttribute(252, "class", "nm-muted");
            builder.AddContent(253, _device.SysContact);
            builder.CloseElement();
        }

        builder.CloseElement();
        // Notes render as a paragraph below the placement list, inside the same card body, and
        // only when they are not blank.
        if (!string.IsNullOrWhiteSpace(_device.Notes))
        {
            builder.OpenElement(254, "p");
            builder.AddAttribute(255, "class", "nm-mt");
            builder.AddContent(256, _device.Notes);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(258, "div");
        builder.AddAttribute(259, "class", "nm-card");
        builder.AddMarkupContent(260, "<div class=\"nm-card-head\"><span>Health</span></div>");
        builder.OpenElement(261, "div");
        builder.AddAttribute(262, "class", "nm-card-body");
        // The empty state appears only when all three readings are missing. If any one is present,
        // a gauge is drawn for each reading that exists, so a device reporting only CPU shows a
        // single gauge.
        if (_device.LastCpuPercent is null && _device.LastMemoryPercent is null && _device.LastTemperatureCelsius is null)
        {
            builder.OpenComponent<EmptyState>(263);
            builder.AddComponentParameter(264, "Title", "No health readings");
            builder.AddComponentParameter(265, "Description", _device.IsSnmpEnabled
                ? "This device has not reported CPU, memory or temperature yet."
                : "Health readings need SNMP, which is switched off for this device.");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(266, "div");
            builder.AddAttribute(267, "class", "nm-grid nm-grid-3");
            // CPU and memory use a 0 to 100 percent scale. Memory's warning and critical marks, 80
            // and 92, sit above CPU's 75 and 90.
            if (_device.LastCpuPercent is { } cpu)
            {
                builder.OpenComponent<GaugeChart>(268);
                builder.AddComponentParameter(269, "Value", (double?)cpu);
                builder.AddComponentParameter(270, "Min", 0d);
                builder.AddComponentParameter(271, "Max", 100d);
                builder.AddComponentParameter(272, "Label", "CPU");
                builder.AddComponentParameter(273, "WarningAt", (double?)75d);
                builder.AddComponentParameter(274, "CriticalAt", (double?)90d);
                builder.CloseComponent();
            }

            if (_device.LastMemoryPercent is { } memory)
            {
                builder.OpenComponent<GaugeChart>(275);
                builder.AddComponentParameter(276, "Value", (double?)memory);
                builder.AddComponentParameter(277, "Min", 0d);
                builder.AddComponentParameter(278, "Max", 100d);
                builder.AddComponentParameter(279, "Label", "Memory");
                builder.AddComponentParameter(280, "WarningAt", (double?)80d);
                builder.AddComponentParameter(281, "CriticalAt", (double?)92d);
                builder.CloseComponent();
            }

            if (_device.LastTemperatureCelsius is { } temperature)
            {
                builder.OpenComponent<GaugeChart>(282);
                builder.AddComponentParameter(283, "Value", (double?)temperature);
                builder.AddComponentParameter(284, "Min", 0d);
                // Temperature is the only gauge whose scale is not 0 to 100. It tops out at 90,
                // with warning at 55 and critical at 70.
                builder.AddComponentParameter(285, "Max", 90d);
                builder.AddComponentParameter(286, "Label", "Temperature");
                builder.AddComponentParameter(287, "WarningAt", (double?)55d);
                builder.AddComponentParameter(288, "CriticalAt", (double?)70d);
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        // The card appears when either list has entries, and the empty side then shows Nothing.
        // For example, one dependency and no dependents shows that device under Depends on and
        // Nothing under Depended on by.
        if (_dependencies.Count > 0 || _dependents.Count > 0)
        {
            builder.OpenElement(289, "div");
            builder.AddAttribute(290, "class", "nm-card");
            builder.AddMarkupContent(291, "<div class=\"nm-card-head\"><span>Dependencies</span></div>");
            builder.OpenElement(292, "div");
            builder.AddAttribute(293, "class", "nm-card-body");
            builder.OpenElement(294, "dl");
            builder.AddAttribute(295, "class", "nm-dl");
            builder.AddMarkupContent(296, "<dt>Depends on</dt>");
            builder.OpenElement(297, "dd");
            if (_dependencies.Count == 0)
            {
                builder.AddMarkupContent(298, "<span class=\"nm-muted\">Nothing</span>");
            }
            else
            {
                // Each linked device shows its own status next to its name, taken from the rows
                // ListByIdsAsync and ListDependentsAsync returned when the device loaded.
                foreach (var dependency in _dependencies)
                {
                    builder.OpenElement(299, "div");
                    builder.OpenComponent<DeviceLink>(300);
                    builder.AddComponentParameter(301, "DeviceId", dependency.Id);
                    builder.AddComponentParameter(302, "Name", dependency.Name);
                    builder.AddComponentParameter(303, "ShowStatus", true);
                    builder.AddComponentParameter(304, "Status", (DeviceStatus?)dependency.Status);
                    builder.CloseComponent();
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
            builder.AddMarkupContent(306, "<dt>Depended on by</dt>");
            builder.OpenElement(307, "dd");
            if (_dependents.Count == 0)
            {
                builder.AddMarkupContent(308, "<span class=\"nm-muted\">Nothing</span>");
            }
            else
            {
                foreach (var dependent in _dependents)
                {
                    builder.OpenElement(309, "div");
                    builder.OpenComponent<DeviceLink>(310);
                    builder.AddComponentParameter(311, "DeviceId", dependent.Id);
                    builder.AddComponentParameter(312, "Name", dependent.Name);
                    builder.AddComponentParameter(313, "ShowStatus", true);
                    builder.AddComponentParameter(314, "Status", (DeviceStatus?)dependent.Status);
                    builder.CloseComponent();
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(316,
                "<p class=\"nm-hint\">When a device this one depends on goes down, its own alerts are " +
                "suppressed so one failure does not raise a storm.</p>");
            builder.CloseElement();
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(_device.SysDescription))
        {
            builder.OpenElement(317, "div");
            builder.AddAttribute(318, "class", "nm-card");
            builder.AddMarkupContent(319, "<div class=\"nm-card-head\"><span>sysDescr</span></div>");
            builder.OpenElement(320, "div");
            builder.AddAttribute(321, "class", "nm-card-body");
            // sysDescr is placed in a pre element, so the line breaks and spacing the device
            // reported are kept.
            builder.OpenElement(322, "pre");
            builder.AddAttribute(323, "class", "nm-small");
            builder.AddContent(324, _device.SysDescription);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    /// <summary>The interface table with its problem filter.</summary>
    private RenderFragment InterfacesTab => builder =>
    {
        builder.OpenElement(325, "div");
        builder.AddAttribute(326, "class", "nm-mt");
        // SNMP is checked before the interface count. A device without SNMP therefore explains why
        // it has no interfaces instead of suggesting that a poll will find some.
        if (!_device!.IsSnmpEnabled)
        {
            builder.OpenComponent<EmptyState>(327);
            builder.AddComponentParameter(328, "Title", "Interfaces need SNMP");
            builder.AddComponentParameter(329, "Description", "This device is monitored by ICMP alone, so it has no interface table.");
            builder.CloseComponent();
        }
        else if (_interfaces.Count == 0)
        {
            builder.OpenComponent<EmptyState>(330);
            builder.AddComponentParameter(331, "Title", "No interfaces discovered yet");
            builder.AddComponentParameter(332, "Description", "Interfaces appear after the first successful SNMP poll.");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(333, "div");
            builder.AddAttribute(334, "class", "nm-toolbar");
            builder.OpenElement(335, "label");
            builder.AddAttribute(336, "class", "nm-check nm-nowrap");
            builder.OpenElement(337, "input");
            builder.AddAttribute(338, "type", "checkbox");
            // The checkbox is controlled: checked comes from _interfaceProblemsOnly, and onchange
            // writes the new value back through ToggleInterfaceFilter. A checkbox change event
            // carries a bool, and a missing value is treated as unchecked.
            builder.AddAttribute(339, "checked", _interfaceProblemsOnly);
            builder.AddAttribute(340, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => ToggleInterfaceFilter((bool?)e.Value ?? false)));
            builder.CloseElement();
            builder.AddMarkupContent(342, "<span>Only interfaces with a problem</span>");
            builder.CloseElement();
            builder.AddMarkupContent(343, "<span class=\"nm-spacer\"></span>");
            builder.OpenElement(344, "span");
            builder.AddAttribute(345, "class", "nm-small nm-muted");
            // FilteredInterfaces is a computed property that builds a new array on each access
            // while the filter is on. It is evaluated here for the count and again below for the
            // rows.
            builder.AddContent(346, Invariant(FilteredInterfaces.Count));
            builder.AddContent(347, " of ");
            builder.AddContent(348, Invariant(_interfaces.Count));
            builder.AddContent(349, " shown");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(350, "div");
            builder.AddAttribute(351, "class", "nm-table-wrap");
            builder.OpenElement(352, "table");
            builder.AddAttribute(353, "class", "nm-table nm-table-compact");
            builder.AddMarkupContent(354,
                "<thead><tr><th>Interface</th><th>Status</th><th class=\"nm-right\">Speed</th>" +
                "<th class=\"nm-right\">In</th><th class=\"nm-right\">Out</th><th>Utilisation</th>" +
                "<th class=\"nm-right\">Errors</th><th>Address</th></tr></thead>");
            builder.OpenElement(355, "tbody");
            // With the filter on, an interface is kept if it is unexpectedly down or has any
            // errors. For example, 0 inbound and 3 outbound errors sum to 3, which is above 0, so
            // that row stays.
            foreach (var networkInterface in FilteredInterfaces)
            {
                // The meter uses the busier direction; an interface with no reading in either
                // direction counts as 0 %.
                var utilisation = Math.Max(
                    networkInterface.InUtilizationPercent.GetValueOrDefault(),
                    networkInterface.OutUtilizationPercent.GetValueOrDefault());

                builder.OpenElement(356, "tr");
                // Unmonitored interfaces are still listed but faded. A null class value makes
                // Blazor leave the attribute out for monitored rows.
                builder.AddAttribute(357, "class", networkInterface.IsMonitored ? null : "nm-faint");
                builder.OpenElement(358, "td");
                builder.AddAttribute(359, "class", "nm-truncate");
                builder.AddAttribute(360, "title", networkInterface.Description);
                builder.OpenElement(361, "a");
                // Each name links to the interface page by id, and the description, which can be
                // long, goes in the cell's tooltip.
                builder.AddAttribute(362, "href", "/interfaces/" + Invariant(networkInterface.Id));
                builder.AddContent(363, networkInterface.DisplayName);
                builder.CloseElement();
                if (networkInterface.IsUplink)
                {
                    builder.AddMarkupContent(364, "<span class=\"nm-chip\" title=\"Marked as an uplink\">Uplink</span>");
                }

                builder.CloseElement();
                builder.OpenElement(366, "td");
                builder.OpenComponent<InterfaceStatusBadge>(367);
                builder.AddComponentParameter(368, "Oper", networkInterface.OperStatus);
                builder.AddComponentParameter(369, "Admin", networkInterface.AdminStatus);
                builder.CloseComponent();
                builder.CloseElement();
                builder.OpenElement(371, "td");
                builder.AddAttribute(372, "class", "nm-right nm-num nm-nowrap");
                // The in and out rates default to zero when no reading exists, so a missing rate
                // and a measured zero render the same way.
                builder.AddContent(373, Formatting.FormatBits(networkInterface.EffectiveSpeedBps));
                builder.CloseElement();
                builder.OpenElement(375, "td");
                builder.AddAttribute(376, "class", "nm-right nm-num nm-nowrap");
                builder.AddContent(377, Formatting.FormatBits(networkInterface.InBitsPerSecond.GetValueOrDefault()));
                builder.CloseElement();
                builder.OpenElement(379, "td");
                builder.AddAttribute(380, "class", "nm-right nm-num nm-nowrap");
                builder.AddContent(381, Formatting.FormatBits(networkInterface.OutBitsPerSecond.GetValueOrDefault()));
                builder.CloseElement();
                builder.OpenElement(383, "td");
                builder.OpenElement(384, "div");
                builder.AddAttribute(385, "class", "nm-meter-row");
                builder.OpenElement(386, "div");
                builder.AddAttribute(387, "class", "nm-meter");
                builder.OpenElement(388, "div");
                // With inbound 95 and outbound null, utilisation is 95. UtilisationClass gives
                // down at 90 and above, warn from 70, and up below 70, so this bar is red. Percent
                // turns 95 into the width 95%, and a reading of 37.24 becomes 37.2%.
                builder.AddAttribute(389, "class", "nm-meter-fill " + UtilisationClass(utilisation));
                // Percent clamps to 0 to 100 so a reading above the nominal speed cannot overflow
                // the meter.
                builder.AddAttribute(390, "style", "width:" + Percent(utilisation));
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(392, "span");
                builder.AddAttribute(393, "class", "nm-small nm-num");
                builder.AddContent(394, Formatting.Number(utilisation, 0));
                builder.AddContent(395, " %");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(397, "td");
                builder.AddAttribute(398, "class", "nm-right nm-num");
                // The error column adds both directions as longs and uses the long overload of
                // Invariant. It is the same sum the problems filter tests.
                builder.AddContent(399, Invariant(networkInterface.TotalInErrors + networkInterface.TotalOutErrors));
                builder.CloseElement();
                builder.OpenElement(401, "td");
                builder.AddAttribute(402, "class", "nm-truncate nm-muted nm-num");
                builder.AddContent(403, networkInterface.IpAddress);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    /// <summary>The range picker and one chart per metric series.</summary>
    private RenderFragment MetricsTab => builder =>
    {
        // The select's value is set from _rangeMinutes on each render. The default of 360 equals
        // the Last 6 hours option, so that option is selected the first time the tab opens.
        builder.OpenElement(404, "div");
        builder.AddAttribute(405, "class", "nm-mt");
        builder.OpenElement(406, "div");
        builder.AddAttribute(407, "class", "nm-toolbar");
        builder.AddMarkupContent(408, "<label class=\"nm-label nm-nowrap\" for=\"device-range\">Time range</label>");
        builder.OpenElement(409, "select");
        builder.AddAttribute(410, "id", "device-range");
        builder.AddAttribute(411, "class", "nm-input");
        builder.AddAttribute(412, "value", _rangeMinutes);
        // A range change goes through OnRangeChangedAsync, which parses the option value before
        // reloading. Refresh calls LoadMetricsAsync directly with the current range and leaves
        // _loadedTabs alone.
        builder.AddAttribute(413, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnRangeChangedAsync));
        foreach (var range in Ranges)
        {
            builder.OpenElement(414, "option");
            builder.AddAttribute(415, "value", range.Minutes);
            builder.AddContent(416, range.Title);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(417, "<span class=\"nm-spacer\"></span>");
        builder.OpenElement(418, "button");
        builder.AddAttribute(419, "type", "button");
        builder.AddAttribute(420, "class", "nm-btn nm-btn-sm");
        builder.AddAttribute(421, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadMetricsAsync));
        builder.AddContent(422, "Refresh");
        builder.CloseElement();
        builder.CloseElement();

        // If none of the six metrics has samples in the range, the tab shows a single empty state.
        // Otherwise only the series that have data get a chart.
        if (_metricSeries.Count == 0)
        {
            builder.OpenComponent<EmptyState>(423);
            builder.AddComponentParameter(424, "Title", "No samples in this range");
            builder.AddComponentParameter(425, "Description", "Metrics appear once the device has been polled at least twice.");
            builder.CloseComponent();
        }
        else
        {
            foreach (var series in _metricSeries)
            {
                builder.OpenElement(426, "div");
                builder.AddAttribute(427, "class", "nm-chart-card nm-mb");
                builder.OpenElement(428, "div");
                builder.AddAttribute(429, "class", "nm-chart-head");
                builder.OpenElement(430, "span");
                builder.AddAttribute(431, "class", "nm-chart-title");
                builder.AddContent(432, series.Title);
                builder.CloseElement();
                builder.AddMarkupContent(433, "<span class=\"nm-spacer\"></span>");
                builder.OpenElement(434, "span");
                builder.AddAttribute(435, "class", "nm-chart-stats nm-small nm-muted");
                builder.AddMarkupContent(436, "min ");
                // Minimum, average and maximum are computed once when the series loads and stored
                // in the MetricSeries record, so the header does no arithmetic on each render.
                builder.AddContent(437, Formatting.Number(series.Minimum, 1));
                builder.AddMarkupContent(438, " · avg ");
                builder.AddContent(439, Formatting.Number(series.Average, 1));
                builder.AddMarkupContent(440, " · max ");
                builder.AddContent(441, Formatting.Number(series.Maximum, 1));
                builder.AddContent(442, " ");
                builder.AddContent(443, series.UnitSuffix);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(445, "div");
                builder.AddAttribute(446, "class", "nm-chart-body");
                // Each chart is a Sparkline with a fixed 1000 by 120 size and fill on, drawn in
                // the colour assigned to the series when it loaded.
                builder.OpenComponent<Sparkline>(447);
                builder.AddComponentParameter(448, "Points", series.Points);
                builder.AddComponentParameter(449, "Width", 1000);
                builder.AddComponentParameter(450, "Height", 120);
                builder.AddComponentParameter(451, "Fill", true);
                builder.AddComponentParameter(452, "Color", series.Color);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    };

    /// <summary>The alerts raised against this device.</summary>
    private RenderFragment AlertsTab => builder =>
    {
        builder.OpenElement(453, "div");
        builder.AddAttribute(454, "class", "nm-mt");
        // The table lists the alerts LoadAlertsAsync fetched, at most 100 and newest first. The
        // empty state appears when that query returned none.
        if (_deviceAlerts.Count == 0)
        {
            builder.OpenComponent<EmptyState>(455);
            builder.AddComponentParameter(456, "Title", "No alerts for this device");
            builder.AddComponentParameter(457, "Description", "Nothing has breached a rule in the period NetMon keeps alerts for.");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(458, "div");
            builder.AddAttribute(459, "class", "nm-table-wrap");
            builder.OpenElement(460, "table");
            builder.AddAttribute(461, "class", "nm-table nm-table-compact");
            builder.AddMarkupContent(462,
                "<thead><tr><th>Severity</th><th>State</th><th>Alert</th>" +
                "<th class=\"nm-right\">Raised</th><th class=\"nm-right\">Duration</th></tr></thead>");
            builder.OpenElement(463, "tbody");
            foreach (var alert in _deviceAlerts)
            {
                builder.OpenElement(464, "tr");
                builder.OpenElement(465, "td");
                builder.OpenComponent<SeverityBadge>(466);
                builder.AddComponentParameter(467, "Severity", alert.Severity);
                builder.CloseComponent();
                builder.CloseElement();
                builder.OpenElement(469, "td");
                builder.OpenElement(470, "span");
                // AlertStateClass chooses the badge colour, and the state's enum name is the badge
                // text.
                builder.AddAttribute(471, "class", "nm-badge " + AlertStateClass(alert.State));
                builder.AddContent(472, alert.State);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(474, "td");
                builder.AddAttribute(475, "class", "nm-truncate");
                builder.AddAttribute(476, "title", alert.Message);
                builder.OpenElement(477, "a");
                // The title links to the alerts page with the alert id in the query string, and
                // the full message is kept as the cell tooltip.
                builder.AddAttribute(478, "href", "/alerts?id=" + Invariant(alert.Id));
                builder.AddContent(479, alert.Title);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(481, "td");
                builder.AddAttribute(482, "class", "nm-right nm-nowrap nm-small nm-muted");
                builder.AddAttribute(483, "title", Formatting.FormatUtc(alert.RaisedUtc));
                builder.AddContent(484, Formatting.FormatRelative(alert.RaisedUtc));
                builder.CloseElement();
                builder.OpenElement(486, "td");
                builder.AddAttribute(487, "class", "nm-right nm-nowrap nm-small");
                // Raised shows a relative time with the UTC value as its tooltip, and Duration is
                // formatted from the alert's own Duration.
                builder.AddContent(488, Formatting.FormatDuration(alert.Duration));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    /// <summary>The recent log lines from this device.</summary>
    private RenderFragment SyslogTab => builder =>
    {
        builder.OpenElement(489, "div");
        builder.AddAttribute(490, "class", "nm-mt");
        // The empty state takes the port number in its hint from SyslogPort, so the text names UDP
        // 514.
        if (_syslog.Count == 0)
        {
            builder.OpenComponent<EmptyState>(491);
            builder.AddComponentParameter(492, "Title", "No log messages from this device");
            builder.AddComponentParameter(493, "Description",
                "Point the device at this server on UDP " + Invariant(SyslogPort) + " to collect its log.");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(494, "div");
            builder.AddAttribute(495, "class", "nm-table-wrap nm-scroll-y");
            builder.OpenElement(496, "table");
            builder.AddAttribute(497, "class", "nm-table nm-table-compact");
            builder.AddMarkupContent(498,
                "<thead><tr><th>Received</th><th>Severity</th><th>Facility</th>" +
                "<th>Mnemonic</th><th>Message</th></tr></thead>");
            builder.OpenElement(499, "tbody");
            foreach (var entry in _syslog)
            {
                builder.OpenElement(500, "tr");
                builder.OpenElement(501, "td");
                builder.AddAttribute(502, "class", "nm-nowrap nm-small nm-muted");
                builder.AddAttribute(503, "title", Formatting.FormatUtc(entry.ReceivedUtc));
                builder.AddContent(504, Formatting.FormatRelative(entry.ReceivedUtc));
                builder.CloseElement();
                builder.OpenElement(506, "td");
                builder.OpenElement(507, "span");
                // SyslogClass picks the badge colour: severities at or below Critical in the
                // enum's order are down, Error and Warning are warn, and anything else is info.
                builder.AddAttribute(508, "class", "nm-badge " + SyslogClass(entry.Severity));
                builder.AddContent(509, entry.Severity);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(511, "td");
                builder.AddAttribute(512, "class", "nm-small nm-muted");
                builder.AddContent(513, entry.Facility);
                builder.CloseElement();
                builder.OpenElement(515, "td");
                builder.AddAttribute(516, "class", "nm-small nm-nowrap");
                builder.AddContent(517, entry.Mnemonic);
                builder.CloseElement();
                builder.OpenElement(519, "td");
                builder.AddAttribute(520, "class", "nm-truncate");
                // Long messages are truncated in the cell, and the full text is kept in the title
                // attribute.
                builder.AddAttribute(521, "title", entry.Message);
                builder.AddContent(522, entry.Message);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(523, "div");
            builder.AddAttribute(524, "class", "nm-mt");
            builder.OpenElement(525, "a");
            builder.AddAttribute(526, "class", "nm-btn nm-btn-sm");
            // The full-log link filters the syslog page by the route Id.
            builder.AddAttribute(527, "href", "/syslog?deviceId=" + Invariant(Id));
            builder.AddContent(528, "Open the full log");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    /// <summary>Neighbours, routing neighbours, ARP, routes and VLANs.</summary>
    private RenderFragment TablesTab => builder =>
    {
        builder.OpenElement(529, "div");
        builder.AddAttribute(530, "class", "nm-mt");

        builder.OpenElement(531, "div");
        builder.AddAttribute(532, "class", "nm-card");
        builder.AddMarkupContent(533, "<div class=\"nm-card-head\"><span>Neighbours (LLDP and CDP)</span></div>");
        builder.OpenElement(534, "div");
        builder.AddAttribute(535, "class", "nm-card-body nm-flush");
        // Each table on this tab has its own empty state, so the tab still renders when collection
        // found nothing. The VLAN card is the only one left out entirely when empty.
        if (_neighbours.Count == 0)
        {
            builder.OpenComponent<EmptyState>(536);
            builder.AddComponentParameter(537, "Title", "No neighbours discovered");
            builder.AddComponentParameter(538, "Description", "LLDP or CDP collection is off, or the device reports none.");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(539, "div");
            builder.AddAttribute(540, "class", "nm-table-wrap");
            builder.OpenElement(541, "table");
            builder.AddAttribute(542, "class", "nm-table nm-table-compact");
            builder.AddMarkupContent(543,
                "<thead><tr><th>Local port</th><th>Neighbour</th><th>Remote port</th>" +
                "<th>Platform</th><th>Protocol</th><th class=\"nm-right\">Last seen</th></tr></thead>");
            builder.OpenElement(544, "tbody");
            foreach (var link in _neighbours)
            {
                builder.OpenElement(545, "tr");
                builder.OpenElement(546, "td");
                builder.AddAttribute(547, "class", "nm-nowrap");
                builder.AddContent(548, link.LocalPortName);
                builder.CloseElement();
                builder.OpenElement(550, "td");
                builder.AddAttribute(551, "class", "nm-truncate");
                // A neighbour that has a RemoteDeviceId links to that managed device using its
                // reported system name. Any other neighbour is shown as text and marked Unmanaged.
                if (link.RemoteDeviceId is { } remoteDeviceId)
                {
                    builder.OpenComponent<DeviceLink>(552);
                    builder.AddComponentParameter(553, "DeviceId", remoteDeviceId);
                    builder.AddComponentParameter(554, "Name", link.RemoteSystemName);
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenElement(555, "span");
                    // An unmanaged neighbour falls back to its chassis id when it reports no
                    // system name.
                    builder.AddContent(556, link.RemoteSystemName ?? link.RemoteChassisId);
                    builder.CloseElement();
                    builder.AddMarkupContent(557, " ");
                    builder.AddMarkupContent(558, "<span class=\"nm-chip\" title=\"Not managed by NetMon\">Unmanaged</span>");
                }

                builder.CloseElement();
                builder.OpenElement(560, "td");
                builder.AddAttribute(561, "class", "nm-nowrap nm-muted");
                builder.AddContent(562, link.RemotePortName);
                builder.CloseElement();
                builder.OpenElement(564, "td");
                builder.AddAttribute(565, "class", "nm-truncate nm-muted");
                builder.AddContent(566, link.RemotePlatform);
                builder.CloseElement();
                builder.OpenElement(568, "td");
                builder.AddAttribute(569, "class", "nm-nowrap");
                builder.OpenElement(570, "span");
                builder.AddAttribute(571, "class", "nm-chip");
                builder.AddContent(572, link.Protocol);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(574, "td");
                builder.AddAttribute(575, "class", "nm-right nm-nowrap nm-small nm-muted");
                builder.AddContent(576, Formatting.FormatRelative(link.LastSeenUtc));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(578, "div");
        builder.AddAttribute(579, "class", "nm-card nm-mt");
        builder.AddMarkupContent(580, "<div class=\"nm-card-head\"><span>Routing neighbours</span></div>");
        builder.OpenElement(581, "div");
        builder.AddAttribute(582, "class", "nm-card-body nm-flush");
        if (_routingNeighbours.Count == 0)
        {
            builder.OpenComponent<EmptyState>(583);
            builder.AddComponentParameter(584, "Title", "No routing neighbours");
            builder.AddComponentParameter(585, "Description", "OSPF, BGP and EIGRP collection is off, or the device has no adjacencies.");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(586, "div");
            builder.AddAttribute(587, "class", "nm-table-wrap");
            builder.OpenElement(588, "table");
            builder.AddAttribute(589, "class", "nm-table nm-table-compact");
            builder.AddMarkupContent(590,
                "<thead><tr><th>Protocol</th><th>Neighbour</th><th>Address</th><th>State</th>" +
                "<th class=\"nm-right\">Uptime</th><th class=\"nm-right\">Prefixes</th></tr></thead>");
            builder.OpenElement(591, "tbody");
            foreach (var neighbour in _routingNeighbours)
            {
                builder.OpenElement(592, "tr");
                builder.OpenElement(593, "td");
                builder.AddAttribute(594, "class", "nm-nowrap");
                builder.OpenElement(595, "span");
                builder.AddAttribute(596, "class", "nm-chip");
                // The protocol is upper-cased with the invariant culture, so ospf or bgp shows as
                // OSPF or BGP whatever the server's locale.
                builder.AddContent(597, neighbour.Protocol.ToUpperInvariant());
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(599, "td");
                builder.AddAttribute(600, "class", "nm-num");
                builder.AddContent(601, neighbour.NeighborId);
                builder.CloseElement();
                builder.OpenElement(603, "td");
                builder.AddAttribute(604, "class", "nm-num nm-muted");
                builder.AddContent(605, neighbour.NeighborAddress);
                builder.CloseElement();
                builder.OpenElement(607, "td");
                builder.OpenElement(608, "span");
                // The badge colour follows IsEstablished alone, even when the device supplied its
                // own state name for the label.
                builder.AddAttribute(609, "class", "nm-badge " + (neighbour.IsEstablished ? "up" : "warn"));
                // A state name reported by the device wins; otherwise the established flag decides
                // the label.
                builder.AddContent(610, neighbour.StateName ?? (neighbour.IsEstablished ? "Established" : "Down"));
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(612, "td");
                builder.AddAttribute(613, "class", "nm-right nm-nowrap nm-small");
                builder.AddContent(614, neighbour.UptimeSeconds is { } uptime ? Formatting.FormatUptime(uptime) : "—");
                builder.CloseElement();
                builder.OpenElement(616, "td");
                builder.AddAttribute(617, "class", "nm-right nm-num");
                // Received prefixes and uptime are optional per neighbour, and each shows a dash
                // when the device did not report it.
                builder.AddContent(618, neighbour.PrefixesReceived is { } prefixes ? Invariant(prefixes) : "—");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(620, "div");
        builder.AddAttribute(621, "class", "nm-grid nm-grid-2 nm-mt");

        builder.OpenElement(622, "div");
        builder.AddAttribute(623, "class", "nm-card");
        builder.OpenElement(624, "div");
        builder.AddAttribute(625, "class", "nm-card-head");
        builder.AddMarkupContent(626, "<span>ARP table</span><span class=\"nm-spacer\"></span>");
        builder.OpenElement(627, "span");
        builder.AddAttribute(628, "class", "nm-small nm-muted");
        // The header count is shown even when the table is empty, so the card reads 0 entries
        // above its empty state.
        builder.AddContent(629, Invariant(_arp.Count));
        builder.AddContent(630, " entries");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(632, "div");
        builder.AddAttribute(633, "class", "nm-card-body nm-flush");
        if (_arp.Count == 0)
        {
            builder.OpenComponent<EmptyState>(634);
            builder.AddComponentParameter(635, "Title", "No ARP entries");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(636, "div");
            builder.AddAttribute(637, "class", "nm-table-wrap nm-scroll-y");
            builder.OpenElement(638, "table");
            builder.AddAttribute(639, "class", "nm-table nm-table-compact");
            builder.AddMarkupContent(640, "<thead><tr><th>Address</th><th>MAC</th><th>Vendor</th></tr></thead>");
            builder.OpenElement(641, "tbody");
            foreach (var arp in _arp)
            {
                builder.OpenElement(642, "tr");
                builder.OpenElement(643, "td");
                builder.AddAttribute(644, "class", "nm-num");
                builder.AddContent(645, arp.IpAddress);
                builder.CloseElement();
                builder.OpenElement(647, "td");
                builder.AddAttribute(648, "class", "nm-num");
                builder.AddContent(649, arp.MacAddress);
                builder.CloseElement();
                builder.OpenElement(651, "td");
                builder.AddAttribute(652, "class", "nm-truncate nm-muted");
                builder.AddContent(653, arp.Vendor);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(655, "div");
        builder.AddAttribute(656, "class", "nm-card");
        builder.OpenElement(657, "div");
        builder.AddAttribute(658, "class", "nm-card-head");
        builder.AddMarkupContent(659, "<span>Routing table</span><span class=\"nm-spacer\"></span>");
        builder.OpenElement(660, "span");
        builder.AddAttribute(661, "class", "nm-small nm-muted");
        builder.AddContent(662, Invariant(_routes.Count));
        builder.AddContent(663, " routes");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(665, "div");
        builder.AddAttribute(666, "class", "nm-card-body nm-flush");
        if (_routes.Count == 0)
        {
            builder.OpenComponent<EmptyState>(667);
            builder.AddComponentParameter(668, "Title", "No routes collected");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(669, "div");
            builder.AddAttribute(670, "class", "nm-table-wrap nm-scroll-y");
            builder.OpenElement(671, "table");
            builder.AddAttribute(672, "class", "nm-table nm-table-compact");
            builder.AddMarkupContent(673,
                "<thead><tr><th>Destination</th><th>Next hop</th><th>Protocol</th>" +
                "<th class=\"nm-right\">Metric</th></tr></thead>");
            builder.OpenElement(674, "tbody");
            foreach (var route in _routes)
            {
                builder.OpenElement(675, "tr");
                builder.OpenElement(676, "td");
                builder.AddAttribute(677, "class", "nm-num nm-nowrap");
                builder.AddContent(678, route.Destination);
                builder.AddContent(679, "/");
                builder.AddContent(680, Invariant(route.PrefixLength));
                builder.CloseElement();
                builder.OpenElement(682, "td");
                builder.AddAttribute(683, "class", "nm-num nm-muted");
                builder.AddContent(684, route.NextHop);
                builder.CloseElement();
                builder.OpenElement(686, "td");
                builder.AddAttribute(687, "class", "nm-small");
                builder.AddContent(688, route.Protocol);
                builder.CloseElement();
                builder.OpenElement(690, "td");
                builder.AddAttribute(691, "class", "nm-right nm-num");
                // A route without a metric shows a dash rather than zero.
                builder.AddContent(692, route.Metric is { } metric ? Invariant(metric) : "—");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // VLANs render as chips holding the id and the name, with the name repeated as a tooltip.
        // For example, VlanId 10 with Name Users shows 10 Users.
        if (_vlans.Count > 0)
        {
            builder.OpenElement(693, "div");
            builder.AddAttribute(694, "class", "nm-card nm-mt");
            builder.AddMarkupContent(695, "<div class=\"nm-card-head\"><span>VLANs</span></div>");
            builder.OpenElement(696, "div");
            builder.AddAttribute(697, "class", "nm-card-body");
            foreach (var vlan in _vlans)
            {
                builder.OpenElement(698, "span");
                builder.AddAttribute(699, "class", "nm-chip");
                builder.AddAttribute(700, "title", vlan.Name);
                builder.AddContent(701, Invariant(vlan.VlanId));
                builder.AddContent(702, " ");
                builder.AddContent(703, vlan.Name);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    /// <summary>The configuration backups and the button to take one.</summary>
    private RenderFragment BackupsTab => builder =>
    {
        builder.OpenElement(704, "div");
        builder.AddAttribute(705, "class", "nm-mt");
        builder.OpenElement(706, "div");
        builder.AddAttribute(707, "class", "nm-toolbar");
        builder.OpenElement(708, "span");
        builder.AddAttribute(709, "class", "nm-small nm-muted");
        // The caption reports only the device's scheduled-backup flag. Nothing on this page ties
        // the manual button below to that flag.
        builder.AddContent(710, _device!.IsConfigBackupEnabled
            ? "Scheduled backups are enabled for this device."
            : "Scheduled backups are switched off for this device.");
        builder.CloseElement();
        builder.AddMarkupContent(711, "<span class=\"nm-spacer\"></span>");
        builder.OpenComponent<AuthorizeView>(712);
        builder.AddComponentParameter(713, "Policy", "ConfigBackupRun");
        // The manual button needs the ConfigBackupRun policy. It shares _busy with Poll and Test,
        // so it is disabled while either of those is running.
        builder.AddAttribute(714, "ChildContent", (RenderFragment<AuthenticationState>)(context => backup =>
        {
            backup.OpenElement(715, "button");
            backup.AddAttribute(716, "type", "button");
            backup.AddAttribute(717, "class", "nm-btn nm-btn-sm nm-btn-primary");
            backup.AddAttribute(718, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackupNowAsync));
            backup.AddAttribute(719, "disabled", _busy);
            backup.AddContent(720, "Back up now");
            backup.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        if (_backups.Count == 0)
        {
            builder.OpenComponent<EmptyState>(721);
            builder.AddComponentParameter(722, "Title", "No configuration backups");
            builder.AddComponentParameter(723, "Description",
                "Give the device an SSH or API credential and run a backup to keep a copy of its configuration.");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(724, "div");
            builder.AddAttribute(725, "class", "nm-table-wrap");
            builder.OpenElement(726, "table");
            builder.AddAttribute(727, "class", "nm-table nm-table-compact");
            builder.AddMarkupContent(728,
                "<thead><tr><th>Taken</th><th>Kind</th><th>Result</th><th class=\"nm-right\">Size</th>" +
                "<th class=\"nm-right\">Lines</th><th>Change</th><th></th></tr></thead>");
            builder.OpenElement(729, "tbody");
            foreach (var backup in _backups)
            {
                builder.OpenElement(730, "tr");
                builder.OpenElement(731, "td");
                builder.AddAttribute(732, "class", "nm-nowrap nm-small");
                builder.AddAttribute(733, "title", Formatting.FormatUtc(backup.StartedUtc));
                builder.AddContent(734, Formatting.FormatRelative(backup.StartedUtc));
                builder.CloseElement();
                builder.OpenElement(736, "td");
                builder.AddContent(737, backup.Kind);
                builder.CloseElement();
                builder.OpenElement(739, "td");
                builder.OpenElement(740, "span");
                builder.AddAttribute(741, "class", "nm-badge " + BackupClass(backup.Status));
                builder.AddContent(742, backup.Status);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(744, "td");
                builder.AddAttribute(745, "class", "nm-right nm-num nm-nowrap");
                builder.AddContent(746, Formatting.FormatBytes(backup.SizeBytes));
                builder.CloseElement();
                builder.OpenElement(748, "td");
                builder.AddAttribute(749, "class", "nm-right nm-num");
                builder.AddContent(750, Invariant(backup.LineCount));
                builder.CloseElement();
                builder.OpenElement(752, "td");
                builder.AddAttribute(753, "class", "nm-small");
                // A backup with changes shows its line counts; for example, LinesAdded 3 and
                // LinesRemoved 1 give +3 / -1. A backup without changes shows Unchanged.
                if (backup.HasChanges)
                {
                    builder.OpenElement(754, "span");
                    builder.AddAttribute(755, "class", "nm-badge warn");
                    builder.AddContent(756, "+");
                    builder.AddContent(757, Invariant(backup.LinesAdded));
                    builder.AddContent(758, " / -");
                    builder.AddContent(759, Invariant(backup.LinesRemoved));
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(760, "<span class=\"nm-muted\">Unchanged</span>");
                }

                builder.CloseElement();
                builder.OpenElement(762, "td");
                builder.AddAttribute(763, "class", "nm-right nm-nowrap");
                builder.OpenElement(764, "a");
                builder.AddAttribute(765, "class", "nm-btn nm-btn-sm");
                // View opens the backups page for this backup by id. The table holds at most the
                // 50 rows LoadBackupsAsync returns.
                builder.AddAttribute(766, "href", "/backups?id=" + Invariant(backup.Id));
                builder.AddContent(767, "View");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    /// <summary>Ping, trace route, port check and, on MikroTik devices, torch.</summary>
    private RenderFragment ToolsTab => builder =>
    {
        // Every tool reads _device!.IpAddress when it runs, so it targets the address loaded for
        // the current route Id. Each tool keeps its latest result in its own field until
        // OnParametersSetAsync clears it for a new device.
        builder.OpenElement(768, "div");
        builder.AddAttribute(769, "class", "nm-mt");
        builder.OpenElement(770, "div");
        builder.AddAttribute(771, "class", "nm-grid nm-grid-2");

        builder.OpenElement(772, "div");
        builder.AddAttribute(773, "class", "nm-card");
        builder.AddMarkupContent(774, "<div class=\"nm-card-head\"><span>Ping</span></div>");
        builder.OpenElement(775, "div");
        builder.AddAttribute(776, "class", "nm-card-body");
        builder.OpenElement(777, "p");
        builder.AddAttribute(778, "class", "nm-small nm-muted");
        builder.AddMarkupContent(779, "Sends ");
        builder.AddContent(780, Invariant(PingCount));
        builder.AddContent(781, " echo requests from this server to ");
        builder.AddContent(782, _device!.IpAddress);
        builder.AddMarkupContent(783, ".");
        builder.CloseElement();
        builder.OpenElement(785, "button");
        builder.AddAttribute(786, "type", "button");
        builder.AddAttribute(787, "class", "nm-btn nm-btn-primary");
        builder.AddAttribute(788, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunPingAsync));
        // All three tool buttons are disabled together while any tool runs, but only the running
        // one changes its caption, because _runningTool is compared for each.
        builder.AddAttribute(789, "disabled", _toolBusy);
        builder.AddContent(790, _toolBusy && _runningTool == "ping" ? "Pinging" : "Run ping");
        builder.CloseElement();
        if (_ping is not null)
        {
            builder.OpenElement(791, "dl");
            builder.AddAttribute(792, "class", "nm-dl nm-mt");
            builder.AddMarkupContent(793, "<dt>Result</dt>");
            builder.OpenElement(794, "dd");
            builder.OpenElement(795, "span");
            // The card keeps showing the last good result after a later run throws, because
            // RunPingAsync assigns _ping only when the probe returns.
            builder.AddAttribute(796, "class", "nm-badge " + (_ping.IsReachable ? "up" : "down"));
            builder.AddContent(797, _ping.IsReachable ? "Reachable" : "Unreachable");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(799, "<dt>Sent / received</dt>");
            builder.OpenElement(800, "dd");
            builder.AddAttribute(801, "class", "nm-num");
            builder.AddContent(802, Invariant(_ping.Sent));
            builder.AddContent(803, " / ");
            builder.AddContent(804, Invariant(_ping.Received));
            builder.CloseElement();

            builder.AddMarkupContent(806, "<dt>Round trip</dt>");
            builder.OpenElement(807, "dd");
            builder.AddAttribute(808, "class", "nm-num");
            // The min and max fall back to zero only when an average exists, which the ping result
            // is taken to fill together.
            builder.AddContent(809, _ping.AvgRttMs is { } average
                ? $"min {Formatting.Number(_ping.MinRttMs.GetValueOrDefault(), 2)} / avg {Formatting.Number(average, 2)} / max {Formatting.Number(_ping.MaxRttMs.GetValueOrDefault(), 2)} ms"
                : "—");
            builder.CloseElement();

            builder.AddMarkupContent(811, "<dt>Jitter</dt>");
            builder.OpenElement(812, "dd");
            builder.AddAttribute(813, "class", "nm-num");
            builder.AddContent(814, _ping.JitterMs is { } jitter ? Formatting.Number(jitter, 2) + " ms" : "—");
            builder.CloseElement();

            builder.AddMarkupContent(816, "<dt>Packet loss</dt>");
            builder.OpenElement(817, "dd");
            builder.AddAttribute(818, "class", "nm-num");
            // Packet loss is printed without a null check, unlike round trip, jitter and TTL,
            // which show a dash when absent.
            builder.AddContent(819, Formatting.Number(_ping.PacketLossPercent, 1));
            builder.AddContent(820, " %");
            builder.CloseElement();

            builder.AddMarkupContent(822, "<dt>TTL</dt>");
            builder.OpenElement(823, "dd");
            builder.AddAttribute(824, "class", "nm-num");
            builder.AddContent(825, _ping.Ttl is { } ttl ? Invariant(ttl) : "—");
            builder.CloseElement();

            // The Last error row appears only when LastError is non-empty.
            if (_ping.LastError is { Length: > 0 } lastError)
            {
                builder.AddMarkupContent(826, "<dt>Last error</dt>");
                builder.OpenElement(827, "dd");
                builder.AddAttribute(828, "class", "nm-muted");
                builder.AddContent(829, lastError);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(831, "div");
        builder.AddAttribute(832, "class", "nm-card");
        builder.AddMarkupContent(833, "<div class=\"nm-card-head\"><span>Trace route</span></div>");
        builder.OpenElement(834, "div");
        builder.AddAttribute(835, "class", "nm-card-body");
        builder.AddMarkupContent(836, "<p class=\"nm-small nm-muted\">Traces the path from this server to the device.</p>");
        builder.OpenElement(837, "button");
        builder.AddAttribute(838, "type", "button");
        builder.AddAttribute(839, "class", "nm-btn nm-btn-primary");
        builder.AddAttribute(840, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunTraceAsync));
        builder.AddAttribute(841, "disabled", _toolBusy);
        builder.AddContent(842, _toolBusy && _runningTool == "trace" ? "Tracing" : "Run trace route");
        builder.CloseElement();
        if (_trace.Count > 0)
        {
            builder.OpenElement(843, "div");
            builder.AddAttribute(844, "class", "nm-table-wrap nm-mt");
            builder.OpenElement(845, "table");
            builder.AddAttribute(846, "class", "nm-table nm-table-compact");
            builder.AddMarkupContent(847,
                "<thead><tr><th class=\"nm-right\">Hop</th><th>Address</th>" +
                "<th class=\"nm-right\">Round trip</th></tr></thead>");
            builder.OpenElement(848, "tbody");
            foreach (var hop in _trace)
            {
                builder.OpenElement(849, "tr");
                builder.OpenElement(850, "td");
                builder.AddAttribute(851, "class", "nm-right nm-num");
                builder.AddContent(852, Invariant(hop.Hop));
                builder.CloseElement();
                builder.OpenElement(854, "td");
                builder.AddAttribute(855, "class", "nm-num");
                // A hop that timed out shows No reply in the address cell. The round-trip cell
                // still applies its own null check.
                if (hop.TimedOut)
                {
                    builder.AddMarkupContent(856, "<span class=\"nm-muted\">No reply</span>");
                }
                else
                {
                    // A resolved host name is shown in preference to the address.
                    builder.AddContent(857, hop.Hostname ?? hop.Address);
                }

                builder.CloseElement();
                builder.OpenElement(859, "td");
                builder.AddAttribute(860, "class", "nm-right nm-num nm-nowrap");
                // A hop with a round-trip time shows it to one decimal with ms, and a hop without
                // one shows a dash.
                builder.AddContent(861, hop.RoundTripMs is { } roundTrip ? Formatting.Number(roundTrip, 1) + " ms" : "—");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(863, "div");
        builder.AddAttribute(864, "class", "nm-card");
        builder.AddMarkupContent(865, "<div class=\"nm-card-head\"><span>Port check</span></div>");
        builder.OpenElement(866, "div");
        builder.AddAttribute(867, "class", "nm-card-body");
        builder.OpenElement(868, "div");
        builder.AddAttribute(869, "class", "nm-field");
        builder.AddMarkupContent(870,
            "<label class=\"nm-label\" for=\"device-ports\">Ports <span class=\"nm-muted\">(comma separated)</span></label>");
        builder.OpenElement(871, "input");
        builder.AddAttribute(872, "id", "device-ports");
        builder.AddAttribute(873, "class", "nm-input");
        // The placeholder only suggests the format. The field starts with the default list held in
        // _portsToProbe, which ParsePorts reads when Check ports is pressed.
        builder.AddAttribute(874, "placeholder", "22, 80, 443, 8728");
        builder.AddAttribute(875, "value", BindConverter.FormatValue(_portsToProbe));
        // The input binds on change rather than on each key, so the list is read when the field
        // loses focus.
        builder.AddAttribute(876, "onchange", EventCallback.Factory.CreateBinder(this, value => _portsToProbe = value, _portsToProbe));
        // SetUpdatesAttributeName names value as the attribute the onchange binder updates, which
        // is what the @bind directive does. Blazor then keeps the rendered value in step with what
        // the user typed.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(878, "button");
        builder.AddAttribute(879, "type", "button");
        builder.AddAttribute(880, "class", "nm-btn nm-btn-primary");
        builder.AddAttribute(881, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunPortProbeAsync));
        builder.AddAttribute(882, "disabled", _toolBusy);
        builder.AddContent(883, _toolBusy && _runningTool == "ports" ? "Probing" : "Check ports");
        builder.CloseElement();
        if (_ports.Count > 0)
        {
            builder.OpenElement(884, "div");
            builder.AddAttribute(885, "class", "nm-mt");
            foreach (var port in _ports)
            {
                builder.OpenElement(886, "span");
                builder.AddAttribute(887, "class", "nm-badge " + (port.IsOpen ? "up" : "down"));
                // Each port badge is up when the port is open and down when it is closed, with the
                // probe time in milliseconds as its tooltip.
                builder.AddAttribute(888, "title", Formatting.Number(port.ElapsedMs, 0) + " ms");
                builder.AddContent(889, Invariant(port.Port));
                builder.AddContent(890, " ");
                builder.AddContent(891, port.IsOpen ? "open" : "closed");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        // SupportsTorch needs a MikroTik vendor, an API credential id and at least one loaded
        // interface. The Tools case in EnsureTabLoadedAsync loads the interfaces that the last
        // condition checks.
        if (SupportsTorch)
        {
            builder.OpenElement(892, "div");
            builder.AddAttribute(893, "class", "nm-card");
            builder.OpenElement(894, "div");
            builder.AddAttribute(895, "class", "nm-card-head");
            builder.AddMarkupContent(896, "<span>Torch</span>");
            // The Live marker follows _torchRunning, which StartTorchAsync sets before it connects
            // and clears in its finally block.
            if (_torchRunning)
            {
                builder.AddMarkupContent(897, "<span class=\"nm-spacer\"></span>");
                builder.AddMarkupContent(898, "<span class=\"nm-recording\" title=\"Streaming live from the router\">Live</span>");
            }

            builder.CloseElement();
            builder.OpenElement(900, "div");
            builder.AddAttribute(901, "class", "nm-card-body");
            builder.AddMarkupContent(902,
                "<p class=\"nm-small nm-muted\">Streams live per-flow traffic straight from RouterOS, " +
                "the same view as Torch in WinBox.</p>");
            builder.OpenElement(903, "div");
            builder.AddAttribute(904, "class", "nm-field");
            builder.AddMarkupContent(905, "<label class=\"nm-label\" for=\"device-torch-interface\">Interface</label>");
            builder.OpenElement(906, "select");
            builder.AddAttribute(907, "id", "device-torch-interface");
            builder.AddAttribute(908, "class", "nm-input");
            // The select shows _torchInterface, which EnsureTabLoadedAsync presets to the first
            // interface's Name, so Start has an interface without the user choosing one.
            builder.AddAttribute(909, "value", BindConverter.FormatValue(_torchInterface));
            // The option value is the interface's Name, which torch is started with, while the
            // text shown is its DisplayName.
            builder.AddAttribute(910, "onchange", EventCallback.Factory.CreateBinder(this, value => _torchInterface = value, _torchInterface));
            builder.SetUpdatesAttributeName("value");
            foreach (var networkInterface in _interfaces)
            {
                builder.OpenElement(911, "option");
                builder.AddAttribute(912, "value", networkInterface.Name);
                builder.AddContent(913, networkInterface.DisplayName);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(915, "div");
            builder.AddAttribute(916, "class", "nm-btn-group");
            builder.OpenElement(917, "button");
            builder.AddAttribute(918, "type", "button");
            builder.AddAttribute(919, "class", "nm-btn nm-btn-primary");
            builder.AddAttribute(920, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartTorchAsync));
            // Start is disabled while a stream runs and Stop while none does; both read the same
            // _torchRunning flag.
            builder.AddAttribute(921, "disabled", _torchRunning);
            builder.AddContent(922, "Start");
            builder.CloseElement();
            builder.AddMarkupContent(923, " ");
            builder.OpenElement(924, "button");
            builder.AddAttribute(925, "type", "button");
            builder.AddAttribute(926, "class", "nm-btn");
            builder.AddAttribute(927, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StopTorch));
            builder.AddAttribute(928, "disabled", !_torchRunning);
            builder.AddContent(929, "Stop");
            builder.CloseElement();
            builder.CloseElement();

            // _torchError holds the reason the last start attempt failed. StartTorchAsync clears
            // it when the next attempt begins.
            if (_torchError is not null)
            {
                builder.OpenElement(930, "div");
                builder.AddAttribute(931, "class", "nm-alert danger nm-mt");
                builder.AddAttribute(932, "role", "alert");
                builder.AddContent(933, _torchError);
                builder.CloseElement();
            }

            if (_torch.Count > 0)
            {
                builder.OpenElement(934, "div");
                builder.AddAttribute(935, "class", "nm-table-wrap nm-scroll-y nm-mt");
                builder.OpenElement(936, "table");
                builder.AddAttribute(937, "class", "nm-table nm-table-compact");
                builder.AddMarkupContent(938,
                    "<thead><tr><th>Source</th><th>Destination</th><th>Protocol</th>" +
                    "<th class=\"nm-right\">Tx</th><th class=\"nm-right\">Rx</th></tr></thead>");
                builder.OpenElement(939, "tbody");
                // StartTorchAsync has already sorted the rows busiest first and trimmed them to
                // TorchRows, so this loop only prints them.
                foreach (var flow in _torch)
                {
                    builder.OpenElement(940, "tr");
                    builder.OpenElement(941, "td");
                    builder.AddAttribute(942, "class", "nm-num nm-nowrap");
                    builder.AddContent(943, FlowEndpoint(flow.SourceAddress, flow.SourcePort));
                    builder.CloseElement();
                    builder.OpenElement(945, "td");
                    builder.AddAttribute(946, "class", "nm-num nm-nowrap");
                    builder.AddContent(947, FlowEndpoint(flow.DestinationAddress, flow.DestinationPort));
                    builder.CloseElement();
                    builder.OpenElement(949, "td");
                    builder.AddAttribute(950, "class", "nm-small");
                    builder.AddContent(951, flow.Protocol);
                    builder.CloseElement();
                    builder.OpenElement(953, "td");
                    builder.AddAttribute(954, "class", "nm-right nm-num nm-nowrap");
                    builder.AddContent(955, Formatting.FormatBits(flow.TxBitsPerSecond));
                    builder.CloseElement();
                    builder.OpenElement(957, "td");
                    builder.AddAttribute(958, "class", "nm-right nm-num nm-nowrap");
                    builder.AddContent(959, Formatting.FormatBits(flow.RxBitsPerSecond));
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    };

    /// <inheritdoc />
    protected override async Task OnParametersSetAsync()
    {
        // Every tab's data belongs to the previous Id once the route parameter changes, so the
        // loaded set is emptied before anything is fetched; without this, returning to a tab after
        // navigating to another device would show the old device's rows.
        _loadedTabs.Clear();

        // A torch session belongs to one device and one interface, so one from before is stale.
        StopTorch();
        // The ping, trace and port results describe the previous device's address, so they are
        // dropped along with the torch rows, the torch error and the chosen interface.
        _ping = null;
        _trace = [];
        _ports = [];
        _torch.Clear();
        _torchError = null;
        // Clearing the interface lets the ??= in EnsureTabLoadedAsync pick the new device's first
        // interface when the Tools tab loads.
        _torchInterface = null;

        // The device must load first because EnsureTabLoadedAsync returns early while _device is
        // null, and a tab it skips that way is never marked loaded, so it is fetched on the next
        // selection instead.
        await LoadDeviceAsync();
        // Only the tab on screen is fetched. If the user was on Alerts, moving to another device
        // reloads Alerts for it, and every other tab loads when selected.
        await EnsureTabLoadedAsync(_tab);
    }

    /// <summary>Stops a torch session when the page leaves.</summary>
    /// <param name="disposing">True from <c>Dispose</c>.</param>
    protected override void Dispose(bool disposing)
    {
        // Only an explicit dispose stops the stream and releases the stop source, so a live torch
        // connection does not outlive the page.
        if (disposing)
        {
            StopTorch();
            // The stop source is cancelled before it is disposed, because
            // CancellationTokenSource.Cancel throws ObjectDisposedException on a source that has
            // already been disposed.
            _torchStop?.Dispose();
        }

        // base.Dispose runs last and for either value of disposing, so the base class receives
        // every dispose call.
        base.Dispose(disposing);
    }

    /// <summary>Loads the device and everything that belongs to it directly.</summary>
    private Task LoadDeviceAsync() => LoadAsync(async (services, ct) =>
    {
        // The services come from the provider that LoadAsync passes in, and its cancellation token
        // is handed to every query below.
        var devices = services.GetRequiredService<IDeviceRepository>();
        var instances = services.GetRequiredService<IMonitoringInstanceService>();
        var templates = services.GetRequiredService<IRepository<DeviceTemplate>>();
        var metrics = services.GetRequiredService<IMetricRepository>();

        // The Dependencies collection read further down comes from this same GetWithDetailsAsync
        // call, with no separate query.
        _device = await devices.GetWithDetailsAsync(Id, ct);
        if (_device is null)
        {
            // A missing device stops the load here. The page then renders only the No such device
            // state, so the fields below are not read for it.
            return;
        }

        // _instance is looked up by the device's InstanceId. A null result renders as Unassigned
        // on the overview.
        _instance = await instances.GetAsync(_device.InstanceId, ct);
        // The template is fetched only when the device names one; otherwise the overview reports
        // it as matched automatically.
        _template = _device.TemplateId is { } templateId
            ? await templates.GetByIdAsync(templateId, ct)
            : null;

        // Dependencies are stored as ids, so the devices they point at are loaded in one call to
        // show their names and status.
        _dependencies = await devices.ListByIdsAsync(_device.Dependencies.Select(d => d.DependsOnDeviceId), ct);
        // Dependents come from a separate query on this device's id, the reverse direction of the
        // ids resolved just above.
        _dependents = await devices.ListDependentsAsync(_device.Id, ct);

        // The headline tile always shows the last six hours of round-trip time at up to 60 points,
        // whatever range the Metrics tab is set to.
        _latencyTrend = await metrics.QueryAsync(
            _device.Id, MetricKind.IcmpRoundTripMs, DateTime.UtcNow.AddHours(-6), DateTime.UtcNow,
            maxPoints: 60, ct: ct);
    }, true);

    /// <summary>Switches to a tab and loads its data the first time it is shown.</summary>
    /// <param name="tab">The tab selected.</param>
    private async Task SelectTabAsync(Tab tab)
    {
        // _tab is set before the await, so the strip and tab body switch as soon as the handler
        // first yields. The data fills in when the load finishes.
        _tab = tab;
        await EnsureTabLoadedAsync(tab);
    }

    /// <summary>Loads a tab's data once.</summary>
    /// <param name="tab">The tab to load.</param>
    private async Task EnsureTabLoadedAsync(Tab tab)
    {
        // HashSet.Add returns false for a tab already present, which makes this both the check and
        // the mark; a load that fails is unmarked below, so the tab loads again when reopened.
        if (_device is null || !_loadedTabs.Add(tab))
        {
            return;
        }

        // Overview has no case because its data loads with the device; selecting it only adds it
        // to _loadedTabs.
        switch (tab)
        {
            case Tab.Interfaces:
                await LoadInterfacesAsync();
                break;
            case Tab.Metrics:
                await LoadMetricsAsync();
                break;
            case Tab.Alerts:
                await LoadAlertsAsync();
                break;
            case Tab.Syslog:
                await LoadSyslogAsync();
                break;
            case Tab.Tables:
                await LoadTablesAsync();
                break;
            case Tab.Backups:
                await LoadBackupsAsync();
                break;
            case Tab.Tools:
                // Tools fetches the interfaces again on its first load even when the Interfaces
                // tab already loaded them, because _loadedTabs tracks tabs and not data.
                await LoadInterfacesAsync();
                // Tools needs the interface list for the torch dropdown, and the first interface
                // is picked only when none was chosen, so a user's choice survives a reload.
                _torchInterface ??= _interfaces.FirstOrDefault()?.Name;
                break;
        }

        if (LoadError is not null)
        {
            // Removing the tab from the set makes the next selection of it run the load again
            // instead of showing empty lists.
            _loadedTabs.Remove(tab);
        }
    }

    /// <summary>Loads the interfaces seen on this device.</summary>
    private Task LoadInterfacesAsync() => LoadAsync(async (services, ct) =>
    {
        // The interfaces are read for the route Id into _interfaces. That list feeds the
        // Interfaces tab, FilteredInterfaces, the torch dropdown and SupportsTorch.
        _interfaces = await services.GetRequiredService<IInterfaceRepository>()
            .ListByDeviceAsync(Id, false, ct);
    });

    /// <summary>Loads the metric charts for the chosen range.</summary>
    private Task LoadMetricsAsync() => LoadAsync(async (services, ct) =>
    {
        var metrics = services.GetRequiredService<IMetricRepository>();
        // The window's end is taken once, so every series covers the same span. With _rangeMinutes
        // at 360, the start is six hours before the end.
        var to = DateTime.UtcNow;
        var from = to.AddMinutes(-_rangeMinutes);

        var series = new List<MetricSeries>();
        var colour = 0;
        // Series with no samples in the range are skipped and do not use a colour, so the colours
        // stay consecutive among the charts actually shown.
        foreach (var (kind, title, suffix) in DeviceMetrics)
        {
            // Each of the six metric kinds is its own query, awaited in turn, asking for at most
            // MetricPoints (400) points.
            var points = await metrics.QueryAsync(Id, kind, from, to, maxPoints: MetricPoints, ct: ct);
            if (points.Count == 0)
            {
                // Skipping empty results also keeps Min, Average and Max from running on an empty
                // sequence, where LINQ throws InvalidOperationException.
                continue;
            }

            // The modulo wraps the colour index, so the series shown after the last palette entry
            // starts again at the first colour.
            series.Add(new MetricSeries(
                Title: title,
                Color: ChartPalette.Colors[colour % ChartPalette.Colors.Count],
                UnitSuffix: suffix,
                Points: points,
                Minimum: points.Min(p => p.Value),
                Average: points.Average(p => p.Value),
                Maximum: points.Max(p => p.Value)));
            colour++;
        }

        // The list is assigned only after every query finishes, so the charts change in one step
        // rather than appearing one by one during the load.
        _metricSeries = series;
    });

    /// <summary>Re-ranges the metric charts.</summary>
    /// <param name="args">The change arguments; the value is minutes.</param>
    private async Task OnRangeChangedAsync(ChangeEventArgs args)
    {
        // A value that is not an integer leaves the range and the charts as they were.
        if (int.TryParse(args.Value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes))
        {
            // Picking Last 24 hours sends 1440. The range is stored before the reload so that
            // LoadMetricsAsync reads the new value.
            _rangeMinutes = minutes;
            await LoadMetricsAsync();
        }
    }

    /// <summary>Loads the most recent alerts for this device.</summary>
    private Task LoadAlertsAsync() => LoadAsync(async (services, ct) =>
    {
        // Only the first page of 100 alerts, newest first, is shown on this tab.
        var result = await services.GetRequiredService<IAlertRepository>().SearchAsync(
            new AlertQuery { DeviceId = Id, Page = 1, PageSize = 100, SortBy = nameof(Alert.RaisedUtc), SortDescending = true }, ct);
        _deviceAlerts = result.Items;
    });

    /// <summary>Loads the recent syslog lines from this device.</summary>
    private Task LoadSyslogAsync() => LoadAsync(async (services, ct) =>
    {
        // The tab shows the 100 most recent lines; the full log is reached through the link below
        // the table.
        _syslog = await services.GetRequiredService<ISyslogRepository>().RecentAsync(100, Id, ct);
    });

    /// <summary>Loads the topology, routing, ARP and VLAN tables.</summary>
    private Task LoadTablesAsync() => LoadAsync(async (services, ct) =>
    {
        var topology = services.GetRequiredService<ITopologyRepository>();
        var tables = services.GetRequiredService<INetworkTableRepository>();
        // The five lists are fetched one after another from the same provider, and each field is
        // assigned as soon as its query returns.
        _neighbours = await topology.ListByDeviceAsync(Id, ct);
        _routingNeighbours = await tables.ListRoutingNeighborsAsync(Id, ct);
        _arp = await tables.ListArpAsync(Id, ct);
        _routes = await tables.ListRoutesAsync(Id, ct);
        _vlans = await tables.ListVlansAsync(Id, ct);
    });

    /// <summary>Loads the configuration backups.</summary>
    private Task LoadBackupsAsync() => LoadAsync(async (services, ct) =>
    {
        // The tab lists at most 50 backups.
        _backups = await services.GetRequiredService<IConfigBackupRepository>().ListByDeviceAsync(Id, 50, ct);
    });

    /// <summary>Polls the device now.</summary>
    private async Task PollAsync()
    {
        // _busy is set before the await, so the render after the first yield shows Test, Poll and
        // Back up now disabled and the caption Working.
        _busy = true;
        try
        {
            // InScopeAsync supplies a service provider and token for the call and returns the
            // engine's poll result to this method.
            var result = await InScopeAsync((services, ct) =>
                services.GetRequiredService<IPollingEngine>().PollNowAsync(Id, fullInventory: true, ct));

            // A partial collection still counts as a success for the message, since some metrics
            // were gathered.
            if (result.Outcome is PollOutcome.Success or PollOutcome.PartialSuccess)
            {
                Toast.Success($"Polled in {Formatting.Number(result.Duration.TotalMilliseconds, 0)} ms, " +
                              $"{result.Metrics.Count.ToString(CultureInfo.InvariantCulture)} metrics collected.");
            }
            else
            {
                // A non-success outcome arrives here without an exception, so it gets a warning
                // naming the outcome with the engine's message. Thrown exceptions go to the error
                // toast in the catch instead.
                Toast.Warning($"{result.Outcome}. {result.ErrorMessage}");
            }

            // A forced poll can change every table, so all tabs are marked stale and only the one
            // on screen is fetched again; others refetch when next selected.
            _loadedTabs.Clear();
            await LoadDeviceAsync();
            await EnsureTabLoadedAsync(_tab);
        }
        catch (Exception ex)
        {
            // An exception also skips the reload that follows the call, so the page keeps showing
            // the data from before the poll.
            Toast.Error("The poll failed: " + ex.Message);
        }
        finally
        {
            // finally clears _busy on every path, including exceptions and early returns, so the
            // three buttons become usable again.
            _busy = false;
        }
    }

    /// <summary>Probes whether the device answers.</summary>
    private async Task TestAsync()
    {
        _busy = true;
        try
        {
            var result = await InScopeAsync((services, ct) =>
                services.GetRequiredService<IDeviceService>().TestConnectivityAsync(Id, ct));

            if (result.IsFailure)
            {
                Toast.Error(result.Error ?? "The connectivity test failed.");
                // This early return still runs the finally block, so _busy is cleared after a
                // failed test as well.
                return;
            }

            // The test returns the updated device, which replaces the shown one without a full
            // reload; the other tables are left as they were.
            _device = result.Value;
            // The toast joins the device name with its lower-cased status label; for example, a
            // device named core-1 whose label is Up gives core-1 is up.
            Toast.Success(result.Value!.Name + " is " + Formatting.StatusLabel(result.Value.Status).ToLowerInvariant() + ".");
        }
        catch (Exception ex)
        {
            Toast.Error("The test failed: " + ex.Message);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>Takes a configuration backup now.</summary>
    private async Task BackupNowAsync()
    {
        _busy = true;
        try
        {
            var result = await InScopeAsync((services, ct) =>
                services.GetRequiredService<IConfigBackupService>().BackupNowAsync(Id, ct: ct));

            if (result.IsFailure)
            {
                Toast.Error(result.Error ?? "The backup failed.");
                return;
            }

            // With LinesAdded 4 and LinesRemoved 2, the toast reads Backed up. 4 lines added, 2
            // removed. Without changes it says the configuration has not changed.
            Toast.Success(result.Value!.HasChanges
                ? $"Backed up. {result.Value.LinesAdded.ToString(CultureInfo.InvariantCulture)} lines added, " +
                  $"{result.Value.LinesRemoved.ToString(CultureInfo.InvariantCulture)} removed."
                : "Backed up. The configuration has not changed.");
            // Only the backups list is refreshed, since a backup changes nothing else on this
            // page.
            await LoadBackupsAsync();
        }
        catch (Exception ex)
        {
            Toast.Error("The backup failed: " + ex.Message);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>Switches the interface tab between all interfaces and problems only.</summary>
    /// <param name="problemsOnly">True to show only problems.</param>
    private void ToggleInterfaceFilter(bool problemsOnly)
    {
        // Only the flag changes. FilteredInterfaces recomputes from the already loaded list on the
        // next render, with no query.
        _interfaceProblemsOnly = problemsOnly;
    }

    /// <summary>Pings the device from the server.</summary>
    private async Task RunPingAsync()
    {
        _toolBusy = true;
        // _runningTool names the tool, so only the ping button switches its caption to Pinging
        // while all the tool buttons are disabled.
        _runningTool = "ping";
        try
        {
            // The address is read from _device when the call runs. The result replaces _ping only
            // when the probe returns without throwing.
            _ping = await InScopeAsync((services, ct) =>
                services.GetRequiredService<IPingService>().ProbeAsync(
                    _device!.IpAddress, new PingOptions { Count = PingCount }, ct));
        }
        catch (Exception ex)
        {
            Toast.Error("The ping failed: " + ex.Message);
        }
        finally
        {
            _toolBusy = false;
            _runningTool = null;
        }
    }

    /// <summary>Traces the route to the device from the server.</summary>
    private async Task RunTraceAsync()
    {
        _toolBusy = true;
        _runningTool = "trace";
        try
        {
            // Name resolution is requested for the trace, which is how hop rows can show a host
            // name instead of an address.
            _trace = await InScopeAsync((services, ct) =>
                services.GetRequiredService<IPingService>().TraceRouteAsync(
                    _device!.IpAddress, 30, 1500, resolveNames: true, ct: ct));
        }
        catch (Exception ex)
        {
            Toast.Error("The trace failed: " + ex.Message);
        }
        finally
        {
            // Both tool flags are reset together in finally, whatever the outcome, and the same
            // pattern ends the ping and port handlers.
            _toolBusy = false;
            _runningTool = null;
        }
    }

    /// <summary>Probes the listed TCP ports.</summary>
    private async Task RunPortProbeAsync()
    {
        // Parsing happens before the busy flag is set, so an empty or invalid list warns without
        // disabling the tool buttons.
        var ports = ParsePorts(_portsToProbe);
        if (ports.Count == 0)
        {
            Toast.Warning("Enter at least one port number between 1 and 65535.");
            return;
        }

        _toolBusy = true;
        _runningTool = "ports";
        try
        {
            // The parsed list, not the raw text, goes to ProbePortsAsync, so duplicates and
            // out-of-range entries never reach the probe.
            _ports = await InScopeAsync((services, ct) =>
                services.GetRequiredService<IPingService>().ProbePortsAsync(
                    _device!.IpAddress, ports, 1500, ct: ct));
        }
        catch (Exception ex)
        {
            Toast.Error("The port check failed: " + ex.Message);
        }
        finally
        {
            _toolBusy = false;
            _runningTool = null;
        }
    }

    /// <summary>Reads a comma-separated port list.</summary>
    /// <param name="text">The text to parse.</param>
    /// <returns>The distinct, valid ports.</returns>
    private static IReadOnlyList<int> ParsePorts(string? text)
    {
        // Blank or null text gives an empty list, which the caller treats as nothing to probe.
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }

        var ports = new List<int>();
        // Splitting with RemoveEmptyEntries and TrimEntries drops blank parts and surrounding
        // spaces, so both 22,,80 and 22 , 80 give the parts 22 and 80.
        foreach (var part in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Only whole numbers from 1 to 65535 are kept, each once and in the order typed; "22,
            // 22, abc, 70000, 80" yields 22 and 80.
            if (int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out var port)
                && port is > 0 and <= 65535
                && !ports.Contains(port))
            {
                // The Contains check keeps each port once while preserving the order in which the
                // ports were typed.
                ports.Add(port);
            }
        }

        // Text made only of invalid parts also comes back empty, and RunPortProbeAsync then warns
        // instead of probing.
        return ports;
    }

    /// <summary>Starts streaming torch rows until cancelled.</summary>
    private async Task StartTorchAsync()
    {
        // A second start while one is running, or a start with no interface chosen, does nothing.
        if (_torchRunning || string.IsNullOrWhiteSpace(_torchInterface))
        {
            return;
        }

        // The error and old rows are cleared and _torchRunning is set before any await, so a
        // second click finds the flag set and returns at the guard.
        _torchError = null;
        _torch.Clear();
        _torchRunning = true;
        _torchStop?.Dispose();
        // The stop source is linked to Leaving so that navigating away also ends the stream, not
        // just the Stop button; the previous source is disposed first so each start owns exactly
        // one.
        _torchStop = CancellationTokenSource.CreateLinkedTokenSource(Leaving);
        var token = _torchStop.Token;
        // The interface is captured before the first await so a change to the dropdown mid-stream
        // does not alter which interface this session reports on.
        var interfaceName = _torchInterface;

        try
        {
            // The scope, and the RouterOS client opened within it, live for the whole stream and
            // are disposed when the method exits, whether by cancellation, by an error or by the
            // stream ending.
            await using var scope = ScopeFactory.CreateAsyncScope();
            var devices = scope.ServiceProvider.GetRequiredService<IDeviceRepository>();
            var credentials = scope.ServiceProvider.GetRequiredService<IRepository<DeviceCredential>>();
            var resolver = scope.ServiceProvider.GetRequiredService<ICredentialResolver>();
            var clientFactory = scope.ServiceProvider.GetRequiredService<IRouterOsClientFactory>();

            // The device is read again in its own scope rather than taken from _device, so the
            // credential used is the one currently stored.
            var device = await devices.GetByIdAsync(Id, token);
            // The pattern fails for a null device as well as for a null ApiCredentialId, so a
            // device that no longer exists gets the same message.
            if (device?.ApiCredentialId is not { } credentialId)
            {
                _torchError = "This device has no RouterOS API credential.";
                return;
            }

            // The credential row is loaded by id and passed to the resolver together with the
            // device. A null connection from the resolver means it could not build one.
            var credential = await credentials.GetByIdAsync(credentialId, token);
            var connection = resolver.BuildRouterOsConnection(device, credential, 5000);
            if (connection is null)
            {
                _torchError = "The RouterOS API credential could not be resolved.";
                return;
            }

            await using var client = await clientFactory.ConnectAsync(connection, token);
            // A duration of zero is passed so the stream runs until the token is cancelled rather
            // than for a fixed time.
            var options = new TorchOptions { Interface = interfaceName, DurationSeconds = 0 };

            // Rows arrive as the router reports them, and the loop runs until the token is
            // cancelled or the stream ends.
            await foreach (var entry in client.TorchAsync(options, token))
            {
                // A torch row is keyed by protocol, source and destination address and port, so a
                // fresh reading for the same flow replaces the old one instead of stacking a
                // duplicate.
                _torch.RemoveAll(existing =>
                    existing.Protocol == entry.Protocol
                    && existing.SourceAddress == entry.SourceAddress
                    && existing.DestinationAddress == entry.DestinationAddress
                    && existing.SourcePort == entry.SourcePort
                    && existing.DestinationPort == entry.DestinationPort);
                _torch.Add(entry);

                // Rows are ordered by combined Tx plus Rx, busiest first, so trimming at TorchRows
                // always drops the quietest flows; for example a 3 Mbps flow outranks one sending
                // 1 Mbps and receiving 1 Mbps.
                _torch.Sort((left, right) =>
                    (right.TxBitsPerSecond + right.RxBitsPerSecond).CompareTo(
                        left.TxBitsPerSecond + left.RxBitsPerSecond));

                // The table is capped at TorchRows (40); with 43 rows, RemoveRange(40, 3) discards
                // the three quietest after sorting.
                if (_torch.Count > TorchRows)
                {
                    _torch.RemoveRange(TorchRows, _torch.Count - TorchRows);
                }

                // The stream runs outside a normal event handler, so each row must ask for a
                // render itself or nothing would appear until the stream ended.
                RequestRender();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any failure other than cancellation is shown in the torch card's alert rather than
            // as a toast, and the finally block below still resets the flag.
            _torchError = ex.Message;
        }
        finally
        {
            // Whatever ends the loop, cancellation, an error or the router closing the stream, the
            // running flag is cleared and the page redrawn so the Start button becomes usable
            // again.
            _torchRunning = false;
            RequestRender();
        }
    }

    /// <summary>Stops the torch stream.</summary>
    private void StopTorch()
    {
        // Cancel is skipped on a source already cancelled; the source itself is left for
        // StartTorchAsync or Dispose to release.
        if (_torchStop is { IsCancellationRequested: false })
        {
            _torchStop.Cancel();
        }

        // The flag is cleared at once so the buttons flip even before the stream's finally block
        // runs.
        _torchRunning = false;
    }

    /// <summary>A flow's address with its port when it has one, or a dash when there is neither.</summary>
    /// <param name="address">The address.</param>
    /// <param name="port">The port.</param>
    /// <returns>The combined text.</returns>
    private static string FlowEndpoint(string? address, int? port) =>
        port is null ? address ?? "—" : address + ":" + port.Value.ToString(CultureInfo.InvariantCulture);

    /// <summary>The badge colour for an alert state.</summary>
    /// <param name="state">The state.</param>
    /// <returns>A design-system class.</returns>
    private static string AlertStateClass(AlertState state) => state switch
    {
        AlertState.Active => "down",
        AlertState.Acknowledged => "warn",
        AlertState.Suppressed => "maint",
        _ => "up",
    };

    /// <summary>The badge colour for a syslog severity.</summary>
    /// <param name="severity">The severity.</param>
    /// <returns>A design-system class.</returns>
    private static string SyslogClass(SyslogSeverity severity) => severity switch
    {
        <= SyslogSeverity.Critical => "down",
        SyslogSeverity.Error or SyslogSeverity.Warning => "warn",
        _ => "info",
    };

    /// <summary>The badge colour for a backup status.</summary>
    /// <param name="status">The status.</param>
    /// <returns>A design-system class.</returns>
    private static string BackupClass(ConfigBackupStatus status) => status switch
    {
        ConfigBackupStatus.Failed => "down",
        ConfigBackupStatus.Skipped or ConfigBackupStatus.NoConfigReturned => "info",
        _ => "up",
    };

    /// <summary>The bar colour for interface utilisation.</summary>
    /// <param name="percent">The percentage.</param>
    /// <returns>A design-system class.</returns>
    private static string UtilisationClass(double percent) =>
        percent >= 90 ? "down" : percent >= 70 ? "warn" : "up";

    /// <summary>A percentage clamped for a CSS width.</summary>
    /// <param name="value">The percentage.</param>
    /// <returns>The width text.</returns>
    private static string Percent(double value) =>
        Math.Clamp(value, 0d, 100d).ToString("0.#", CultureInfo.InvariantCulture) + "%";

    /// <summary>A count or figure in invariant format.</summary>
    private static string Invariant(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>A count in invariant format.</summary>
    private static string Invariant(long value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>One entry of the tab list.</summary>
    /// <param name="Key">The tab.</param>
    /// <param name="Title">The tab's label.</param>
    private sealed record TabDefinition(Tab Key, string Title);

    /// <summary>One entry of the time-range dropdown.</summary>
    /// <param name="Minutes">The range in minutes.</param>
    /// <param name="Title">The range's label.</param>
    private sealed record RangeOption(int Minutes, string Title);

    /// <summary>One charted metric series.</summary>
    /// <param name="Title">Its label.</param>
    /// <param name="Color">Its chart colour.</param>
    /// <param name="UnitSuffix">Its unit.</param>
    /// <param name="Points">The samples.</param>
    /// <param name="Minimum">Its minimum value.</param>
    /// <param name="Average">Its average value.</param>
    /// <param name="Maximum">Its maximum value.</param>
    private sealed record MetricSeries(
        string Title,
        string Color,
        string UnitSuffix,
        IReadOnlyList<MetricPoint> Points,
        double Minimum,
        double Average,
        double Maximum);

    /// <summary>The metric series the Metrics tab charts, in the order they are listed.</summary>
    private static readonly (MetricKind Kind, string Title, string Suffix)[] DeviceMetrics =
    [
        (MetricKind.IcmpRoundTripMs, "Round-trip time", "ms"),
        (MetricKind.IcmpPacketLossPercent, "Packet loss", "%"),
        (MetricKind.IcmpJitterMs, "Jitter", "ms"),
        (MetricKind.CpuUtilizationPercent, "CPU", "%"),
        (MetricKind.MemoryUsedPercent, "Memory", "%"),
        (MetricKind.TemperatureCelsius, "Temperature", "°C"),
    ];

    /// <summary>The ranges the Metrics tab offers.</summary>
    private static readonly RangeOption[] Ranges =
    [
        new(60, "Last hour"),
        new(6 * 60, "Last 6 hours"),
        new(24 * 60, "Last 24 hours"),
        new(7 * 24 * 60, "Last 7 days"),
        new(30 * 24 * 60, "Last 30 days"),
    ];

    /// <summary>Renders this page interactively on the server.</summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        /// <inheritdoc />
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }

    /// <summary>The tabs the page offers.</summary>
    private enum Tab
    {
        /// <summary>
        /// Overview is the default tab and the only one whose data comes from LoadDeviceAsync
        /// alone.
        /// </summary>
        Overview,
        /// <summary>
        /// Interfaces appears in VisibleTabs only for SNMP-enabled devices, as Tables does.
        /// </summary>
        Interfaces,
        /// <summary>
        /// Metrics loads through LoadMetricsAsync and reloads when the range changes or Refresh is
        /// pressed.
        /// </summary>
        Metrics,
        /// <summary>
        /// Alerts lists at most the 100 newest alerts for the device.
        /// </summary>
        Alerts,
        /// <summary>
        /// Syslog shows the 100 most recent lines, with a link to the full log.
        /// </summary>
        Syslog,
        /// <summary>
        /// Tables loads five lists in one LoadTablesAsync call.
        /// </summary>
        Tables,
        /// <summary>
        /// Backups lists up to 50 backups and is refreshed after Back up now succeeds.
        /// </summary>
        Backups,
        /// <summary>
        /// Tools also loads the interfaces, for the torch dropdown and the SupportsTorch check.
        /// </summary>
        Tools,
    }
}
