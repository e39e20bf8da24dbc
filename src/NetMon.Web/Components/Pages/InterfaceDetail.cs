/*
 * Renders a routed, server-interactive page for one network interface, chosen by the integer id in
 * the route. The page shows a status heading, four stat tiles, throughput and error sparklines
 * over a chosen time window, two detail cards and a settings modal. Whenever parameters are set,
 * LoadInterfaceAsync runs and then LoadSeriesAsync, and the series load needs the interface it
 * fills in. The editor binds to private copies of the interface's settings; SaveAsync writes them
 * onto a freshly read row, saves, records an audit entry and reloads. A new time range reloads
 * only the charts, while Refresh reloads both.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Web.Components.Charts;
using NetMon.Web.Components.Shared;
using System.Globalization;

namespace NetMon.Web.Components.Pages;

/// <summary>
/// Viewing needs the DeviceView policy; the Settings button is further gated by DeviceEdit inside
/// the rendered content.
/// </summary>
[Authorize(Policy = "DeviceView")]
[Route("/interfaces/{Id:int}")]
[InterfaceDetail.InteractiveServerRenderMode]
public class InterfaceDetail : NetMonPage
{
    /// <summary>
    /// Upper bound on rows requested per metric query, so every series and sparkline holds at most
    /// 400 points whatever the range length.
    /// </summary>
    private const int MaxPoints = 400;

    /// <summary>The Time Range control's choices.</summary>
    private static readonly RangeOption[] Ranges =
    {
        new(60, "Last hour"),
        new(360, "Last 6 hours"),
        new(1440, "Last 24 hours"),
        new(10080, "Last 7 days"),
        new(43200, "Last 30 days"),
    };

    /// <summary>
    /// All four chart fields start as empty arrays rather than null, so rendering can test Count
    /// and pass trends to tiles before any load finishes.
    /// </summary>
    private IReadOnlyList<Series> _throughput = Array.Empty<Series>();
    private IReadOnlyList<Series> _errors = Array.Empty<Series>();
    /// <summary>
    /// Per-direction points feeding the inbound and outbound tiles; they are assigned only when the
    /// matching series comes back with points.
    /// </summary>
    private IReadOnlyList<MetricPoint> _inTrend = Array.Empty<MetricPoint>();
    private IReadOnlyList<MetricPoint> _outTrend = Array.Empty<MetricPoint>();

    /// <summary>
    /// The interface on screen; null before loading or when the id matches no row, and every render
    /// and save path checks it first.
    /// </summary>
    private NetMon.Core.Domain.Entities.NetworkInterface? _interface;
    private Device? _device;
    /// <summary>
    /// Controls the modal's visibility; set by the Settings button and cleared by Cancel, the
    /// modal's close callback and a successful save.
    /// </summary>
    private bool _editorOpen;
    /// <summary>
    /// True while SaveAsync runs; it disables the save button and changes its caption to "Saving".
    /// </summary>
    private bool _saving;

    /// <summary>Override edits hold Mbit/s because that is how operators read port speed.</summary>
    private int? _speedOverrideMbps;
    /// <summary>
    /// Set by any edit of the speed field and cleared on each interface load; SaveAsync writes the
    /// speed override only when it is true.
    /// </summary>
    private bool _speedOverrideChanged;
    private bool _isMonitored;
    private bool _isUplink;
    private bool _alertsSuppressed;
    private string? _notes;

    /// <summary>
    /// Default of 360 minutes matches the "Last 6 hours" entry, so the select shows a listed choice
    /// before any change.
    /// </summary>
    private int _rangeMinutes = 360;

    /// <summary>The interface's id, taken from the route.</summary>
    [Parameter] public int Id { get; set; }

    /// <summary>
    /// Builds the page shell. The sequence numbers are fixed literals that the renderer uses to
    /// match elements between renders, and the modal's block from 295 stays apart from the
    /// content's and the editor's ranges.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, _interface?.DisplayName ?? "Interface");
            title.AddMarkupContent(3, " — ");
            title.AddContent(4, "NetMon");
        }));
        builder.CloseComponent();

        // A load error is shown above the content rather than instead of it, so a failure on
        // Refresh leaves the earlier data visible.
        if (LoadError is not null)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "nm-alert danger");
            builder.AddAttribute(7, "role", "alert");
            builder.AddContent(8, "This interface could not be loaded: ");
            builder.AddContent(9, LoadError);
            builder.CloseElement();
        }

        builder.OpenComponent<LoadingBlock>(10);
        // The loading flag is passed only while no interface is held, so a reload such as Refresh
        // keeps the current content on screen instead of swapping it for the loading message.
        builder.AddComponentParameter(11, "Loading", Loading && _interface is null);
        builder.AddComponentParameter(12, "Message", "Reading the interface");
        builder.AddAttribute(13, "ChildContent", (RenderFragment)BuildInterfaceContent);
        builder.CloseComponent();

        // The modal is always part of the tree and visibility comes from _editorOpen; BuildEditor
        // renders nothing while no interface is held.
        builder.OpenComponent<Modal>(295);
        builder.AddComponentParameter(296, "Visible", _editorOpen);
        builder.AddComponentParameter(297, "Title", "Interface settings");
        builder.AddComponentParameter(298, "OnClose", EventCallback.Factory.Create(this, () => _editorOpen = false));
        builder.AddAttribute(299, "ChildContent", (RenderFragment)BuildEditor);
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the body from the _interface snapshot: an empty state when there is none, otherwise
    /// the heading, tiles, range toolbar, charts and the two detail cards, in that order.
    /// </summary>
    private void BuildInterfaceContent(RenderTreeBuilder builder)
    {
        // The pattern copies _interface into a local, so the rest of the method works on one
        // non-null reference.
        if (_interface is not { } iface)
        {
            builder.OpenComponent<EmptyState>(14);
            builder.AddComponentParameter(15, "Title", "No such interface");
            builder.AddComponentParameter(16, "Description", "It may have been removed from the device since this link was made.");
            builder.AddAttribute(17, "Actions", (RenderFragment)(actions =>
                actions.AddMarkupContent(18, "<a class=\"nm-btn nm-btn-primary\" href=\"/interfaces\">Back to interfaces</a>")));
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "nm-page-head");
        builder.OpenElement(21, "h1");
        builder.OpenComponent<InterfaceStatusBadge>(22);
        builder.AddComponentParameter(23, "Oper", iface.OperStatus);
        builder.AddComponentParameter(24, "Admin", iface.AdminStatus);
        builder.AddComponentParameter(25, "DotOnly", true);
        builder.CloseComponent();
        builder.AddMarkupContent(26, " ");
        builder.AddContent(27, iface.DisplayName);
        builder.CloseElement();
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "nm-page-actions");
        builder.OpenComponent<DeviceLink>(31);
        builder.AddComponentParameter(32, "DeviceId", iface.DeviceId);
        builder.AddComponentParameter(33, "Name", _device?.Name);
        builder.AddComponentParameter(34, "ShowStatus", true);
        builder.AddComponentParameter(35, "Status", _device?.Status);
        builder.CloseComponent();
        builder.AddMarkupContent(36, " ");
        // AuthorizeView renders the button only for users who meet DeviceEdit; others see the
        // device link alone.
        builder.OpenComponent<AuthorizeView>(37);
        builder.AddComponentParameter(38, "Policy", "DeviceEdit");
        builder.AddAttribute(39, "ChildContent", (RenderFragment<AuthenticationState>)(context => button =>
        {
            button.OpenElement(40, "button");
            button.AddAttribute(41, "type", "button");
            button.AddAttribute(42, "class", "nm-btn nm-btn-sm");
            button.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _editorOpen = true));
            button.AddContent(44, "Settings");
            button.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        // A missing rate or utilisation reads "—", and a tile without a utilisation has no status.
        var inUtilisation = iface.InUtilizationPercent;
        var outUtilisation = iface.OutUtilizationPercent;
        var totalErrors = iface.TotalInErrors + iface.TotalOutErrors;
        var totalDiscards = iface.TotalInDiscards + iface.TotalOutDiscards;

        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "nm-grid nm-grid-4");

        builder.OpenComponent<StatTile>(47);
        builder.AddComponentParameter(48, "Label", "Inbound");
        builder.AddComponentParameter(49, "Value", iface.InBitsPerSecond is double inBits ? Formatting.FormatBits(inBits) : Formatting.NoValue);
        builder.AddComponentParameter(50, "Sub", inUtilisation is double inPercent ? Formatting.Number(inPercent, 1) + " % of the link" : Formatting.NoValue);
        builder.AddComponentParameter(51, "Trend", _inTrend);
        // Status comes from UtilisationClass only when a utilisation is known; for example 82.4 %
        // gives "warn".
        builder.AddComponentParameter(52, "Status", inUtilisation is double ? UtilisationClass(inUtilisation.Value) : null);
        builder.CloseComponent();

        builder.OpenComponent<StatTile>(54);
        builder.AddComponentParameter(55, "Label", "Outbound");
        builder.AddComponentParameter(56, "Value", iface.OutBitsPerSecond is double outBits ? Formatting.FormatBits(outBits) : Formatting.NoValue);
        builder.AddComponentParameter(57, "Sub", outUtilisation is double outPercent ? Formatting.Number(outPercent, 1) + " % of the link" : Formatting.NoValue);
        builder.AddComponentParameter(58, "Trend", _outTrend);
        builder.AddComponentParameter(59, "Status", outUtilisation is double ? UtilisationClass(outUtilisation.Value) : null);
        builder.CloseComponent();

        builder.OpenComponent<StatTile>(61);
        builder.AddComponentParameter(62, "Label", "Errors");
        builder.AddComponentParameter(63, "Value", Invariant(totalErrors));
        // Missing rates count as zero through GetValueOrDefault, so an in-rate of 0.5 with no
        // out-rate gives 0.5 formatted to two decimals rather than no value.
        builder.AddComponentParameter(64, "Sub",
            Formatting.Number(iface.InErrorRate.GetValueOrDefault() + iface.OutErrorRate.GetValueOrDefault(), 2) + " per second now");
        // Any non-zero lifetime error total marks the tile "warn"; only a total of exactly zero
        // shows "up".
        builder.AddComponentParameter(65, "Status", totalErrors > 0 ? "warn" : "up");
        builder.CloseComponent();

        builder.OpenComponent<StatTile>(67);
        builder.AddComponentParameter(68, "Label", "Discards");
        builder.AddComponentParameter(69, "Value", Invariant(totalDiscards));
        builder.AddComponentParameter(70, "Sub", "Since counters were first read");
        builder.AddComponentParameter(71, "Status", totalDiscards > 0 ? "warn" : "up");
        builder.CloseComponent();

        builder.CloseElement();

        builder.OpenElement(72, "div");
        builder.AddAttribute(73, "class", "nm-toolbar nm-mt");
        builder.AddMarkupContent(74, "<label class=\"nm-label nm-nowrap\" for=\"interface-range\">Time range</label> ");
        builder.OpenElement(75, "select");
        builder.AddAttribute(76, "id", "interface-range");
        builder.AddAttribute(77, "class", "nm-input");
        // The select is not two-way bound: its value is written from _rangeMinutes, and
        // _rangeMinutes changes only through OnRangeChangedAsync.
        builder.AddAttribute(78, "value", _rangeMinutes);
        builder.AddAttribute(79, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnRangeChangedAsync));
        // Each option's value is the range length in minutes, which OnRangeChangedAsync parses
        // back from the change event.
        foreach (var range in Ranges)
        {
            builder.OpenElement(80, "option");
            builder.AddAttribute(81, "value", range.Minutes);
            builder.AddContent(82, range.Title);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(83, " <span class=\"nm-spacer\"></span> ");
        builder.OpenElement(84, "button");
        builder.AddAttribute(85, "type", "button");
        builder.AddAttribute(86, "class", "nm-btn nm-btn-sm");
        // Refresh reloads the interface as well as the charts and trends, so the tiles and detail
        // cards move with them.
        builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => { await LoadInterfaceAsync(); await LoadSeriesAsync(); }));
        builder.AddContent(88, "Refresh");
        builder.CloseElement();
        builder.CloseElement();

        // Both lists are empty when every metric query returned no rows for the window; one empty
        // list alone only drops its own chart card.
        if (_throughput.Count == 0 && _errors.Count == 0)
        {
            builder.OpenComponent<EmptyState>(89);
            builder.AddComponentParameter(90, "Title", "No samples in this range");
            builder.AddComponentParameter(91, "Description", "Interface counters need at least two consecutive polls before a rate can be worked out.");
            builder.CloseComponent();
        }
        else
        {
            if (_throughput.Count > 0)
            {
                builder.OpenElement(92, "div");
                builder.AddAttribute(93, "class", "nm-chart-card nm-mb");
                builder.OpenElement(94, "div");
                builder.AddAttribute(95, "class", "nm-chart-head");
                builder.AddMarkupContent(96, "<span class=\"nm-chart-title\">Throughput</span> <span class=\"nm-spacer\"></span> ");
                builder.OpenElement(97, "span");
                builder.AddAttribute(98, "class", "nm-legend");
                // The legend and the chart body loop over the same list, so swatch colours and
                // sparkline colours match series for series.
                foreach (var series in _throughput)
                {
                    builder.OpenElement(99, "span");
                    builder.AddAttribute(100, "class", "nm-legend-item");
                    builder.OpenElement(101, "span");
                    builder.AddAttribute(102, "class", "nm-legend-swatch");
                    builder.AddAttribute(103, "style", "background:" + series.Color);
                    builder.CloseElement();
                    builder.AddMarkupContent(104, " ");
                    builder.OpenElement(105, "span");
                    builder.AddContent(106, series.Title);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(108, "div");
                builder.AddAttribute(109, "class", "nm-chart-body");
                foreach (var series in _throughput)
                {
                    builder.OpenElement(110, "div");
                    builder.AddAttribute(111, "class", "nm-meter-row nm-mb-sm");
                    builder.OpenElement(112, "span");
                    builder.AddAttribute(113, "class", "nm-small nm-muted");
                    builder.AddAttribute(114, "style", "min-width:5rem");
                    builder.AddContent(115, series.Title);
                    builder.CloseElement();
                    builder.AddMarkupContent(116, " ");
                    builder.OpenComponent<Sparkline>(117);
                    builder.AddComponentParameter(118, "Points", series.Points);
                    builder.AddComponentParameter(119, "Width", 900);
                    builder.AddComponentParameter(120, "Height", 90);
                    builder.AddComponentParameter(121, "Fill", true);
                    builder.AddComponentParameter(122, "Color", series.Color);
                    builder.CloseComponent();
                    builder.AddMarkupContent(123, " ");
                    builder.OpenElement(124, "span");
                    builder.AddAttribute(125, "class", "nm-small nm-num nm-nowrap");
                    builder.AddContent(126, "peak ");
                    // Throughput peaks are bit rates and go through FormatBits, whereas the error
                    // card's peaks are plain rates shown to two decimals.
                    builder.AddContent(127, Formatting.FormatBits(series.Maximum));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            if (_errors.Count > 0)
            {
                builder.OpenElement(128, "div");
                builder.AddAttribute(129, "class", "nm-chart-card nm-mb");
                builder.AddMarkupContent(130, "<div class=\"nm-chart-head\"><span class=\"nm-chart-title\">Errors and discards</span></div> ");
                builder.OpenElement(131, "div");
                builder.AddAttribute(132, "class", "nm-chart-body");
                foreach (var series in _errors)
                {
                    builder.OpenElement(133, "div");
                    builder.AddAttribute(134, "class", "nm-meter-row nm-mb-sm");
                    builder.OpenElement(135, "span");
                    builder.AddAttribute(136, "class", "nm-small nm-muted");
                    builder.AddAttribute(137, "style", "min-width:7rem");
                    builder.AddContent(138, series.Title);
                    builder.CloseElement();
                    builder.AddMarkupContent(139, " ");
                    builder.OpenComponent<Sparkline>(140);
                    builder.AddComponentParameter(141, "Points", series.Points);
                    builder.AddComponentParameter(142, "Width", 900);
                    builder.AddComponentParameter(143, "Height", 70);
                    builder.AddComponentParameter(144, "Color", series.Color);
                    builder.CloseComponent();
                    builder.AddMarkupContent(145, " ");
                    builder.OpenElement(146, "span");
                    builder.AddAttribute(147, "class", "nm-small nm-num nm-nowrap");
                    builder.AddContent(148, "peak ");
                    builder.AddContent(149, Formatting.Number(series.Maximum, 2));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.OpenElement(150, "div");
        builder.AddAttribute(151, "class", "nm-grid nm-grid-2 nm-mt");

        builder.OpenElement(152, "div");
        builder.AddAttribute(153, "class", "nm-card");
        builder.AddMarkupContent(154, "<div class=\"nm-card-head\"><span>Interface</span></div> ");
        builder.OpenElement(155, "div");
        builder.AddAttribute(156, "class", "nm-card-body");
        builder.OpenElement(157, "dl");
        builder.AddAttribute(158, "class", "nm-dl");

        builder.AddMarkupContent(159, "<dt>ifIndex</dt> ");
        builder.OpenElement(160, "dd");
        builder.AddAttribute(161, "class", "nm-num");
        builder.AddContent(162, Invariant(iface.IfIndex));
        builder.CloseElement();

        builder.AddMarkupContent(164, "<dt>Name</dt> ");
        builder.OpenElement(165, "dd");
        builder.AddContent(166, iface.Name);
        builder.CloseElement();

        // Optional rows such as Alias, Description, MTU, MAC, Address, VLAN and Trunk VLANs are
        // left out entirely when their value is null or blank, instead of showing an empty cell.
        if (!string.IsNullOrWhiteSpace(iface.Alias))
        {
            builder.AddMarkupContent(167, "<dt>Alias</dt> ");
            builder.OpenElement(168, "dd");
            builder.AddContent(169, iface.Alias);
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(iface.Description))
        {
            builder.AddMarkupContent(170, "<dt>Description</dt> ");
            builder.OpenElement(171, "dd");
            builder.AddAttribute(172, "class", "nm-muted");
            builder.AddContent(173, iface.Description);
            builder.CloseElement();
        }

        builder.AddMarkupContent(174, "<dt>Type</dt> ");
        builder.OpenElement(175, "dd");
        builder.AddContent(176, iface.Type);
        builder.AddContent(177, " ");
        builder.OpenElement(178, "span");
        builder.AddAttribute(179, "class", "nm-muted nm-small");
        builder.AddContent(180, "(ifType ");
        builder.AddContent(181, Invariant(iface.TypeCode));
        builder.AddContent(182, ")");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(184, "<dt>Speed</dt> ");
        builder.OpenElement(185, "dd");
        // The shown speed is the effective one; when an override exists, the chip's tooltip gives
        // the device-reported figure so both stay visible.
        builder.AddContent(186, Formatting.FormatBits(iface.EffectiveSpeedBps));
        if (iface.SpeedOverrideBps.HasValue)
        {
            builder.OpenElement(187, "span");
            builder.AddAttribute(188, "class", "nm-chip");
            builder.AddAttribute(189, "title", "The device reports " + Formatting.FormatBits(iface.SpeedBps));
            builder.AddContent(190, "Overridden");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(192, "<dt>Duplex</dt> ");
        builder.OpenElement(193, "dd");
        builder.AddContent(194, iface.Duplex);
        builder.CloseElement();

        if (iface.Mtu is int mtu)
        {
            builder.AddMarkupContent(195, "<dt>MTU</dt> ");
            builder.OpenElement(196, "dd");
            builder.AddAttribute(197, "class", "nm-num");
            builder.AddContent(198, Invariant(mtu));
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(iface.PhysicalAddress))
        {
            builder.AddMarkupContent(199, "<dt>MAC</dt> ");
            builder.OpenElement(200, "dd");
            builder.AddAttribute(201, "class", "nm-num");
            builder.AddContent(202, iface.PhysicalAddress);
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(iface.IpAddress))
        {
            builder.AddMarkupContent(203, "<dt>Address</dt> ");
            builder.OpenElement(204, "dd");
            builder.AddAttribute(205, "class", "nm-num");
            builder.AddContent(206, iface.IpAddress);
            builder.AddContent(207, " ");
            // The mask is appended after the address even when it is null or empty; only the
            // address decides whether the row appears.
            builder.AddContent(208, iface.SubnetMask);
            builder.CloseElement();
        }

        if (iface.VlanId is int vlan)
        {
            builder.AddMarkupContent(209, "<dt>VLAN</dt> ");
            builder.OpenElement(210, "dd");
            builder.AddAttribute(211, "class", "nm-num");
            builder.AddContent(212, Invariant(vlan));
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(iface.TrunkVlans))
        {
            builder.AddMarkupContent(213, "<dt>Trunk VLANs</dt> ");
            builder.OpenElement(214, "dd");
            builder.AddAttribute(215, "class", "nm-small nm-muted");
            builder.AddContent(216, iface.TrunkVlans);
            builder.CloseElement();
        }

        // An enum left at its default value hides the PoE row, so an interface with no PoE data
        // gets no entry.
        if (iface.PoeStatus != default)
        {
            builder.AddMarkupContent(217, "<dt>PoE</dt> ");
            builder.OpenElement(218, "dd");
            builder.AddContent(219, iface.PoeStatus);
            if (iface.PoePowerWatts is double watts)
            {
                builder.OpenElement(220, "span");
                builder.AddAttribute(221, "class", "nm-muted");
                builder.AddMarkupContent(222, " — ");
                builder.AddContent(223, Formatting.Number(watts, 1));
                builder.AddContent(224, " W");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(226, "div");
        builder.AddAttribute(227, "class", "nm-card");
        builder.AddMarkupContent(228, "<div class=\"nm-card-head\"><span>Counters</span></div> ");
        builder.OpenElement(229, "div");
        builder.AddAttribute(230, "class", "nm-card-body");
        builder.OpenElement(231, "dl");
        builder.AddAttribute(232, "class", "nm-dl");

        builder.AddMarkupContent(233, "<dt>Counter width</dt> ");
        builder.OpenElement(234, "dd");
        builder.AddContent(235, iface.UsingHighCapacityCounters ? "64-bit (ifXTable)" : "32-bit (ifTable)");
        // A 32-bit octet counter holds 2^32 bytes, about 34.4 Gbit, so at 100 Mbit/s it wraps
        // after roughly 344 seconds; the chip flags this for speeds at or above that threshold
        // when 64-bit counters are not in use.
        if (!iface.UsingHighCapacityCounters && iface.EffectiveSpeedBps >= 100_000_000L)
        {
            builder.AddMarkupContent(236, "<span class=\"nm-chip\" title=\"A 32-bit counter wraps in minutes at this speed\">May wrap</span>");
        }
        builder.CloseElement();

        builder.AddMarkupContent(238, "<dt>Last counter read</dt> ");
        builder.OpenElement(239, "dd");
        builder.AddAttribute(240, "title", Formatting.FormatUtc(iface.LastCounterUtc));
        builder.AddContent(241, Formatting.FormatRelative(iface.LastCounterUtc));
        builder.CloseElement();

        builder.AddMarkupContent(243, "<dt>Total in / out</dt> ");
        builder.OpenElement(244, "dd");
        builder.AddAttribute(245, "class", "nm-num");
        builder.AddContent(246, Formatting.FormatBytes(iface.TotalInOctets));
        builder.AddContent(247, " / ");
        builder.AddContent(248, Formatting.FormatBytes(iface.TotalOutOctets));
        builder.CloseElement();

        builder.AddMarkupContent(250, "<dt>Errors in / out</dt> ");
        builder.OpenElement(251, "dd");
        builder.AddAttribute(252, "class", "nm-num");
        builder.AddContent(253, Invariant(iface.TotalInErrors));
        builder.AddContent(254, " / ");
        builder.AddContent(255, Invariant(iface.TotalOutErrors));
        builder.CloseElement();

        builder.AddMarkupContent(257, "<dt>Discards in / out</dt> ");
        builder.OpenElement(258, "dd");
        builder.AddAttribute(259, "class", "nm-num");
        builder.AddContent(260, Invariant(iface.TotalInDiscards));
        builder.AddContent(261, " / ");
        builder.AddContent(262, Invariant(iface.TotalOutDiscards));
        builder.CloseElement();

        builder.AddMarkupContent(264, "<dt>CRC errors</dt> ");
        builder.OpenElement(265, "dd");
        builder.AddAttribute(266, "class", "nm-num");
        builder.AddContent(267, Invariant(iface.TotalCrcErrors));
        builder.CloseElement();

        builder.AddMarkupContent(269, "<dt>State changed</dt> ");
        builder.OpenElement(270, "dd");
        builder.AddAttribute(271, "title", Formatting.FormatUtc(iface.StatusChangedUtc));
        builder.AddContent(272, Formatting.FormatRelative(iface.StatusChangedUtc));
        // The earlier state is shown only when it differs from the enum default, which stands for
        // none recorded.
        if (iface.PreviousOperStatus != default)
        {
            builder.OpenElement(273, "span");
            builder.AddAttribute(274, "class", "nm-muted nm-small");
            builder.AddContent(275, " (was ");
            builder.AddContent(276, iface.PreviousOperStatus);
            builder.AddContent(277, ")");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(279, "<dt>First seen</dt> ");
        builder.OpenElement(280, "dd");
        builder.AddAttribute(281, "title", Formatting.FormatUtc(iface.FirstSeenUtc));
        builder.AddContent(282, Formatting.FormatRelative(iface.FirstSeenUtc));
        builder.CloseElement();

        builder.AddMarkupContent(284, "<dt>Monitored</dt> ");
        builder.OpenElement(285, "dd");
        builder.AddContent(286, iface.IsMonitored ? "Yes" : "No");
        builder.CloseElement();

        builder.AddMarkupContent(288, "<dt>Alerts</dt> ");
        builder.OpenElement(289, "dd");
        builder.AddContent(290, iface.AreAlertsSuppressed ? "Suppressed" : "Enabled");
        builder.CloseElement();

        builder.CloseElement();

        // Notes go after the definition list but inside the counters card body, and only when they
        // are not blank.
        if (!string.IsNullOrWhiteSpace(iface.Notes))
        {
            builder.OpenElement(291, "p");
            builder.AddAttribute(292, "class", "nm-mt");
            builder.AddContent(293, iface.Notes);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the modal body from the private editor fields rather than from _interface, so edits
    /// stay local until SaveAsync writes them.
    /// </summary>
    private void BuildEditor(RenderTreeBuilder builder)
    {
        if (_interface is not { } iface) return;

        builder.OpenElement(300, "div");
        builder.AddAttribute(301, "class", "nm-field");
        builder.AddMarkupContent(302, "<label class=\"nm-label\" for=\"interface-speed\">Speed override <span class=\"nm-muted\">(Mbit/s, blank to trust the device)</span></label> ");
        builder.OpenElement(303, "input");
        builder.AddAttribute(304, "id", "interface-speed");
        builder.AddAttribute(305, "class", "nm-input");
        builder.AddAttribute(306, "type", "number");
        builder.AddAttribute(307, "min", "0");
        builder.AddAttribute(308, "step", "1");
        // The number input binds through BindConverter with the invariant culture in both
        // directions, so the value's text form does not depend on the server culture.
        builder.AddAttribute(309, "value", BindConverter.FormatValue(_speedOverrideMbps, CultureInfo.InvariantCulture));
        // Any change, including clearing the field to null, marks the speed as edited; that is how
        // SaveAsync tells a cleared field from one never touched.
        builder.AddAttribute(310, "onchange", EventCallback.Factory.CreateBinder(this, (int? value) => { _speedOverrideMbps = value; _speedOverrideChanged = true; }, _speedOverrideMbps, CultureInfo.InvariantCulture));
        // Marks "value" as the attribute the binder updates, so the renderer keeps the element's
        // current value in step with the bound field.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(312, "p");
        builder.AddAttribute(313, "class", "nm-hint");
        builder.AddMarkupContent(314, "The device reports ");
        builder.AddContent(315, Formatting.FormatBits(iface.SpeedBps));
        builder.AddMarkupContent(316, ". Override it when a virtual or aggregated port misreports its speed, otherwise every utilisation figure derived from it will be wrong.");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(317, "div");
        builder.AddAttribute(318, "class", "nm-field");

        builder.OpenElement(319, "label");
        builder.AddAttribute(320, "class", "nm-check");
        builder.OpenElement(321, "input");
        builder.AddAttribute(322, "type", "checkbox");
        builder.AddAttribute(323, "checked", BindConverter.FormatValue(_isMonitored));
        builder.AddAttribute(324, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _isMonitored = value, _isMonitored));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(326, " <span>Collect statistics for this interface</span>");
        builder.CloseElement();

        builder.OpenElement(328, "label");
        builder.AddAttribute(329, "class", "nm-check");
        builder.OpenElement(330, "input");
        builder.AddAttribute(331, "type", "checkbox");
        builder.AddAttribute(332, "checked", BindConverter.FormatValue(_isUplink));
        builder.AddAttribute(333, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _isUplink = value, _isUplink));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(335, " <span>Treat as an uplink</span>");
        builder.CloseElement();

        builder.OpenElement(337, "label");
        builder.AddAttribute(338, "class", "nm-check");
        builder.OpenElement(339, "input");
        builder.AddAttribute(340, "type", "checkbox");
        builder.AddAttribute(341, "checked", BindConverter.FormatValue(_alertsSuppressed));
        builder.AddAttribute(342, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _alertsSuppressed = value, _alertsSuppressed));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(344, " <span>Suppress alerts on this interface</span>");
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(345, "div");
        builder.AddAttribute(346, "class", "nm-field");
        builder.AddMarkupContent(347, "<label class=\"nm-label\" for=\"interface-notes\">Notes</label> ");
        builder.OpenElement(348, "textarea");
        builder.AddAttribute(349, "id", "interface-notes");
        builder.AddAttribute(350, "class", "nm-textarea");
        builder.AddAttribute(351, "rows", "3");
        builder.AddAttribute(352, "value", BindConverter.FormatValue(_notes));
        builder.AddAttribute(353, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => _notes = value, _notes));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(354, "div");
        builder.AddAttribute(355, "class", "nm-modal-foot");
        builder.AddMarkupContent(356, "<span class=\"nm-spacer\"></span> ");
        builder.OpenElement(357, "button");
        builder.AddAttribute(358, "type", "button");
        builder.AddAttribute(359, "class", "nm-btn");
        // Cancel only closes the modal; edited field values stay in place until the next interface
        // load copies the stored ones back.
        builder.AddAttribute(360, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _editorOpen = false));
        builder.AddContent(361, "Cancel");
        builder.CloseElement();
        builder.AddMarkupContent(362, " ");
        builder.OpenElement(363, "button");
        builder.AddAttribute(364, "type", "button");
        builder.AddAttribute(365, "class", "nm-btn nm-btn-primary");
        builder.AddAttribute(366, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        // Disabling during a save stops a second click from starting an overlapping SaveAsync.
        builder.AddAttribute(367, "disabled", _saving);
        builder.AddContent(368, _saving ? "Saving" : "Save settings");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs on first load and again whenever the route id changes. The interface must load first,
    /// because LoadSeriesAsync returns early while _interface is null.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await LoadInterfaceAsync();
        await LoadSeriesAsync();
    }

    /// <summary>
    /// Reads the interface by route id and then its device, and copies the editable settings into
    /// the editor fields so each load resets them to the stored values.
    /// </summary>
    private Task LoadInterfaceAsync() => LoadAsync(async (services, ct) =>
    {
        var interfaces = services.GetRequiredService<IInterfaceRepository>();
        var devices = services.GetRequiredService<IDeviceRepository>();

        _interface = await interfaces.GetByIdAsync(Id, ct);
        // With no matching row the method stops here, leaving _interface null so the body shows
        // its empty state and the series load does nothing.
        if (_interface is null) return;

        _device = await devices.GetByIdAsync(_interface.DeviceId, ct);

        // Both figures flow in together so the editor never shows a stale bandwidth or a
        // checkbox state from the interface that was on screen a moment before.
        _speedOverrideMbps = _interface.SpeedOverrideBps is long bps
            ? (int)(bps / 1_000_000)
            : null;
        // The load resets the edit flag, so a save straight after it keeps the stored override.
        _speedOverrideChanged = false;
        _isMonitored = _interface.IsMonitored;
        _isUplink = _interface.IsUplink;
        _alertsSuppressed = _interface.AreAlertsSuppressed;
        _notes = _interface.Notes;
    }, true);

    /// <summary>
    /// Loads the throughput and error series. Kept separate from the interface itself so a
    /// changed Time Range reloads charts without refetching the interface.
    /// </summary>
    private Task LoadSeriesAsync() => LoadAsync(async (services, ct) =>
    {
        // Depends on _interface from LoadInterfaceAsync for the device and interface ids; with
        // none held, the chart fields are left as they are.
        if (_interface is null) return;

        var metrics = services.GetRequiredService<IMetricRepository>();
        var to = DateTime.UtcNow;
        // The window ends at the current UTC time and reaches back by the selected range; with 360
        // it spans the last six hours.
        var from = to.AddMinutes(-_rangeMinutes);

        var throughput = new List<Series>();
        var errors = new List<Series>();

        // Each metric becomes a series only when it has points; inbound and outbound use palette
        // entries 0 and 1, and the error series use 3 and 4.
        if (await Load(MetricKind.IfInBitsPerSecond, "Inbound", ChartPalette.Colors[0]) is {} inbound)
        {
            throughput.Add(inbound);
            _inTrend = inbound.Points;
        }
        if (await Load(MetricKind.IfOutBitsPerSecond, "Outbound", ChartPalette.Colors[1]) is {} outbound)
        {
            throughput.Add(outbound);
            _outTrend = outbound.Points;
        }
        if (await Load(MetricKind.IfInErrorRate, "Errors in", ChartPalette.Colors[3]) is {} errorsIn)
            errors.Add(errorsIn);
        if (await Load(MetricKind.IfOutErrorRate, "Errors out", ChartPalette.Colors[4]) is {} errorsOut)
            errors.Add(errorsOut);

        // The new lists replace the old ones only after all four queries finish, so the charts
        // never show a partly filled set.
        _throughput = throughput;
        _errors = errors;

        async Task<Series?> Load(MetricKind kind, string title, string colour)
        {
            // Each metric is scoped to the device and filtered to this interface through
            // interfaceId, over [from, to] with at most MaxPoints rows.
            var points = await metrics.QueryAsync(
                _interface.DeviceId,
                kind,
                from,
                to,
                interfaceId: _interface.Id,
                maxPoints: MaxPoints,
                ct: ct);

            // Returning null on an empty result lets callers drop the series; it also keeps Max
            // off an empty sequence, where it would throw for doubles.
            return points.Count == 0
                ? null
                : new Series(title, colour, points, points.Max(p => p.Value));
        }
    }, false);

    /// <summary>
    /// Reads the chosen option's value with the invariant culture; text that does not parse leaves
    /// the range unchanged and skips the reload.
    /// </summary>
    private async Task OnRangeChangedAsync(ChangeEventArgs args)
    {
        if (int.TryParse(args.Value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes))
        {
            _rangeMinutes = minutes;
            await LoadSeriesAsync();
        }
    }

    /// <summary>
    /// Writes the editor fields onto a freshly read row rather than onto _interface, saves through
    /// the unit of work, records an audit entry, then reloads the page's copy. The result is false
    /// when the row has gone.
    /// </summary>
    private async Task SaveAsync()
    {
        if (_interface is null) return;

        // The flag is cleared in the finally block, so the save button comes back after success, a
        // missing row or an exception.
        _saving = true;
        try
        {
            var found = await InScopeAsync(async (services, ct) =>
            {
                var interfaces = services.GetRequiredService<IInterfaceRepository>();
                var unitOfWork = services.GetRequiredService<IUnitOfWork>();

                var row = await interfaces.GetByIdAsync(Id, ct);
                if (row is null) return false;

                // An untouched field keeps the stored override, which whole Mbit/s cannot always
                // hold. An edit is Mbit/s onto bits per second; blank or zero removes the override.
                if (_speedOverrideChanged)
                    row.SpeedOverrideBps = _speedOverrideMbps is { } mbps and > 0
                        ? (long)mbps * 1_000_000
                        : null;
                row.IsMonitored = _isMonitored;
                row.IsUplink = _isUplink;
                row.AreAlertsSuppressed = _alertsSuppressed;
                // Blank or whitespace-only notes are stored as null instead of an empty string.
                row.Notes = string.IsNullOrWhiteSpace(_notes) ? null : _notes;
                row.UpdatedUtc = DateTime.UtcNow;

                interfaces.Update(row);
                await unitOfWork.SaveChangesAsync(ct);
                // The audit entry is recorded only after SaveChangesAsync returns, so a save that
                // throws leaves no audit record.
                await services.GetRequiredService<IAuditService>().RecordAsync(AuditAction.Update,
                    $"Updated interface {row.DisplayName} on device {row.DeviceId}", "Interface", row.Id.ToString(), row.Name, ct: ct);
                return true;
            });

            // When the row is gone the modal stays open and no reload happens, so the user sees
            // the error beside their edits.
            if (!found)
            {
                Toast.Error("This interface no longer exists.");
                return;
            }

            Toast.Success("The interface settings were saved.");
            _editorOpen = false;
            // The interface is reloaded after saving so the speed, the Overridden chip and the
            // editor fields all show the stored values.
            await LoadInterfaceAsync();
        }
        catch (Exception exception)
        {
            // Any exception from the scope, the save or the audit call is shown as a toast with
            // its message, and the modal stays open.
            Toast.Error($"The settings could not be saved: {exception.Message}");
        }
        finally
        {
            _saving = false;
        }
    }

    /// <summary>
    /// At 90 % or more the result is "down", from 70 % up to 90 % it is "warn", and below 70 % it
    /// is "up"; for example 95 gives "down" and 40 gives "up".
    /// </summary>
    private static string UtilisationClass(double percent) =>
        percent >= 90 ? "down" : percent >= 70 ? "warn" : "up";

    /// <summary>
    /// Counts and indices are formatted with the invariant culture, so the digits shown do not
    /// change with the server culture.
    /// </summary>
    private static string Invariant(int value) => value.ToString(CultureInfo.InvariantCulture);
    private static string Invariant(long value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// One choice in the time range select: its length in minutes and the text shown for it.
    /// </summary>
    private sealed record RangeOption(int Minutes, string Title);

    /// <summary>
    /// One chart line: its legend title, CSS colour, points, and the largest point value, which is
    /// shown as the peak.
    /// </summary>
    private sealed record Series(string Title, string Color, IReadOnlyList<MetricPoint> Points, double Maximum);

    /// <summary>
    /// Attribute form of the interactive server render mode, applied to this page through its class
    /// attribute.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
