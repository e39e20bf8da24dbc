/*
 * Renders the traffic page for the selected instance over a sliding time window. It shows stat
 * tiles, a throughput sparkline, a top-N table grouped by a chosen field, and an optional paged
 * list of individual flow records. Every filter lives in the single `_query` object, which the
 * toolbar handlers change before calling LoadAllAsync. LoadAllAsync reads devices, aggregates,
 * trend buckets and, only when the flow list is shown, a page of records, then derives the totals
 * and rates from the trend. The render methods build markup from those fields and wire events back
 * to the handlers. The export buttons turn the current aggregates into CSV or PDF rows. A
 * subscription to the instance selector, made on initialisation and removed on dispose, resets
 * paging and reloads when the instance changes.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Web.Components.Charts;
using NetMon.Web.Components.Shared;
using System.Globalization;

namespace NetMon.Web.Components.Pages;

/// <summary>
/// The page is reachable at /traffic only for users who satisfy the FlowView authorization policy.
/// The nested attribute declared at the bottom of the class gives it interactive server rendering,
/// so its event handlers run on the server.
/// </summary>
[Authorize(Policy = "FlowView")]
[Route("/traffic")]
[Traffic.InteractiveServerRenderModeAttribute]
public class Traffic : NetMonPage
{
    // cSpell:disable
    private const int TopCount = 25;
    // cSpell:enable

    private readonly FlowQuery _query = new()
    {
        PageSize = 50,
        FromUtc = DateTime.UtcNow.AddHours(-DefaultWindowHours),
    };

    /// <summary>
    /// Latest top-N rows for the chosen grouping; an empty list disables both export buttons and
    /// switches the table to the empty state.
    /// </summary>
    private IReadOnlyList<FlowAggregate> _aggregates = [];
    /// <summary>
    /// Null until the first load made while the flow list is shown; hiding the list does not clear
    /// it, so it keeps its last page.
    /// </summary>
    private PagedResult<NetFlowRecord>? _flows;
    /// <summary>
    /// Raw trend buckets from TrendAsync; the totals, average and peak are all summed or taken from
    /// these, so they cover every bucket in the window rather than only the top rows.
    /// </summary>
    private IReadOnlyList<(DateTime StartUtc, long Bytes, long Packets)> _trend = [];
    private IReadOnlyList<Device> _devices = [];
    /// <summary>
    /// The trend converted to bits per second per bucket, in the same order, feeding both the
    /// sparkline and the peak tile.
    /// </summary>
    private IReadOnlyList<MetricPoint> _trendPoints = [];
    private FlowGroupField _groupField = FlowGroupField.Conversation;
    /// <summary>
    /// Selected exporter device id; 0 means any exporter and maps to a null DeviceId in the query.
    /// </summary>
    private int _deviceFilter;
    /// <summary>
    /// Kept in whole hours because Bucket and BucketLabel switch on its exact value; it mirrors the
    /// time window select.
    /// </summary>
    private int _windowHours = DefaultWindowHours;
    /// <summary>
    /// Controls both whether the flow list renders and whether LoadAllAsync runs the extra query
    /// for individual records.
    /// </summary>
    private bool _showFlows;

    /// <summary>
    /// Summary figures recomputed on every load from _trend and the query window; they stay at zero
    /// until the first load completes.
    /// </summary>
    private long _totalBytes;
    private long _totalPackets;
    private double _averageBitsPerSecond;
    private double _peakBitsPerSecond;

    /// <summary>
    /// Shared instance selection; its Changed event drives OnSelectionChanged and its
    /// SelectedInstanceId scopes both the flow and device queries.
    /// </summary>
    [Inject] private InstanceSwitcher.InstanceState Selection { get; set; } = default!;
    [Inject] private ITabularPdfExporter Pdf { get; set; } = default!;
    [Inject] private Microsoft.JSInterop.IJSRuntime JS { get; set; } = default!;

    // cSpell:disable-next-line
    private const int NetFlowPort = 2055, IpfixPort = 4739, SFlowPort = 6343;
    /// <summary>
    /// Seven days, matching the 168 option in the window select so that option shows as selected on
    /// first render and after Clear filters.
    /// </summary>
    private const int DefaultWindowHours = 24 * 7;

    /// <summary>
    /// Trend bucket width per window: 1 hour gives one-minute buckets (60 points), 6 hours
    /// five-minute (72), 24 hours fifteen-minute (96); 168, 720 and any other value fall to one
    /// hour, so 7 days yields 168 points and 30 days 720.
    /// </summary>
    private TimeSpan Bucket => _windowHours switch
    {
        1 => TimeSpan.FromMinutes(1),
        6 => TimeSpan.FromMinutes(5),
        24 => TimeSpan.FromMinutes(15),
        _ => TimeSpan.FromHours(1),
    };

    /// <summary>
    /// Text for the chart header; its arms must stay aligned with Bucket or the label describes the
    /// wrong width.
    /// </summary>
    private string BucketLabel => _windowHours switch
    {
        1 => "One minute",
        6 => "Five minute",
        24 => "Fifteen minute",
        _ => "One hour",
    };

    /// <summary>
    /// Header of the first table column. For conversations it reads Source because a second
    /// Destination column is added beside it; the default arm covers the last grouping and any
    /// value not listed.
    /// </summary>
    private string KeyColumnTitle => _groupField switch
    {
        FlowGroupField.SourceIp => "Source",
        FlowGroupField.DestinationIp => "Destination",
        FlowGroupField.Conversation => "Source",
        FlowGroupField.Protocol => "Protocol",
        FlowGroupField.Application => "Application",
        FlowGroupField.DestinationPort => "Port",
        FlowGroupField.SourceAsn => "Source AS",
        _ => "Destination AS",
    };

    /// <summary>
    /// Builds the page head, toolbar and loading wrapper by hand. Each sequence number is a fixed
    /// literal tied to its place in the code, as Blazor's diffing expects; numbers inside loops
    /// repeat on every pass, and renumbering or reusing them changes how updates are matched
    /// against the previous render.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "Traffic — ");
            title.AddContent(3, "NetMon");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n\n");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "nm-page-head");
        builder.AddMarkupContent(7, "<h1>Traffic</h1>\n    ");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "nm-page-actions");

        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "type", "button");
        builder.AddAttribute(12, "class", "nm-btn nm-btn-sm");
        // Both export buttons are disabled while there are no aggregate rows; ExportAsync repeats
        // that check.
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExportAsync(false)));
        builder.AddAttribute(14, "disabled", _aggregates.Count == 0);
        builder.AddContent(15, "CSV");
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n        ");

        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "type", "button");
        builder.AddAttribute(19, "class", "nm-btn nm-btn-sm");
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExportAsync(true)));
        builder.AddAttribute(21, "disabled", _aggregates.Count == 0);
        builder.AddContent(22, "PDF");
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n        ");

        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "type", "button");
        builder.AddAttribute(26, "class", "nm-btn nm-btn-sm");
        // Refresh slides the window forward by recomputing FromUtc from the current time before
        // reloading, otherwise the start fixed at the last filter change would stay put while new
        // records arrive. The button is disabled while a load is running.
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _query.FromUtc = DateTime.UtcNow.AddHours(-_windowHours); return LoadAllAsync(); }));
        builder.AddAttribute(28, "disabled", Loading);
        builder.AddContent(29, "Refresh");
        builder.CloseElement();
        builder.AddMarkupContent(30, "\n        ");

        // Purging flow records reloads everything so the tiles and tables drop the removed data.
        builder.OpenComponent<PurgeRecords>(31);
        builder.AddComponentParameter(32, "Scope", PurgeScope.Flows);
        builder.AddComponentParameter(33, "Noun", "flow records");
        builder.AddComponentParameter(34, "OnPurged", EventCallback.Factory.Create(this, LoadAllAsync));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        // Shown above the toolbar whenever the last load reported an error.
        if (LoadError != null)
        {
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "nm-alert danger");
            builder.AddAttribute(37, "role", "alert");
            builder.AddContent(38, "The flow data could not be read: ");
            builder.AddContent(39, LoadError);
            builder.CloseElement();
        }

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "nm-toolbar");

        // The value 0 is reserved for Any exporter; each device option carries its numeric id,
        // which OnDeviceChangedAsync parses back.
        builder.OpenElement(42, "select");
        builder.AddAttribute(43, "class", "nm-input");
        builder.AddAttribute(44, "value", _deviceFilter);
        builder.AddAttribute(45, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnDeviceChangedAsync));
        builder.AddAttribute(46, "aria-label", "Exporter");
        builder.OpenElement(47, "option");
        builder.AddAttribute(48, "value", "0");
        builder.AddContent(49, "Any exporter");
        builder.CloseElement();
        foreach (var device in _devices)
        {
            builder.OpenElement(50, "option");
            builder.AddAttribute(51, "value", device.Id);
            builder.AddContent(52, device.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(53, "\n\n    ");

        // Option values are hours and must match the cases in Bucket and BucketLabel; the last two
        // both use one-hour buckets.
        builder.OpenElement(54, "select");
        builder.AddAttribute(55, "class", "nm-input");
        builder.AddAttribute(56, "value", _windowHours);
        builder.AddAttribute(57, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnWindowChangedAsync));
        builder.AddAttribute(58, "aria-label", "Time window");
        builder.OpenElement(59, "option");
        builder.AddAttribute(60, "value", "1");
        builder.AddContent(61, "Last hour");
        builder.CloseElement();
        builder.AddMarkupContent(62, "\n        ");
        builder.OpenElement(63, "option");
        builder.AddAttribute(64, "value", "6");
        builder.AddContent(65, "Last 6 hours");
        builder.CloseElement();
        builder.AddMarkupContent(66, "\n        ");
        builder.OpenElement(67, "option");
        builder.AddAttribute(68, "value", "24");
        builder.AddContent(69, "Last 24 hours");
        builder.CloseElement();
        builder.AddMarkupContent(70, "\n        ");
        builder.OpenElement(71, "option");
        builder.AddAttribute(72, "value", "168");
        builder.AddContent(73, "Last 7 days");
        builder.CloseElement();
        builder.AddMarkupContent(74, "\n        ");
        builder.OpenElement(75, "option");
        builder.AddAttribute(76, "value", "720");
        builder.AddContent(77, "Last 30 days");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(78, "\n\n    ");

        builder.OpenElement(79, "select");
        builder.AddAttribute(80, "class", "nm-input");
        builder.AddAttribute(81, "value", _groupField);
        builder.AddAttribute(82, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnGroupChangedAsync));
        builder.AddAttribute(83, "aria-label", "Group by");
        // One option per enum value, so a grouping added to the enum appears here and falls to the
        // default arms of GroupTitle and KeyColumnTitle until given its own.
        foreach (var group in Enum.GetValues<FlowGroupField>())
        {
            builder.OpenElement(84, "option");
            builder.AddAttribute(85, "value", group);
            builder.AddContent(86, GroupTitle(group));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(87, "\n\n    ");

        // Each filter input passes only its own value to ApplyAsync and nulls for the rest, which
        // ApplyAsync reads as leave unchanged.
        builder.OpenElement(88, "input");
        builder.AddAttribute(89, "class", "nm-input nm-num");
        builder.AddAttribute(90, "placeholder", "Source address");
        builder.AddAttribute(91, "value", _query.SourceIp);
        builder.AddAttribute(92, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ApplyAsync(e.Value?.ToString(), null, null)));
        builder.AddAttribute(93, "aria-label", "Source address");
        builder.CloseElement();
        builder.AddMarkupContent(94, "\n\n    ");

        builder.OpenElement(95, "input");
        builder.AddAttribute(96, "class", "nm-input nm-num");
        builder.AddAttribute(97, "placeholder", "Destination address");
        builder.AddAttribute(98, "value", _query.DestinationIp);
        builder.AddAttribute(99, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ApplyAsync(null, e.Value?.ToString(), null)));
        builder.AddAttribute(100, "aria-label", "Destination address");
        builder.CloseElement();
        builder.AddMarkupContent(101, "\n\n    ");

        // The min and max attributes only guide the browser; ApplyAsync still turns non-numeric or
        // non-positive text into no port filter.
        builder.OpenElement(102, "input");
        builder.AddAttribute(103, "class", "nm-input nm-num");
        builder.AddAttribute(104, "type", "number");
        builder.AddAttribute(105, "min", "0");
        builder.AddAttribute(106, "max", "65535");
        builder.AddAttribute(107, "placeholder", "Port");
        builder.AddAttribute(108, "value", _query.Port);
        builder.AddAttribute(109, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ApplyAsync(null, null, e.Value?.ToString())));
        builder.AddAttribute(110, "aria-label", "Port");
        builder.CloseElement();
        builder.AddMarkupContent(111, "\n\n    <span class=\"nm-spacer\"></span>\n    ");

        builder.OpenElement(112, "button");
        builder.AddAttribute(113, "type", "button");
        builder.AddAttribute(114, "class", "nm-btn nm-btn-sm");
        builder.AddAttribute(115, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetAsync));
        builder.AddContent(116, "Clear filters");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(117, "\n\n");

        // The loading block shows its loading state only while both the aggregates and the trend
        // are empty, so later reloads keep the previous content visible.
        builder.OpenComponent<LoadingBlock>(118);
        builder.AddComponentParameter(119, "Loading", Loading && _aggregates.Count == 0 && _trend.Count == 0);
        builder.AddComponentParameter(120, "Message", "Aggregating flow records");
        builder.AddAttribute(121, "ChildContent", (RenderFragment)BuildContent);
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the content inside LoadingBlock: four stat tiles, the throughput chart, the top-N
    /// card and the collapsible flow list, all read from fields set by LoadAllAsync.
    /// </summary>
    private void BuildContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(122, "div");
        builder.AddAttribute(123, "class", "nm-grid nm-grid-4");

        builder.OpenComponent<StatTile>(124);
        builder.AddComponentParameter(125, "Label", "Traffic");
        builder.AddComponentParameter(126, "Value", Formatting.FormatBytes(_totalBytes));
        builder.AddComponentParameter(127, "Sub", "In this window");
        builder.AddComponentParameter(128, "Status", "accent");
        builder.CloseComponent();
        builder.AddMarkupContent(129, "\n        ");

        builder.OpenComponent<StatTile>(130);
        builder.AddComponentParameter(131, "Label", "Flows");
        builder.AddComponentParameter(132, "Value", Invariant(_totalPackets));
        builder.AddComponentParameter(133, "Sub", "In this window");
        builder.AddComponentParameter(134, "Status", "accent");
        builder.CloseComponent();
        builder.AddMarkupContent(135, "\n        ");

        builder.OpenComponent<StatTile>(136);
        builder.AddComponentParameter(137, "Label", "Average rate");
        builder.AddComponentParameter(138, "Value", Formatting.FormatBits(_averageBitsPerSecond));
        builder.AddComponentParameter(139, "Sub", "Across the window");
        builder.AddComponentParameter(140, "Status", "accent");
        builder.CloseComponent();
        builder.AddMarkupContent(141, "\n        ");

        builder.OpenComponent<StatTile>(142);
        builder.AddComponentParameter(143, "Label", "Peak rate");
        builder.AddComponentParameter(144, "Value", Formatting.FormatBits(_peakBitsPerSecond));
        builder.AddComponentParameter(145, "Sub", "Busiest bucket");
        builder.AddComponentParameter(146, "Status", "warn");
        builder.CloseComponent();
        builder.CloseElement();

        // The chart card is left out when the trend has no buckets, so Sparkline never receives an
        // empty series.
        if (_trend.Count > 0)
        {
            builder.OpenElement(147, "div");
            builder.AddAttribute(148, "class", "nm-chart-card nm-mt");
            builder.OpenElement(149, "div");
            builder.AddAttribute(150, "class", "nm-chart-head");
            builder.AddMarkupContent(151, "<span class=\"nm-chart-title\">Throughput</span>\n                <span class=\"nm-spacer\"></span>\n                ");
            builder.OpenElement(152, "span");
            builder.AddAttribute(153, "class", "nm-small nm-muted");
            builder.AddContent(154, BucketLabel);
            builder.AddContent(155, " buckets");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(156, "\n            ");
            builder.OpenElement(157, "div");
            builder.AddAttribute(158, "class", "nm-chart-body");
            builder.OpenComponent<Sparkline>(159);
            builder.AddComponentParameter(160, "Points", _trendPoints);
            builder.AddComponentParameter(161, "Width", 1000);
            builder.AddComponentParameter(162, "Height", 140);
            builder.AddComponentParameter(163, "Fill", true);
            builder.AddComponentParameter(164, "Color", ChartPalette.Colors[0]);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(165, "div");
        builder.AddAttribute(166, "class", "nm-card nm-mt");
        builder.OpenElement(167, "div");
        builder.AddAttribute(168, "class", "nm-card-head");
        builder.OpenElement(169, "span");
        builder.AddContent(170, GroupTitle(_groupField));
        builder.CloseElement();
        builder.AddMarkupContent(171, "\n            <span class=\"nm-spacer\"></span>\n            ");
        builder.OpenElement(172, "span");
        builder.AddAttribute(173, "class", "nm-small nm-muted");
        builder.AddContent(174, "Top ");
        builder.AddContent(175, Invariant(TopCount));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(176, "\n        ");
        builder.OpenElement(177, "div");
        builder.AddAttribute(178, "class", "nm-card-body nm-flush");

        // The empty-state text takes its UDP port numbers from the constants, so changing a port
        // constant changes this text.
        if (_aggregates.Count == 0)
        {
            builder.OpenComponent<EmptyState>(179);
            builder.AddComponentParameter(180, "Title", "No flow records in this window");
            builder.AddComponentParameter(181, "Description",
                $"Point an exporter at this server on UDP {Invariant(NetFlowPort)} for NetFlow, {Invariant(IpfixPort)} for IPFIX or {Invariant(SFlowPort)} for sFlow, and enable it as a flow source on the device.");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(182, "div");
            builder.AddAttribute(183, "class", "nm-table-wrap");
            builder.OpenElement(184, "table");
            builder.AddAttribute(185, "class", "nm-table nm-table-compact");
            builder.OpenElement(186, "thead");
            builder.OpenElement(187, "tr");
            builder.OpenElement(188, "th");
            builder.AddContent(189, KeyColumnTitle);
            builder.CloseElement();
            // This extra header must stay in step with the extra cell added in the row loop below,
            // or the columns shift.
            if (_groupField == FlowGroupField.Conversation)
            {
                builder.AddMarkupContent(190, "<th>Destination</th>");
            }
            builder.AddMarkupContent(191, "<th class=\"nm-right\">Bytes</th>\n                                ");
            builder.AddMarkupContent(192, "<th class=\"nm-right\">Packets</th>\n                                ");
            builder.AddMarkupContent(193, "<th class=\"nm-right\">Flows</th>\n                                ");
            builder.AddMarkupContent(194, "<th>Share</th>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(195, "\n                        ");
            builder.OpenElement(196, "tbody");
            foreach (var aggregate in _aggregates)
            {
                builder.OpenElement(197, "tr");
                builder.OpenElement(198, "td");
                builder.AddAttribute(199, "class", "nm-num nm-truncate");
                builder.AddContent(200, aggregate.Key);
                builder.CloseElement();
                if (_groupField == FlowGroupField.Conversation)
                {
                    builder.OpenElement(201, "td");
                    builder.AddAttribute(202, "class", "nm-num nm-truncate");
                    builder.AddContent(203, aggregate.SecondaryKey);
                    builder.CloseElement();
                }
                builder.OpenElement(204, "td");
                builder.AddAttribute(205, "class", "nm-right nm-num nm-nowrap");
                builder.AddContent(206, Formatting.FormatBytes(aggregate.Bytes));
                builder.CloseElement();
                builder.AddMarkupContent(207, "\n                                    ");
                builder.OpenElement(208, "td");
                builder.AddAttribute(209, "class", "nm-right nm-num");
                builder.AddContent(210, Invariant(aggregate.Packets));
                builder.CloseElement();
                builder.AddMarkupContent(211, "\n                                    ");
                builder.OpenElement(212, "td");
                builder.AddAttribute(213, "class", "nm-right nm-num");
                builder.AddContent(214, Invariant(aggregate.Flows));
                builder.CloseElement();
                builder.AddMarkupContent(215, "\n                                    ");
                builder.OpenElement(216, "td");
                builder.OpenElement(217, "div");
                builder.AddAttribute(218, "class", "nm-meter-row");
                builder.OpenElement(219, "div");
                builder.AddAttribute(220, "class", "nm-meter");
                builder.OpenElement(221, "div");
                builder.AddAttribute(222, "class", "nm-meter-fill up");
                // The width comes from Percent, which clamps to 0–100 so the fill cannot overflow
                // the meter; the number beside it is formatted from the unclamped share.
                builder.AddAttribute(223, "style", "width:" + Percent(aggregate.Percent));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(224, "\n                                            ");
                builder.OpenElement(225, "span");
                builder.AddAttribute(226, "class", "nm-small nm-num");
                builder.AddContent(227, Formatting.Number(aggregate.Percent, 1));
                builder.AddContent(228, " %");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(229, "\n\n    ");

        builder.OpenElement(230, "div");
        builder.AddAttribute(231, "class", "nm-card nm-mt");
        builder.OpenElement(232, "div");
        builder.AddAttribute(233, "class", "nm-card-head");
        builder.AddMarkupContent(234, "<span>Individual flows</span>\n            <span class=\"nm-spacer\"></span>\n            ");
        builder.OpenElement(235, "button");
        builder.AddAttribute(236, "type", "button");
        builder.AddAttribute(237, "class", "nm-btn nm-btn-sm");
        builder.AddAttribute(238, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleFlowsAsync));
        builder.AddContent(239, _showFlows ? "Hide" : "Show");
        builder.CloseElement();
        builder.CloseElement();

        // The paged table is built only while the list is shown; paging and page size changes go
        // back through LoadAllAsync.
        if (_showFlows)
        {
            builder.OpenElement(240, "div");
            builder.AddAttribute(241, "class", "nm-card-body nm-flush");
            builder.OpenComponent<PagedTable<NetFlowRecord>>(242);
            // Until a search result exists, the table gets an empty array and a total of zero.
            builder.AddComponentParameter(243, "Items", _flows?.Items ?? Array.Empty<NetFlowRecord>());
            builder.AddComponentParameter(244, "Page", _query.Page);
            builder.AddComponentParameter(245, "PageSize", _query.PageSize);
            builder.AddComponentParameter(246, "OnPageSizeChanged", EventCallback.Factory.Create<int>(this, OnPageSizeChangedAsync));
            builder.AddComponentParameter(247, "TotalCount", _flows?.TotalCount ?? 0);
            builder.AddComponentParameter(248, "Compact", true);
            builder.AddComponentParameter(249, "Empty", "No flow records match these filters");
            builder.AddComponentParameter(250, "OnPageChanged", EventCallback.Factory.Create<int>(this, GoToPageAsync));
            builder.AddAttribute(251, "Header", (RenderFragment)(header =>
            {
                header.AddMarkupContent(252, "<th class=\"nm-right\">Start</th>\n                        ");
                header.AddMarkupContent(253, "<th>Source</th>\n                        ");
                header.AddMarkupContent(254, "<th>Destination</th>\n                        ");
                header.AddMarkupContent(255, "<th>Protocol</th>\n                        ");
                header.AddMarkupContent(256, "<th>Application</th>\n                        ");
                header.AddMarkupContent(257, "<th class=\"nm-right\">Bytes</th>\n                        ");
                header.AddMarkupContent(258, "<th class=\"nm-right\">Packets</th>\n                        ");
                header.AddMarkupContent(259, "<th class=\"nm-right\">Rate</th>");
            }));
            // Each row is rendered by the static BuildFlowRow, which needs no instance state.
            builder.AddAttribute(260, "Row", (RenderFragment<NetFlowRecord>)(flow => row => BuildFlowRow(row, flow)));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Renders one flow record as a row. The start time appears as HH:mm:ss with the full UTC value
    /// as a tooltip, and source and destination appear as address:port with their hostnames as
    /// tooltips. The protocol, application, bytes, packets and rate follow, in the same column
    /// order as the Header fragment in BuildContent.
    /// </summary>
    private static void BuildFlowRow(RenderTreeBuilder builder, NetFlowRecord flow)
    {
        builder.OpenElement(261, "tr");
        builder.OpenElement(262, "td");
        builder.AddAttribute(263, "class", "nm-right nm-nowrap nm-small nm-muted");
        builder.AddAttribute(264, "title", Formatting.FormatUtc(flow.FlowStartUtc));
        builder.AddContent(265, flow.FlowStartUtc.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
        builder.CloseElement();
        builder.AddMarkupContent(266, "\n                            ");
        builder.OpenElement(267, "td");
        builder.AddAttribute(268, "class", "nm-num nm-nowrap nm-truncate");
        builder.AddAttribute(269, "title", flow.SourceHostname);
        builder.AddContent(270, flow.SourceIp);
        builder.AddContent(271, ":");
        builder.AddContent(272, Invariant(flow.SourcePort));
        builder.CloseElement();
        builder.AddMarkupContent(273, "\n                            ");
        builder.OpenElement(274, "td");
        builder.AddAttribute(275, "class", "nm-num nm-nowrap nm-truncate");
        builder.AddAttribute(276, "title", flow.DestinationHostname);
        builder.AddContent(277, flow.DestinationIp);
        builder.AddContent(278, ":");
        builder.AddContent(279, Invariant(flow.DestinationPort));
        builder.CloseElement();
        builder.AddMarkupContent(280, "\n                            ");
        builder.OpenElement(281, "td");
        builder.AddAttribute(282, "class", "nm-small");
        builder.AddContent(283, IpProtocolName(flow.IpProtocol));
        builder.CloseElement();
        builder.AddMarkupContent(284, "\n                            ");
        builder.OpenElement(285, "td");
        builder.AddAttribute(286, "class", "nm-small nm-truncate");
        builder.AddContent(287, flow.ApplicationName);
        builder.CloseElement();
        builder.AddMarkupContent(288, "\n                            ");
        builder.OpenElement(289, "td");
        builder.AddAttribute(290, "class", "nm-right nm-num nm-nowrap");
        builder.AddContent(291, Formatting.FormatBytes(flow.Bytes));
        builder.CloseElement();
        builder.AddMarkupContent(292, "\n                            ");
        builder.OpenElement(293, "td");
        builder.AddAttribute(294, "class", "nm-right nm-num");
        builder.AddContent(295, Invariant(flow.Packets));
        builder.CloseElement();
        builder.AddMarkupContent(296, "\n                            ");
        builder.OpenElement(297, "td");
        builder.AddAttribute(298, "class", "nm-right nm-num nm-nowrap");
        builder.AddContent(299, Formatting.FormatBits(flow.BitsPerSecond));
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Subscribes before the first load so an instance switch during that load still triggers a
    /// reload, and scopes the query to the instance already selected.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Selection.Changed += OnSelectionChanged;
        _query.InstanceId = Selection.SelectedInstanceId;
        await LoadAllAsync();
    }

    /// <summary>
    /// Removing the handler stops the shared selection state from calling back into this page once
    /// it is disposed, since the subscription otherwise keeps a reference to it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Selection.Changed -= OnSelectionChanged;
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// The event handler returns void, so the reload is started and discarded rather than awaited.
    /// The page resets to 1 because the old page number may lie past the end of the new instance's
    /// results.
    /// </summary>
    private void OnSelectionChanged()
    {
        _query.InstanceId = Selection.SelectedInstanceId;
        _query.Page = 1;
        _ = LoadAllAsync();
    }

    /// <summary>
    /// Reloads every dataset for the current _query inside the base LoadAsync wrapper, which
    /// supplies the service provider and cancellation token. Devices come first so a stale device
    /// filter is dropped before the flow queries use it; then come aggregates, trend, derived
    /// figures, and the flow page last.
    /// </summary>
    private Task LoadAllAsync() => LoadAsync(async (services, ct) =>
    {
        var flows = services.GetRequiredService<IFlowRepository>();
        var devices = services.GetRequiredService<IDeviceRepository>();

        // The device list feeds the exporter filter.
        _devices = (await devices.SearchAsync(
            new DeviceQuery { InstanceId = Selection.SelectedInstanceId, PageSize = 1000, SortBy = "Name" },
            ct)).Items;

        // Switching the instance would otherwise leave the filter pointing at a
        // device id that never matches, and no flows at all would be returned.
        if (_deviceFilter != 0 && _devices.All(d => d.Id != _deviceFilter))
        {
            _deviceFilter = 0;
            _query.DeviceId = null;
        }

        // Conversations come from TopTalkersAsync, and every other grouping goes through
        // TopByFieldAsync with the chosen field; both receive TopCount as the row limit.
        _aggregates = _groupField == FlowGroupField.Conversation
            ? await flows.TopTalkersAsync(_query, TopCount, ct)
            : await flows.TopByFieldAsync(_query, _groupField, TopCount, ct);

        _trend = await flows.TrendAsync(_query, Bucket, ct);
        // Each point's rate uses the current Bucket width, so the series is in bits per second
        // rather than bytes per bucket.
        _trendPoints = _trend
            .Select(bucket => new MetricPoint(bucket.StartUtc, BitsPerSecond(bucket.Bytes, Bucket)))
            .ToArray();

        _totalBytes = _trend.Sum(b => b.Bytes);
        _totalPackets = _trend.Sum(b => b.Packets);
        // The window length comes from the query, with a missing end or start taken as now and a
        // floor of one second to avoid dividing by zero. Example: a 24 hour window is about 86400
        // seconds, so 1,080,000,000 bytes gives 8,640,000,000 bits / 86400 = 100,000 bits per
        // second.
        var seconds = Math.Max(1, ((_query.ToUtc ?? DateTime.UtcNow) - (_query.FromUtc ?? DateTime.UtcNow)).TotalSeconds);
        _averageBitsPerSecond = (_totalBytes * 8d) / seconds;
        // Peak is the fastest single bucket, and 0 when there are no buckets, since Max throws on
        // an empty sequence.
        _peakBitsPerSecond = _trendPoints.Count == 0 ? 0 : _trendPoints.Max(p => p.Value);

        if (_showFlows)
        {
            _flows = await flows.SearchAsync(_query, ct);
        }
    }, true);

    /// <summary>
    /// Converts a bucket's byte count to an average rate over the bucket width. Example: 90,000,000
    /// bytes in a fifteen-minute bucket is 720,000,000 bits / 900 s = 800,000 bits per second. A
    /// zero or negative width yields 0 instead of dividing by it.
    /// </summary>
    private static double BitsPerSecond(long bytes, TimeSpan bucket)
        => bucket.TotalSeconds <= 0 ? 0 : (bytes * 8d) / bucket.TotalSeconds;

    private Task OnDeviceChangedAsync(ChangeEventArgs args)
    {
        // Any value that is not an integer, like the Any exporter option's 0, leaves the device
        // filter cleared.
        _deviceFilter = int.TryParse(args.Value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0;
        _query.DeviceId = _deviceFilter == 0 ? null : _deviceFilter;
        _query.Page = 1;
        return LoadAllAsync();
    }

    private Task OnWindowChangedAsync(ChangeEventArgs args)
    {
        // A value that does not parse falls back to one hour. The window is anchored at the moment
        // of the change and left open-ended by clearing ToUtc.
        _windowHours = int.TryParse(args.Value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var hours) ? hours : 1;
        _query.FromUtc = DateTime.UtcNow.AddHours(-_windowHours);
        _query.ToUtc = null;
        _query.Page = 1;
        return LoadAllAsync();
    }

    private Task OnGroupChangedAsync(ChangeEventArgs args)
    {
        // An unrecognised value keeps the current grouping, but the page still reloads; the page
        // number is left as it is.
        if (Enum.TryParse(args.Value?.ToString(), out FlowGroupField field))
        {
            _groupField = field;
        }

        return LoadAllAsync();
    }

    /// <summary>
    /// Updates the text filters. A null argument leaves that filter untouched, blank text clears
    /// it, and other text is trimmed.
    /// </summary>
    private Task ApplyAsync(string? source = null, string? destination = null, string? port = null)
    {
        if (source is not null)
        {
            _query.SourceIp = string.IsNullOrWhiteSpace(source) ? null : source.Trim();
        }

        if (destination is not null)
        {
            _query.DestinationIp = string.IsNullOrWhiteSpace(destination) ? null : destination.Trim();
        }

        if (port is not null)
        {
            // Port text becomes a filter only when it parses as a positive integer: 443 filters on
            // 443, while 0, -5 or abc clear the port filter.
            _query.Port = int.TryParse(port, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) && parsed > 0
                ? parsed
                : null;
        }

        // Any filter change returns to the first page so the list is not left past the end of a
        // smaller result.
        _query.Page = 1;
        return LoadAllAsync();
    }

    /// <summary>
    /// Clears every query filter, including exporter address, protocol and interface, which have no
    /// toolbar inputs here, and restores the seven-day window. Grouping, page size and whether the
    /// flow list is shown are kept.
    /// </summary>
    private Task ResetAsync()
    {
        _deviceFilter = 0;
        _windowHours = DefaultWindowHours;
        _query.DeviceId = null;
        _query.ExporterIp = null;
        _query.SourceIp = null;
        _query.DestinationIp = null;
        _query.Port = null;
        _query.IpProtocol = null;
        _query.IfIndex = null;
        _query.FromUtc = DateTime.UtcNow.AddHours(-DefaultWindowHours);
        _query.ToUtc = null;
        _query.Page = 1;

        return LoadAllAsync();
    }

    /// <summary>
    /// Showing the list reloads everything because LoadAllAsync fetches flow records only while
    /// _showFlows is true; hiding needs no query.
    /// </summary>
    private Task ToggleFlowsAsync()
    {
        _showFlows = !_showFlows;
        return _showFlows ? LoadAllAsync() : Task.CompletedTask;
    }

    /// <summary>
    /// A new page size starts again at page 1 because the old page index referred to a different
    /// slicing.
    /// </summary>
    private Task OnPageSizeChangedAsync(int size)
    {
        _query.PageSize = size;
        _query.Page = 1;
        return LoadAllAsync();
    }

    /// <summary>
    /// Moving between pages keeps every filter; the aggregates and trend are fetched again too,
    /// since LoadAllAsync always loads them.
    /// </summary>
    private Task GoToPageAsync(int page)
    {
        _query.Page = page;
        return LoadAllAsync();
    }

    /// <summary>
    /// Exports the current top-N rows, not the individual flows, through LogExporter as PDF or CSV
    /// under the netmon-traffic name.
    /// </summary>
    private async Task ExportAsync(bool asPdf)
    {
        if (_aggregates.Count == 0)
        {
            return;
        }

        // Headers line up one to one with the row arrays below; the Detail column carries
        // SecondaryKey for every grouping.
        string[] headers =
        [
            GroupTitle(_groupField),
            "Detail",
            "Bytes",
            "Packets",
            "Flows",
            "Share %",
        ];

        // Raw numbers are written rather than formatted strings, with the share rounded to three
        // decimals, so 12.34567 becomes 12.346.
        var rows = _aggregates
            .Select(a => (object[])
            [
                a.Key,
                a.SecondaryKey,
                a.Bytes,
                a.Packets,
                a.Flows,
                Math.Round(a.Percent, 3),
            ])
            .ToList();

        if (asPdf)
        {
            // The PDF subtitle is built from the query range, the row count and the grouping
            // title.
            await LogExporter.DownloadPdfAsync(
                JS, Pdf, "netmon-traffic", "Traffic",
                LogExporter.RangeSubtitle(_query.FromUtc, _query.ToUtc, rows.Count, GroupTitle(_groupField)),
                headers, rows);
        }
        else
        {
            await LogExporter.DownloadCsvAsync(JS, "netmon-traffic", headers, rows);
        }
    }

    /// <summary>
    /// Titles for the grouping select and the table card; the default arm covers the last grouping
    /// and any value not listed.
    /// </summary>
    private static string GroupTitle(FlowGroupField field) => field switch
    {
        FlowGroupField.SourceIp => "Top sources",
        FlowGroupField.DestinationIp => "Top destinations",
        FlowGroupField.Conversation => "Top conversations",
        FlowGroupField.Protocol => "By protocol",
        FlowGroupField.Application => "By application",
        FlowGroupField.DestinationPort => "By destination port",
        FlowGroupField.SourceAsn => "By source AS",
        _ => "By destination AS",
    };

    /// <summary>
    /// Maps IP protocol numbers to short names for the flow list; a number without a case is shown
    /// as its decimal value, so 250 appears as 250.
    /// </summary>
    private static string IpProtocolName(int protocol) => protocol switch
    {
        1 => "ICMP",
        2 => "IGMP",
        6 => "TCP",
        17 => "UDP",
        41 => "IPv6",
        47 => "GRE",
        50 => "ESP",
        51 => "AH",
        58 => "ICMPv6",
        89 => "OSPF",
        103 => "PIM",
        112 => "VRRP",
        132 => "SCTP",
        _ => protocol.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Formats a share for a CSS width, clamped to 0–100 with at most one decimal and a dot
    /// separator in any locale: 37.46 gives 37.5% and 120 gives 100%.
    /// </summary>
    private static string Percent(double value)
        => Math.Clamp(value, 0, 100).ToString("0.#", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Both overloads format with the invariant culture so the output does not depend on the
    /// server's current culture.
    /// </summary>
    private static string Invariant(int value)
        => value.ToString(CultureInfo.InvariantCulture);

    private static string Invariant(long value)
        => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Supplies the interactive server render mode for the attribute applied at the top of the
    /// class by overriding the Mode property of RenderModeAttribute.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
