/*
 * Renders one packet capture by Id and runs the analysis and packet actions behind it.
 * OnParametersSetAsync clears per-capture state and loads the record through
 * IPacketCaptureService; a running capture then gets a three-second timer that reloads it until
 * LoadCaptureAsync sees it inactive, while a stopped capture with a file is analysed once through
 * ICaptureAnalyzer. The cached analysis feeds the stat tiles and the Summary, Protocols,
 * Endpoints, Conversations and Expert tabs, whereas the Packets tab fetches rows separately,
 * PacketPageSize at a time, after validating any display filter. Handlers that need a service
 * resolve it per call through InScopeAsync, ActAsync or LoadAsync and record results in fields,
 * which the render code turns into markup. The _analysing, _loadingPackets and _busy flags disable
 * their buttons while work runs, and _analysing also makes an overlapping AnalyseAsync call return
 * early.
 */
using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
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

namespace NetMon.Web.Components.Pages;

/// <summary>
/// One capture: its summary, a breakdown of what it contains, the decoded packets,
/// and the launcher for the actual Wireshark application.
/// </summary>
/// <remarks>
/// <para>
/// Analysis runs <c>tshark</c> over the file, which is quick on a small capture and
/// slow on a large one, so it is requested once when the tab needs it and cached for
/// the life of the page. The packet list is a window into the file; the display
/// filter is applied by Wireshark itself, the same way it would be in the desktop app,
/// because it understands filters this page could never parse.
/// </para>
/// <para>
/// The capture is also kept live: while it is still running the page refreshes its
/// statistics, so a capture that has just been started can be watched before it
/// stops.
/// </para>
/// </remarks>
[Authorize(Policy = "ToolsRun")]
[Route("/captures/{Id:int}")]
[CaptureDetail.InteractiveServerRenderMode]
public class CaptureDetail : NetMonPage, IDisposable
{
    /// <summary>
    /// Number of packet rows requested per page. It is both the count passed to ListPacketsAsync
    /// and the threshold for enabling Next: a page shorter than this is treated as the last one.
    /// With 450 matches the pages are 1 to 200, 201 to 400 and 401 to 450, and Next is disabled
    /// only on the third.
    /// </summary>
    private const int PacketPageSize = 200;

    /// <summary>
    /// Order and labels of the tab buttons, rendered in this array order. The label is display text
    /// only; selection, highlighting and the render switch all compare the Tab key.
    /// </summary>
    private static readonly TabDefinition[] Tabs =
    [
        new(Tab.Summary, "Summary"),
        new(Tab.Protocols, "Protocols"),
        new(Tab.Talkers, "Endpoints"),
        new(Tab.Conversations, "Conversations"),
        new(Tab.Expert, "Expert info"),
        new(Tab.Packets, "Packets"),
    ];

    /// <summary>
    /// Capture record as last read by LoadCaptureAsync. It is null before the first load and when
    /// GetAsync finds nothing, which shows the No such capture state. While the capture is active,
    /// the refresh timer replaces it every three seconds.
    /// </summary>
    private PacketCapture? _capture;
    /// <summary>
    /// Cached while the page shows this capture. Re-analysis only replaces it on success, so a
    /// failed re-run keeps the previous breakdown visible next to the error.
    /// </summary>
    private CaptureAnalysis? _analysis;
    /// <summary>
    /// Message from the last failed analysis, taken from a failure result or an exception. It is
    /// cleared when a new analysis starts and when the Id changes, and it renders above whichever
    /// tab is selected.
    /// </summary>
    private string? _analysisError;
    /// <summary>
    /// True while AnalyseAsync is awaiting the analyzer. It drives the Contents spinner, disables
    /// Re-analyse, and makes a second AnalyseAsync call return at once, so a tab switch during a
    /// long run does not start another analysis.
    /// </summary>
    private bool _analysing;
    /// <summary>
    /// Selected tab. SelectTabAsync and FilterConversationAsync set it, and each parameter set
    /// resets it to Summary.
    /// </summary>
    private Tab _tab;
    /// <summary>
    /// Shared by stop, Open in Wireshark and filtered export. It disables the Stop and Open in
    /// Wireshark buttons while any of the three is running.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Packet shown in the modal. A non-null value makes the modal visible and marks the row with
    /// the same number as selected; setting it back to null closes both.
    /// </summary>
    private PacketDetail? _packetDetail;
    /// <summary>
    /// Display filter text as last committed by the input's change event. It reaches the packet
    /// list only on Apply, but export and Open in Wireshark read it directly. Null or whitespace
    /// means no filter.
    /// </summary>
    private string? _displayFilter;
    /// <summary>
    /// Packet-list error from filter validation, from a failed ListPacketsAsync result or from an
    /// exception. Each load clears it first, so it only describes the most recent attempt.
    /// </summary>
    private string? _filterError;
    /// <summary>
    /// State of the Resolve names checkbox. It is read when a packet page, packet detail or
    /// analysis request begins, so toggling it changes nothing already on screen until the next
    /// such request.
    /// </summary>
    private bool _resolveNames;
    /// <summary>
    /// True while LoadPacketsAsync runs. It disables Apply, Clear, export and both pager buttons,
    /// and it shows the Decoding packets spinner.
    /// </summary>
    private bool _loadingPackets;
    /// <summary>
    /// Zero-based index of the current page's first row within the filtered list, not a packet
    /// number. Apply, Clear and conversation filtering reset it to 0; paging moves it by
    /// PacketPageSize and never below 0.
    /// </summary>
    private int _packetOffset;
    /// <summary>
    /// Current page of packet rows. Empty means not loaded yet, a failed load or no match.
    /// SelectTabAsync treats empty as not loaded and fetches again.
    /// </summary>
    private IReadOnlyList<PacketSummary> _packets = Array.Empty<PacketSummary>();
    /// <summary>
    /// Refresh timer for a running capture. At most one exists because it is only created when
    /// null. It is disposed and nulled once a reload sees the capture inactive, and also when the
    /// page is disposed.
    /// </summary>
    private Timer? _timer;

    [Parameter]
    public int Id { get; set; }

    /// <summary>
    /// Builds the whole page from current field state. The integer in each builder call is a Blazor
    /// sequence number that identifies that call site for diffing. The numbers are constants that
    /// rise in source order, so new builder calls need fresh numbers of their own rather than
    /// reused ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The browser title shows the capture name once it is loaded, and the word Capture before
        // that or when no capture was found.
        __builder.OpenComponent<PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.AddContent(2, _capture?.Name ?? "Capture");
            __builder2.AddMarkupContent(3, " — ");
            __builder2.AddContent(4, "NetMon");
        }
        ));
        __builder.CloseComponent();
        // The load error banner sits above the content rather than replacing it. The LoadingBlock
        // below still renders from whatever _capture holds.
        if (LoadError is not null)
        {
            __builder.OpenElement(5, "div");
            __builder.AddAttribute(6, "class", "nm-alert danger");
            __builder.AddAttribute(7, "role", "alert");
            __builder.AddContent(8, "This capture could not be loaded: ");
            __builder.AddContent(9, LoadError);
            __builder.CloseElement();
        }

        // Loading is true only while a load runs and no capture is held yet. The spinner therefore
        // covers the first load, but the three-second refreshes of a running capture leave the
        // shown content in place.
        __builder.OpenComponent<LoadingBlock>(10);
        __builder.AddComponentParameter(11, "Loading", Loading && _capture is null);
        __builder.AddComponentParameter(12, "Message", "Reading the capture");
        __builder.AddAttribute(13, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            // Reached when loading finished without a capture, for example for an Id that does not
            // exist. The return ends this fragment, so no markup below it has to handle a null
            // capture.
            if (_capture is null)
            {
                __builder2.OpenComponent<EmptyState>(14);
                __builder2.AddComponentParameter(15, "Title", "No such capture");
                __builder2.AddComponentParameter(16, "Description", "It may have been deleted or purged by retention.");
                __builder2.AddAttribute(17, "Actions", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddMarkupContent(18, "<a class=\"nm-btn nm-btn-primary\" href=\"/captures\">Back to captures</a>");
                }
                ));
                __builder2.CloseComponent();
                return;
            }

            __builder2.OpenElement(19, "div");
            __builder2.AddAttribute(20, "class", "nm-page-head");
            __builder2.OpenElement(21, "h1");
            __builder2.AddContent(22, _capture.Name);
            __builder2.CloseElement();
            __builder2.AddMarkupContent(23, "\n            ");
            __builder2.OpenElement(24, "div");
            __builder2.AddAttribute(25, "class", "nm-page-actions");
            __builder2.OpenElement(26, "span");
            // StatusClass supplies the badge colour, and the badge text is the enum name of the
            // status.
            __builder2.AddAttribute(27, "class", "nm-badge " + (StatusClass(_capture.Status)));
            __builder2.AddContent(28, _capture.Status);
            __builder2.CloseElement();
            // Download and Open in Wireshark both need the file on disk, so they are hidden once
            // HasFile is false. The All captures link after this block is always rendered.
            if (_capture.HasFile)
            {
                __builder2.OpenElement(29, "button");
                __builder2.AddAttribute(30, "type", "button");
                __builder2.AddAttribute(31, "class", "nm-btn nm-btn-sm");
                __builder2.AddAttribute(32, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, DownloadAsync));
                __builder2.AddContent(33, "Download pcapng");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(34, "\n                    ");
                __builder2.OpenElement(35, "button");
                __builder2.AddAttribute(36, "type", "button");
                __builder2.AddAttribute(37, "class", "nm-btn nm-btn-sm");
                __builder2.AddAttribute(38, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OpenInWiresharkAsync));
                __builder2.AddAttribute(39, "disabled", _busy);
                __builder2.AddContent(40, "Open in Wireshark");
                __builder2.CloseElement();
            }

            __builder2.AddMarkupContent(41, "<a class=\"nm-btn nm-btn-sm\" href=\"/captures\">All captures</a>");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.OpenElement(42, "div");
            __builder2.AddAttribute(43, "class", "nm-grid nm-grid-4");
            __builder2.OpenComponent<StatTile>(44);
            __builder2.AddComponentParameter(45, "Label", "Packets");
            __builder2.AddComponentParameter(46, "Value", Invariant(_capture.PacketCount));
            // With DroppedCount 12 the tile reads 12 dropped by the driver with warn status; with
            // 0 it reads None dropped with up status.
            __builder2.AddComponentParameter(47, "Sub", _capture.DroppedCount > 0 ? Invariant(_capture.DroppedCount) + " dropped by the driver" : "None dropped");
            __builder2.AddComponentParameter(48, "Status", _capture.DroppedCount > 0 ? "warn" : "up");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(49, "\n\n            ");
            __builder2.OpenComponent<StatTile>(50);
            __builder2.AddComponentParameter(51, "Label", "Size");
            __builder2.AddComponentParameter(52, "Value", global::NetMon.Web.Components.Shared.Formatting.FormatBytes(_capture.FileSizeBytes));
            // Before analysis the size tile only says On disk. Once _analysis exists, it shows the
            // average packet size rounded to whole bytes.
            __builder2.AddComponentParameter(53, "Sub", _analysis is null ? "On disk" : Formatting.Number(_analysis.AveragePacketSize, 0) + " bytes average");
            __builder2.AddComponentParameter(54, "Status", "accent");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(55, "\n\n            ");
            __builder2.OpenComponent<StatTile>(56);
            __builder2.AddComponentParameter(57, "Label", "Duration");
            // A null Duration renders as a dash; otherwise it goes through FormatDuration.
            __builder2.AddComponentParameter(58, "Value", _capture.Duration is { } duration ? Formatting.FormatDuration(duration) : "—");
            __builder2.AddComponentParameter(59, "Sub", "Started " + Formatting.FormatRelative(_capture.StartedUtc));
            __builder2.AddComponentParameter(60, "Status", "accent");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(61, "\n\n            ");
            __builder2.OpenComponent<StatTile>(62);
            __builder2.AddComponentParameter(63, "Label", "Average rate");
            // The rate comes from the analysis, so the tile shows a dash until AnalyseAsync
            // succeeds.
            __builder2.AddComponentParameter(64, "Value", _analysis is null ? "—" : Formatting.FormatBits(_analysis.AverageBitsPerSecond));
            __builder2.AddComponentParameter(65, "Sub", "Across the capture window");
            __builder2.AddComponentParameter(66, "Status", "accent");
            __builder2.CloseComponent();
            __builder2.CloseElement();

            // The error text appears only for a Failed capture that carries a non-blank message;
            // other statuses ignore ErrorMessage.
            if (_capture.Status == CaptureStatus.Failed && !string.IsNullOrWhiteSpace(_capture.ErrorMessage))
            {
                __builder2.OpenElement(67, "div");
                __builder2.AddAttribute(68, "class", "nm-alert danger nm-mt");
                __builder2.AddAttribute(69, "role", "alert");
                __builder2.AddContent(70, _capture.ErrorMessage);
                __builder2.CloseElement();
            }

            // A running capture ends the page here, with no tabs and no analysis. The timer from
            // OnParametersSetAsync keeps reloading the record, and once a reload sees it inactive
            // this branch is skipped on the next render.
            if (_capture.IsActive)
            {
                __builder2.OpenElement(71, "div");
                __builder2.AddAttribute(72, "class", "nm-alert warning nm-mt");
                __builder2.AddAttribute(73, "role", "status");
                __builder2.AddMarkupContent(74, "\n                This capture is still running. Analysis becomes available once it stops.\n                <span class=\"nm-spacer\"></span>\n                ");
                __builder2.OpenElement(75, "button");
                __builder2.AddAttribute(76, "type", "button");
                __builder2.AddAttribute(77, "class", "nm-btn nm-btn-sm nm-btn-danger");
                __builder2.AddAttribute(78, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, StopAsync));
                __builder2.AddAttribute(79, "disabled", _busy);
                __builder2.AddContent(80, "Stop it now");
                __builder2.CloseElement();
                __builder2.CloseElement();
                return;
            }

            // A capture whose file is gone keeps its stored summary but gets no tabs, because both
            // analysis and the packet list read the file.
            if (!_capture.HasFile)
            {
                __builder2.AddMarkupContent(81, "<div class=\"nm-alert nm-mt\" role=\"status\">\n                The capture file is no longer on disk, so only the summary above remains.\n            </div>");
                return;
            }

            __builder2.OpenElement(82, "div");
            __builder2.AddAttribute(83, "class", "nm-tabs nm-mt");
            __builder2.AddAttribute(84, "role", "tablist");
            // Each button's lambda captures the foreach variable, which C# scopes per iteration,
            // so each button selects its own tab.
            foreach (var tab in Tabs)
            {
                __builder2.OpenElement(85, "button");
                __builder2.AddAttribute(86, "type", "button");
                // Only the selected tab gets the active class; for the others, the concatenated
                // null leaves just the base class.
                __builder2.AddAttribute(87, "class", "nm-tab " + (_tab == tab.Key ? "active" : null));
                __builder2.AddAttribute(88, "role", "tab");
                __builder2.AddAttribute(89, "aria-selected", _tab == tab.Key);
                __builder2.AddAttribute(90, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SelectTabAsync(tab.Key)));
                __builder2.AddContent(91, tab.Title);
                __builder2.CloseElement();
            }

            __builder2.CloseElement();

            // The analysis error shows above every tab, including Packets, because _analysisError
            // lasts until the next analysis starts or the Id changes.
            if (_analysisError is not null)
            {
                __builder2.OpenElement(92, "div");
                __builder2.AddAttribute(93, "class", "nm-alert danger nm-mt");
                __builder2.AddAttribute(94, "role", "alert");
                __builder2.AddContent(95, _analysisError);
                __builder2.CloseElement();
            }

            // Each tab is a RenderFragment property, so a render builds only the markup of the
            // selected tab.
            switch (_tab)
            {
                case Tab.Summary:
                    __builder2.AddContent(96, SummaryTab);
                    break;
                case Tab.Protocols:
                    __builder2.AddContent(97, ProtocolsTab);
                    break;
                case Tab.Talkers:
                    __builder2.AddContent(98, TalkersTab);
                    break;
                case Tab.Conversations:
                    __builder2.AddContent(99, ConversationsTab);
                    break;
                case Tab.Expert:
                    __builder2.AddContent(100, ExpertTab);
                    break;
                case Tab.Packets:
                    __builder2.AddContent(101, PacketsTab);
                    break;
            }
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(102, "\n\n");
        // The packet modal sits outside the LoadingBlock and is driven only by _packetDetail.
        __builder.OpenComponent<Modal>(103);
        __builder.AddComponentParameter(104, "Visible", _packetDetail is not null);
        __builder.AddComponentParameter(105, "Size", "xwide");
        // For packet 42 the title reads Packet 42; while the modal is hidden the number is left
        // out.
        __builder.AddComponentParameter(106, "Title", "Packet " + (_packetDetail is null ? string.Empty : Invariant(_packetDetail.Number)));
        // Closing the modal, whether through its own close control or the footer button, only
        // clears _packetDetail, and the row highlight goes with it.
        __builder.AddComponentParameter(107, "OnClose", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => _packetDetail = null));
        __builder.AddAttribute(108, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            if (_packetDetail is not null)
            {
                __builder2.OpenElement(109, "div");
                __builder2.AddAttribute(110, "class", "nm-row");
                // Layers render as chips in the order the analyzer returned them.
                foreach (var layer in _packetDetail.Layers)
                {
                    __builder2.OpenElement(111, "span");
                    __builder2.AddAttribute(112, "class", "nm-chip");
                    __builder2.AddContent(113, layer);
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.OpenElement(114, "div");
                __builder2.AddAttribute(115, "class", "nm-field nm-mt");
                __builder2.AddMarkupContent(116, "<label class=\"nm-label\">Protocol tree</label>\n            ");
                __builder2.OpenElement(117, "pre");
                __builder2.AddAttribute(118, "class", "nm-tree nm-scroll-y nm-small");
                __builder2.AddContent(119, _packetDetail.ProtocolTreeText);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.OpenElement(120, "div");
                __builder2.AddAttribute(121, "class", "nm-field");
                __builder2.AddMarkupContent(122, "<label class=\"nm-label\">Bytes</label>\n            ");
                __builder2.OpenElement(123, "pre");
                __builder2.AddAttribute(124, "class", "nm-hexdump nm-scroll-y nm-small");
                __builder2.AddContent(125, _packetDetail.HexDump);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.OpenElement(126, "div");
                __builder2.AddAttribute(127, "class", "nm-modal-foot");
                __builder2.AddMarkupContent(128, "<span class=\"nm-spacer\"></span>\n            ");
                __builder2.OpenElement(129, "button");
                __builder2.AddAttribute(130, "type", "button");
                __builder2.AddAttribute(131, "class", "nm-btn");
                __builder2.AddAttribute(132, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _packetDetail = null));
                __builder2.AddContent(133, "Close");
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
        }
        ));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Summary tab: stored capture settings on the left and analysis results on the right. _capture
    /// is non-null here because BuildRenderTree only reaches the tab switch after its null check.
    /// </summary>
    private RenderFragment SummaryTab => __builder2 => {
        __builder2.OpenElement(134, "div");
        __builder2.AddAttribute(135, "class", "nm-grid nm-grid-2 nm-mt");
        __builder2.OpenElement(136, "div");
        __builder2.AddAttribute(137, "class", "nm-card");
        __builder2.AddMarkupContent(138, "<div class=\"nm-card-head\"><span>Capture</span></div>\n            ");
        __builder2.OpenElement(139, "div");
        __builder2.AddAttribute(140, "class", "nm-card-body");
        __builder2.OpenElement(141, "dl");
        __builder2.AddAttribute(142, "class", "nm-dl");
        // Description is optional, and its row is left out when it is blank.
        if (!string.IsNullOrWhiteSpace(_capture!.Description))
        {
            __builder2.AddMarkupContent(143, "<dt>Description</dt>\n                        ");
            __builder2.OpenElement(144, "dd");
            __builder2.AddContent(145, _capture.Description);
            __builder2.CloseElement();
        }

        __builder2.AddMarkupContent(146, "<dt>Adapter</dt>\n                    ");
        __builder2.OpenElement(147, "dd");
        // InterfaceName falls back to InterfaceId when no name was stored.
        __builder2.AddContent(148, _capture.InterfaceName ?? _capture.InterfaceId);
        __builder2.CloseElement();
        __builder2.AddMarkupContent(149, "\n\n                    ");
        __builder2.AddMarkupContent(150, "<dt>Capture filter</dt>\n                    ");
        __builder2.OpenElement(151, "dd");
        __builder2.AddAttribute(152, "class", "nm-num");
        __builder2.AddContent(153, string.IsNullOrWhiteSpace(_capture.CaptureFilter) ? "None" : _capture.CaptureFilter);
        __builder2.CloseElement();
        __builder2.AddMarkupContent(154, "\n\n                    ");
        __builder2.AddMarkupContent(155, "<dt>Engine</dt>\n                    ");
        __builder2.OpenElement(156, "dd");
        __builder2.AddContent(157, _capture.Engine);
        __builder2.AddContent(158, " ");
        __builder2.AddContent(159, _capture.EngineVersion);
        __builder2.CloseElement();
        __builder2.AddMarkupContent(160, "\n\n                    ");
        __builder2.AddMarkupContent(161, "<dt>Format</dt>\n                    ");
        __builder2.OpenElement(162, "dd");
        __builder2.AddContent(163, _capture.Format);
        __builder2.CloseElement();
        __builder2.AddMarkupContent(164, "\n\n                    ");
        __builder2.AddMarkupContent(165, "<dt>Snapshot length</dt>\n                    ");
        __builder2.OpenElement(166, "dd");
        __builder2.AddAttribute(167, "class", "nm-num");
        // A snapshot length of 0 is shown as Whole packet; a length of 96 would show 96 bytes.
        __builder2.AddContent(168, _capture.SnapshotLength == 0 ? "Whole packet" : Invariant(_capture.SnapshotLength) + " bytes");
        __builder2.CloseElement();
        __builder2.AddMarkupContent(169, "\n\n                    ");
        __builder2.AddMarkupContent(170, "<dt>Promiscuous</dt>\n                    ");
        __builder2.OpenElement(171, "dd");
        __builder2.AddContent(172, _capture.Promiscuous ? "Yes" : "No");
        __builder2.CloseElement();
        // The ring buffer row appears only for a positive file count.
        if (_capture.RingBufferFiles > 0)
        {
            __builder2.AddMarkupContent(173, "<dt>Ring buffer</dt>\n                        ");
            __builder2.OpenElement(174, "dd");
            __builder2.AddAttribute(175, "class", "nm-num");
            __builder2.AddContent(176, Invariant(_capture.RingBufferFiles));
            __builder2.AddContent(177, " files");
            __builder2.CloseElement();
        }

        __builder2.AddMarkupContent(178, "<dt>Started</dt>\n                    ");
        __builder2.OpenElement(179, "dd");
        __builder2.AddContent(180, Formatting.FormatUtc(_capture.StartedUtc));
        __builder2.CloseElement();
        __builder2.AddMarkupContent(181, "\n\n                    ");
        __builder2.AddMarkupContent(182, "<dt>Stopped</dt>\n                    ");
        __builder2.OpenElement(183, "dd");
        __builder2.AddContent(184, Formatting.FormatUtc(_capture.StoppedUtc));
        __builder2.CloseElement();
        __builder2.AddMarkupContent(185, "\n\n                    ");
        __builder2.AddMarkupContent(186, "<dt>Started by</dt>\n                    ");
        __builder2.OpenElement(187, "dd");
        // With no recorded username, the name of the Trigger enum value is shown instead.
        __builder2.AddContent(188, _capture.StartedByUsername ?? _capture.Trigger.ToString());
        __builder2.CloseElement();
        // The device link appears only when DeviceId has a value. Device itself may still be null,
        // in which case the link receives a null name.
        if (_capture.DeviceId is { } deviceId)
        {
            __builder2.AddMarkupContent(189, "<dt>Related device</dt>\n                        ");
            __builder2.OpenElement(190, "dd");
            __builder2.OpenComponent<DeviceLink>(191);
            __builder2.AddComponentParameter(192, "DeviceId", deviceId);
            __builder2.AddComponentParameter(193, "Name", _capture.Device?.Name);
            __builder2.CloseComponent();
            __builder2.CloseElement();
        }

        __builder2.AddMarkupContent(194, "<dt>File</dt>\n                    ");
        __builder2.OpenElement(195, "dd");
        __builder2.AddAttribute(196, "class", "nm-small nm-muted nm-truncate");
        __builder2.AddAttribute(197, "title", _capture.FilePath);
        __builder2.AddContent(198, _capture.FilePath);
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(199, "\n\n        ");
        __builder2.OpenElement(200, "div");
        __builder2.AddAttribute(201, "class", "nm-card");
        __builder2.AddMarkupContent(202, "<div class=\"nm-card-head\"><span>Contents</span></div>\n            ");
        __builder2.OpenElement(203, "div");
        __builder2.AddAttribute(204, "class", "nm-card-body");
        // Without an analysis, the card shows a spinner while _analysing is true and otherwise
        // offers Analyse now. Passing force changes nothing here, because _analysis is null.
        if (_analysis is null)
        {
            __builder2.OpenComponent<LoadingBlock>(205);
            __builder2.AddComponentParameter(206, "Loading", _analysing);
            __builder2.AddComponentParameter(207, "Message", "Decoding the capture with tshark");
            __builder2.AddAttribute(208, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.OpenComponent<EmptyState>(209);
                __builder3.AddComponentParameter(210, "Title", "Not analysed yet");
                __builder3.AddComponentParameter(211, "Description", "Analysis runs tshark over the file and can take a moment on a large capture.");
                __builder3.AddAttribute(212, "Actions", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                    __builder4.OpenElement(213, "button");
                    __builder4.AddAttribute(214, "type", "button");
                    __builder4.AddAttribute(215, "class", "nm-btn nm-btn-primary");
                    __builder4.AddAttribute(216, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => AnalyseAsync(force: true)));
                    __builder4.AddContent(217, "Analyse now");
                    __builder4.CloseElement();
                }
                ));
                __builder3.CloseComponent();
            }
            ));
            __builder2.CloseComponent();
        }
        else
        {
            __builder2.OpenElement(218, "dl");
            __builder2.AddAttribute(219, "class", "nm-dl");
            __builder2.AddMarkupContent(220, "<dt>Packets decoded</dt>\n                        ");
            __builder2.OpenElement(221, "dd");
            __builder2.AddAttribute(222, "class", "nm-num");
            __builder2.AddContent(223, Invariant(_analysis.PacketCount));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(224, "\n\n                        ");
            __builder2.AddMarkupContent(225, "<dt>Total bytes</dt>\n                        ");
            __builder2.OpenElement(226, "dd");
            __builder2.AddAttribute(227, "class", "nm-num");
            __builder2.AddContent(228, global::NetMon.Web.Components.Shared.Formatting.FormatBytes(_analysis.TotalBytes));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(229, "\n\n                        ");
            __builder2.AddMarkupContent(230, "<dt>First packet</dt>\n                        ");
            __builder2.OpenElement(231, "dd");
            __builder2.AddContent(232, Formatting.FormatUtc(_analysis.FirstPacketUtc));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(233, "\n\n                        ");
            __builder2.AddMarkupContent(234, "<dt>Last packet</dt>\n                        ");
            __builder2.OpenElement(235, "dd");
            __builder2.AddContent(236, Formatting.FormatUtc(_analysis.LastPacketUtc));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(237, "\n\n                        ");
            __builder2.AddMarkupContent(238, "<dt>Average packet</dt>\n                        ");
            __builder2.OpenElement(239, "dd");
            __builder2.AddAttribute(240, "class", "nm-num");
            __builder2.AddContent(241, Formatting.Number(_analysis.AveragePacketSize, 0));
            __builder2.AddContent(242, " bytes");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(243, "\n\n                        ");
            __builder2.AddMarkupContent(244, "<dt>Average rate</dt>\n                        ");
            __builder2.OpenElement(245, "dd");
            __builder2.AddAttribute(246, "class", "nm-num");
            __builder2.AddContent(247, Formatting.FormatBits(_analysis.AverageBitsPerSecond));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(248, "\n\n                        ");
            __builder2.AddMarkupContent(249, "<dt>Protocols seen</dt>\n                        ");
            __builder2.OpenElement(250, "dd");
            __builder2.AddAttribute(251, "class", "nm-num");
            __builder2.AddContent(252, Invariant(_analysis.Protocols.Count));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(253, "\n\n                        ");
            __builder2.AddMarkupContent(254, "<dt>Conversations</dt>\n                        ");
            __builder2.OpenElement(255, "dd");
            __builder2.AddAttribute(256, "class", "nm-num");
            __builder2.AddContent(257, Invariant(_analysis.Conversations.Count));
            __builder2.CloseElement();
            __builder2.CloseElement();
            // Analyzer notes are listed only when there are any.
            if (_analysis.Notes.Count > 0)
            {
                __builder2.OpenElement(258, "ul");
                __builder2.AddAttribute(259, "class", "nm-hint");
                foreach (var note in _analysis.Notes)
                {
                    __builder2.OpenElement(260, "li");
                    __builder2.AddContent(261, note);
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
            }
            // force bypasses the cache check in AnalyseAsync. The button is disabled while a run
            // is in progress.
            __builder2.OpenElement(262, "button");
            __builder2.AddAttribute(263, "type", "button");
            __builder2.AddAttribute(264, "class", "nm-btn nm-btn-sm nm-mt");
            __builder2.AddAttribute(265, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => AnalyseAsync(force: true)));
            __builder2.AddAttribute(266, "disabled", _analysing);
            __builder2.AddMarkupContent(267, "\n                        Re-analyse\n                    ");
            __builder2.CloseElement();
        }
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.CloseElement();
    };

    /// <summary>
    /// Protocols tab: one row per protocol, with its packet and byte shares drawn as meters.
    /// </summary>
    private RenderFragment ProtocolsTab => __builder2 => {
        __builder2.OpenElement(268, "div");
        __builder2.AddAttribute(269, "class", "nm-mt");
        // A missing analysis and an empty protocol list both lead to the same empty state.
        if (_analysis is null || _analysis.Protocols.Count == 0)
        {
            __builder2.OpenComponent<EmptyState>(270);
            __builder2.AddComponentParameter(271, "Title", "No protocol breakdown");
            __builder2.AddComponentParameter(272, "Description", "Analyse the capture to see which protocols it contains.");
            __builder2.CloseComponent();
        }
        else
        {
            __builder2.OpenElement(273, "div");
            __builder2.AddAttribute(274, "class", "nm-table-wrap");
            __builder2.OpenElement(275, "table");
            __builder2.AddAttribute(276, "class", "nm-table nm-table-compact");
            __builder2.AddMarkupContent(277, "<thead><tr><th>Protocol</th>\n                            <th class=\"nm-right\">Packets</th>\n                            <th class=\"nm-right\">Bytes</th>\n                            <th>Share of packets</th>\n                            <th>Share of bytes</th></tr></thead>\n                    ");
            __builder2.OpenElement(278, "tbody");
            foreach (var protocol in _analysis.Protocols)
            {
                __builder2.OpenElement(279, "tr");
                __builder2.OpenElement(280, "td");
                __builder2.AddAttribute(281, "class", "nm-truncate");
                __builder2.AddContent(282, protocol.Protocol);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(283, "\n                                ");
                __builder2.OpenElement(284, "td");
                __builder2.AddAttribute(285, "class", "nm-right nm-num");
                __builder2.AddContent(286, Invariant(protocol.Packets));
                __builder2.CloseElement();
                __builder2.AddMarkupContent(287, "\n                                ");
                __builder2.OpenElement(288, "td");
                __builder2.AddAttribute(289, "class", "nm-right nm-num nm-nowrap");
                __builder2.AddContent(290, global::NetMon.Web.Components.Shared.Formatting.FormatBytes(protocol.Bytes));
                __builder2.CloseElement();
                __builder2.AddMarkupContent(291, "\n                                ");
                __builder2.OpenElement(292, "td");
                __builder2.OpenElement(293, "div");
                __builder2.AddAttribute(294, "class", "nm-meter-row");
                __builder2.OpenElement(295, "div");
                __builder2.AddAttribute(296, "class", "nm-meter");
                __builder2.OpenElement(297, "div");
                __builder2.AddAttribute(298, "class", "nm-meter-fill up");
                // The bar width goes through Percent, which clamps to 0–100, while the label
                // beside it prints the value with one decimal without clamping.
                __builder2.AddAttribute(299, "style", "width:" + Percent(protocol.PercentPackets));
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(300, "\n                                        ");
                __builder2.OpenElement(301, "span");
                __builder2.AddAttribute(302, "class", "nm-small nm-num");
                __builder2.AddContent(303, Formatting.Number(protocol.PercentPackets, 1));
                __builder2.AddContent(304, " %");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(305, "\n                                ");
                __builder2.OpenElement(306, "td");
                __builder2.OpenElement(307, "div");
                __builder2.AddAttribute(308, "class", "nm-meter-row");
                __builder2.OpenElement(309, "div");
                __builder2.AddAttribute(310, "class", "nm-meter");
                __builder2.OpenElement(311, "div");
                __builder2.AddAttribute(312, "class", "nm-meter-fill warn");
                __builder2.AddAttribute(313, "style", "width:" + Percent(protocol.PercentBytes));
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(314, "\n                                        ");
                __builder2.OpenElement(315, "span");
                __builder2.AddAttribute(316, "class", "nm-small nm-num");
                __builder2.AddContent(317, Formatting.Number(protocol.PercentBytes, 1));
                __builder2.AddContent(318, " %");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
        }
        __builder2.CloseElement();
    };

    /// <summary>
    /// Endpoints tab listing TopTalkers with per-direction packet and byte counts and a bold total.
    /// </summary>
    private RenderFragment TalkersTab => __builder2 => {
        __builder2.OpenElement(319, "div");
        __builder2.AddAttribute(320, "class", "nm-mt");
        if (_analysis is null || _analysis.TopTalkers.Count == 0)
        {
            __builder2.OpenComponent<EmptyState>(321);
            __builder2.AddComponentParameter(322, "Title", "No endpoints");
            __builder2.AddComponentParameter(323, "Description", "Analyse the capture to see which addresses it involves.");
            __builder2.CloseComponent();
        }
        else
        {
            __builder2.OpenElement(324, "div");
            __builder2.AddAttribute(325, "class", "nm-table-wrap");
            __builder2.OpenElement(326, "table");
            __builder2.AddAttribute(327, "class", "nm-table nm-table-compact");
            __builder2.AddMarkupContent(328, "<thead><tr><th>Address</th>\n                            <th>Name</th>\n                            <th class=\"nm-right\">Packets sent</th>\n                            <th class=\"nm-right\">Packets received</th>\n                            <th class=\"nm-right\">Bytes sent</th>\n                            <th class=\"nm-right\">Bytes received</th>\n                            <th class=\"nm-right\">Total</th></tr></thead>\n                    ");
            __builder2.OpenElement(329, "tbody");
            foreach (var talker in _analysis.TopTalkers)
            {
                __builder2.OpenElement(330, "tr");
                __builder2.OpenElement(331, "td");
                __builder2.AddAttribute(332, "class", "nm-num nm-nowrap");
                __builder2.AddContent(333, talker.Address);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(334, "\n                                ");
                __builder2.OpenElement(335, "td");
                __builder2.AddAttribute(336, "class", "nm-truncate nm-muted");
                __builder2.AddContent(337, talker.Hostname);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(338, "\n                                ");
                __builder2.OpenElement(339, "td");
                __builder2.AddAttribute(340, "class", "nm-right nm-num");
                __builder2.AddContent(341, Invariant(talker.PacketsSent));
                __builder2.CloseElement();
                __builder2.AddMarkupContent(342, "\n                                ");
                __builder2.OpenElement(343, "td");
                __builder2.AddAttribute(344, "class", "nm-right nm-num");
                __builder2.AddContent(345, Invariant(talker.PacketsReceived));
                __builder2.CloseElement();
                __builder2.AddMarkupContent(346, "\n                                ");
                __builder2.OpenElement(347, "td");
                __builder2.AddAttribute(348, "class", "nm-right nm-num nm-nowrap");
                __builder2.AddContent(349, global::NetMon.Web.Components.Shared.Formatting.FormatBytes(talker.BytesSent));
                __builder2.CloseElement();
                __builder2.AddMarkupContent(350, "\n                                ");
                __builder2.OpenElement(351, "td");
                __builder2.AddAttribute(352, "class", "nm-right nm-num nm-nowrap");
                __builder2.AddContent(353, global::NetMon.Web.Components.Shared.Formatting.FormatBytes(talker.BytesReceived));
                __builder2.CloseElement();
                __builder2.AddMarkupContent(354, "\n                                ");
                __builder2.OpenElement(355, "td");
                __builder2.AddAttribute(356, "class", "nm-right nm-num nm-nowrap nm-bold");
                __builder2.AddContent(357, global::NetMon.Web.Components.Shared.Formatting.FormatBytes(talker.TotalBytes));
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
        }
        __builder2.CloseElement();
    };

    /// <summary>
    /// Conversations tab. Each row's Packets button jumps to the packet list filtered to that flow.
    /// </summary>
    private RenderFragment ConversationsTab => __builder2 => {
        __builder2.OpenElement(358, "div");
        __builder2.AddAttribute(359, "class", "nm-mt");
        if (_analysis is null || _analysis.Conversations.Count == 0)
        {
            __builder2.OpenComponent<EmptyState>(360);
            __builder2.AddComponentParameter(361, "Title", "No conversations");
            __builder2.AddComponentParameter(362, "Description", "Analyse the capture to see the flows it contains.");
            __builder2.CloseComponent();
        }
        else
        {
            __builder2.OpenElement(363, "div");
            __builder2.AddAttribute(364, "class", "nm-table-wrap");
            __builder2.OpenElement(365, "table");
            __builder2.AddAttribute(366, "class", "nm-table nm-table-compact");
            __builder2.AddMarkupContent(367, "<thead><tr><th>Source</th>\n                            <th>Destination</th>\n                            <th>Protocol</th>\n                            <th class=\"nm-right\">Packets</th>\n                            <th class=\"nm-right\">Bytes</th>\n                            <th class=\"nm-right\">Duration</th>\n                            <th class=\"nm-right\">Rate</th>\n                            <th></th></tr></thead>\n                    ");
            __builder2.OpenElement(368, "tbody");
            foreach (var conversation in _analysis.Conversations)
            {
                __builder2.OpenElement(369, "tr");
                __builder2.OpenElement(370, "td");
                __builder2.AddAttribute(371, "class", "nm-num nm-nowrap");
                // Endpoint appends the port only when the conversation has one, so a flow without
                // ports shows the bare address.
                __builder2.AddContent(372, Endpoint(conversation.SourceAddress, conversation.SourcePort));
                __builder2.CloseElement();
                __builder2.AddMarkupContent(373, "\n                                ");
                __builder2.OpenElement(374, "td");
                __builder2.AddAttribute(375, "class", "nm-num nm-nowrap");
                __builder2.AddContent(376, Endpoint(conversation.DestinationAddress, conversation.DestinationPort));
                __builder2.CloseElement();
                __builder2.AddMarkupContent(377, "\n                                ");
                __builder2.OpenElement(378, "td");
                __builder2.AddAttribute(379, "class", "nm-small");
                __builder2.AddContent(380, conversation.Protocol);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(381, "\n                                ");
                __builder2.OpenElement(382, "td");
                __builder2.AddAttribute(383, "class", "nm-right nm-num");
                __builder2.AddContent(384, Invariant(conversation.Packets));
                __builder2.CloseElement();
                __builder2.AddMarkupContent(385, "\n                                ");
                __builder2.OpenElement(386, "td");
                __builder2.AddAttribute(387, "class", "nm-right nm-num nm-nowrap");
                __builder2.AddContent(388, global::NetMon.Web.Components.Shared.Formatting.FormatBytes(conversation.Bytes));
                __builder2.CloseElement();
                __builder2.AddMarkupContent(389, "\n                                ");
                __builder2.OpenElement(390, "td");
                __builder2.AddAttribute(391, "class", "nm-right nm-num nm-nowrap");
                __builder2.AddContent(392, Formatting.Number(conversation.DurationSeconds, 2));
                __builder2.AddContent(393, " s");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(394, "\n                                ");
                __builder2.OpenElement(395, "td");
                __builder2.AddAttribute(396, "class", "nm-right nm-num nm-nowrap");
                __builder2.AddContent(397, global::NetMon.Web.Components.Shared.Formatting.FormatBits(conversation.BitsPerSecond));
                __builder2.CloseElement();
                __builder2.AddMarkupContent(398, "\n                                ");
                __builder2.OpenElement(399, "td");
                __builder2.AddAttribute(400, "class", "nm-right");
                __builder2.OpenElement(401, "button");
                __builder2.AddAttribute(402, "type", "button");
                __builder2.AddAttribute(403, "class", "nm-btn nm-btn-sm");
                __builder2.AddAttribute(404, "title", "Show only this conversation in the packet list");
                // The lambda captures the per-iteration conversation, so each button filters its
                // own row.
                __builder2.AddAttribute(405, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => FilterConversationAsync(conversation)));
                __builder2.AddContent(406, "Packets");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
        }
        __builder2.CloseElement();
    };

    /// <summary>
    /// Expert info tab listing the analyzer's findings, each with a severity badge and a count.
    /// </summary>
    private RenderFragment ExpertTab => __builder2 => {
        __builder2.OpenElement(407, "div");
        __builder2.AddAttribute(408, "class", "nm-mt");
        // Both conditions lead to the same empty state.
        if (_analysis is null || _analysis.ExpertFindings.Count == 0)
        {
            __builder2.OpenComponent<EmptyState>(409);
            __builder2.AddComponentParameter(410, "Title", "Nothing flagged");
            __builder2.AddComponentParameter(411, "Description", "The Wireshark expert system found no retransmissions, resets, malformed packets or other problems worth reporting.");
            __builder2.CloseComponent();
        }
        else
        {
            __builder2.OpenElement(412, "div");
            __builder2.AddAttribute(413, "class", "nm-table-wrap");
            __builder2.OpenElement(414, "table");
            __builder2.AddAttribute(415, "class", "nm-table nm-table-compact");
            __builder2.AddMarkupContent(416, "<thead><tr><th>Severity</th>\n                            <th>Group</th>\n                            <th>Protocol</th>\n                            <th>Finding</th>\n                            <th class=\"nm-right\">Count</th></tr></thead>\n                    ");
            __builder2.OpenElement(417, "tbody");
            foreach (var finding in _analysis.ExpertFindings)
            {
                __builder2.OpenElement(418, "tr");
                __builder2.OpenElement(419, "td");
                __builder2.OpenElement(420, "span");
                // ExpertClass maps the severity text to a badge colour regardless of its case.
                __builder2.AddAttribute(421, "class", "nm-badge " + (ExpertClass(finding.Severity)));
                __builder2.AddContent(422, finding.Severity);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(423, "\n                                ");
                __builder2.OpenElement(424, "td");
                __builder2.AddAttribute(425, "class", "nm-small");
                __builder2.AddContent(426, finding.Group);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(427, "\n                                ");
                __builder2.OpenElement(428, "td");
                __builder2.AddAttribute(429, "class", "nm-small");
                __builder2.AddContent(430, finding.Protocol);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(431, "\n                                ");
                __builder2.OpenElement(432, "td");
                __builder2.AddAttribute(433, "class", "nm-truncate");
                __builder2.AddAttribute(434, "title", finding.Summary);
                __builder2.AddContent(435, finding.Summary);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(436, "\n                                ");
                __builder2.OpenElement(437, "td");
                __builder2.AddAttribute(438, "class", "nm-right nm-num");
                __builder2.AddContent(439, Invariant(finding.Count));
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
        }
        __builder2.CloseElement();
    };

    /// <summary>
    /// Packets tab: filter toolbar, packet table and pager. The toolbar inputs only edit fields;
    /// rows are fetched by Apply, Clear, the pager, a conversation filter or the first switch to
    /// this tab.
    /// </summary>
    private RenderFragment PacketsTab => __builder2 => {
        __builder2.OpenElement(440, "div");
        __builder2.AddAttribute(441, "class", "nm-mt");
        __builder2.OpenElement(442, "div");
        __builder2.AddAttribute(443, "class", "nm-toolbar");
        __builder2.OpenElement(444, "input");
        __builder2.AddAttribute(445, "class", "nm-input nm-search nm-num");
        __builder2.AddAttribute(446, "type", "search");
        __builder2.AddAttribute(447, "placeholder", "Display filter, for example tcp.port == 443");
        __builder2.AddAttribute(448, "value", _displayFilter);
        // The change event fires when the field is committed, for example on blur or Enter, not on
        // each keystroke, so _displayFilter catches up with the typed text only then.
        __builder2.AddAttribute(449, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (Microsoft.AspNetCore.Components.ChangeEventArgs e) => _displayFilter = e.Value?.ToString()));
        __builder2.AddAttribute(450, "aria-label", "Display filter");
        __builder2.CloseElement();
        __builder2.AddMarkupContent(451, "\n\n            ");
        __builder2.OpenElement(452, "label");
        __builder2.AddAttribute(453, "class", "nm-check nm-nowrap");
        __builder2.AddAttribute(454, "title", "Resolve addresses to names, which is slower");
        __builder2.OpenElement(455, "input");
        __builder2.AddAttribute(456, "type", "checkbox");
        __builder2.AddAttribute(457, "checked", _resolveNames);
        // The checkbox's change value arrives as a boxed bool; a missing value reads as unchecked.
        __builder2.AddAttribute(458, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (Microsoft.AspNetCore.Components.ChangeEventArgs e) => _resolveNames = (bool)(e.Value ?? false)));
        __builder2.CloseElement();
        __builder2.AddMarkupContent(459, "\n                ");
        __builder2.AddMarkupContent(460, "<span>Resolve names</span>");
        __builder2.CloseElement();
        __builder2.AddMarkupContent(461, "\n\n            ");
        __builder2.OpenElement(462, "button");
        __builder2.AddAttribute(463, "type", "button");
        __builder2.AddAttribute(464, "class", "nm-btn nm-btn-sm");
        // Apply resets to the first page before loading.
        __builder2.AddAttribute(465, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ApplyFilterAsync));
        __builder2.AddAttribute(466, "disabled", _loadingPackets);
        __builder2.AddContent(467, "Apply");
        __builder2.CloseElement();
        __builder2.AddMarkupContent(468, "\n            ");
        __builder2.OpenElement(469, "button");
        __builder2.AddAttribute(470, "type", "button");
        __builder2.AddAttribute(471, "class", "nm-btn nm-btn-sm");
        __builder2.AddAttribute(472, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ClearFilterAsync));
        __builder2.AddAttribute(473, "disabled", _loadingPackets);
        __builder2.AddContent(474, "Clear");
        __builder2.CloseElement();
        __builder2.AddMarkupContent(475, "\n\n            <span class=\"nm-spacer\"></span>\n\n            ");
        __builder2.OpenElement(476, "button");
        __builder2.AddAttribute(477, "type", "button");
        __builder2.AddAttribute(478, "class", "nm-btn nm-btn-sm");
        __builder2.AddAttribute(479, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ExportFilteredAsync));
        // Export stays disabled while a page is loading and while the filter is blank.
        // ExportFilteredAsync checks the filter again.
        __builder2.AddAttribute(480, "disabled", (_loadingPackets || string.IsNullOrWhiteSpace(_displayFilter)));
        __builder2.AddAttribute(481, "title", "Write the matching packets to a new capture file on the server");
        __builder2.AddMarkupContent(482, "\n                Export the matches\n            ");
        __builder2.CloseElement();
        __builder2.CloseElement();
        // _filterError covers both an invalid filter and a failed load, and the list below is
        // empty in both cases.
        if (_filterError is not null)
        {
            __builder2.OpenElement(483, "div");
            __builder2.AddAttribute(484, "class", "nm-alert danger");
            __builder2.AddAttribute(485, "role", "alert");
            __builder2.AddContent(486, _filterError);
            __builder2.CloseElement();
        }

        __builder2.OpenComponent<LoadingBlock>(487);
        __builder2.AddComponentParameter(488, "Loading", _loadingPackets);
        __builder2.AddComponentParameter(489, "Message", "Decoding packets");
        __builder2.AddAttribute(490, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
            // Empty rows get a message chosen by whether a filter is set: with no filter the
            // capture is described as empty, with a filter as having no match. A failed load also
            // ends up here, with its error shown above.
            if (_packets.Count == 0)
            {
                __builder3.OpenComponent<EmptyState>(491);
                __builder3.AddComponentParameter(492, "Title", "No packets to show");
                __builder3.AddComponentParameter(493, "Description", string.IsNullOrWhiteSpace(_displayFilter) ? "The capture appears to be empty." : "No packet in this capture matches that display filter.");
                __builder3.CloseComponent();
                return;
            }

            __builder3.OpenElement(494, "div");
            __builder3.AddAttribute(495, "class", "nm-table-wrap nm-packets");
            __builder3.OpenElement(496, "table");
            __builder3.AddAttribute(497, "class", "nm-table nm-table-compact");
            __builder3.AddMarkupContent(498, "<thead><tr><th class=\"nm-right\">No.</th>\n                                <th class=\"nm-right\">Time</th>\n                                <th>Source</th>\n                                <th>Destination</th>\n                                <th>Protocol</th>\n                                <th class=\"nm-right\">Length</th>\n                                <th>Info</th></tr></thead>\n                        ");
            __builder3.OpenElement(499, "tbody");
            foreach (var packet in _packets)
            {
                __builder3.OpenElement(500, "tr");
                // Highlights the row whose number matches the packet open in the modal.
                __builder3.AddAttribute(501, "class", _packetDetail?.Number == packet.Number ? "selected" : null);
                // Clicking a row decodes that single packet, by its number, for the modal.
                __builder3.AddAttribute(502, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ShowPacketAsync(packet.Number)));
                __builder3.AddAttribute(503, "style", "cursor:pointer");
                __builder3.OpenElement(504, "td");
                __builder3.AddAttribute(505, "class", "nm-right nm-num");
                __builder3.AddContent(506, Invariant(packet.Number));
                __builder3.CloseElement();
                __builder3.AddMarkupContent(507, "\n                                    ");
                __builder3.OpenElement(508, "td");
                __builder3.AddAttribute(509, "class", "nm-right nm-num nm-nowrap");
                __builder3.AddAttribute(510, "title", Formatting.FormatUtc(packet.TimestampUtc));
                // The cell shows RelativeTimeSeconds with six decimals, and the hover title gives
                // the UTC timestamp.
                __builder3.AddContent(511, Formatting.Number(packet.RelativeTimeSeconds, 6));
                __builder3.CloseElement();
                __builder3.AddMarkupContent(512, "\n                                    ");
                __builder3.OpenElement(513, "td");
                __builder3.AddAttribute(514, "class", "nm-num nm-nowrap nm-truncate");
                __builder3.AddContent(515, packet.Source);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(516, "\n                                    ");
                __builder3.OpenElement(517, "td");
                __builder3.AddAttribute(518, "class", "nm-num nm-nowrap nm-truncate");
                __builder3.AddContent(519, packet.Destination);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(520, "\n                                    ");
                __builder3.OpenElement(521, "td");
                __builder3.AddAttribute(522, "class", "nm-small");
                __builder3.AddContent(523, packet.Protocol);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(524, "\n                                    ");
                __builder3.OpenElement(525, "td");
                __builder3.AddAttribute(526, "class", "nm-right nm-num");
                __builder3.AddContent(527, Invariant(packet.Length));
                __builder3.CloseElement();
                __builder3.AddMarkupContent(528, "\n                                    ");
                __builder3.OpenElement(529, "td");
                __builder3.AddAttribute(530, "class", "nm-truncate");
                __builder3.AddAttribute(531, "title", packet.Info);
                __builder3.AddContent(532, packet.Info);
                __builder3.CloseElement();
                __builder3.CloseElement();
            }
            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.OpenElement(533, "div");
            __builder3.AddAttribute(534, "class", "nm-pager");
            __builder3.OpenElement(535, "span");
            __builder3.AddMarkupContent(536, "\n                        Packets ");
            // The range counts positions in the filtered list. Offset 200 with 37 rows reads
            // Packets 201 to 237, and under a filter these are not packet numbers 201 to 237.
            __builder3.AddContent(537, Invariant(_packetOffset + 1));
            __builder3.AddContent(538, " to ");
            __builder3.AddContent(539, Invariant(_packetOffset + _packets.Count));
            __builder3.CloseElement();
            __builder3.AddMarkupContent(540, "\n                    <span class=\"nm-spacer\"></span>\n                    ");
            __builder3.OpenElement(541, "span");
            __builder3.AddAttribute(542, "class", "nm-btn-group");
            __builder3.OpenElement(543, "button");
            __builder3.AddAttribute(544, "type", "button");
            __builder3.AddAttribute(545, "class", "nm-btn nm-btn-sm");
            // Previous is disabled on the first page, and PagePacketsAsync also floors the offset
            // at 0.
            __builder3.AddAttribute(546, "disabled", _packetOffset == 0 || _loadingPackets);
            __builder3.AddAttribute(547, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => PagePacketsAsync(-PacketPageSize)));
            __builder3.AddContent(548, "Previous");
            __builder3.CloseElement();
            __builder3.AddMarkupContent(549, "\n                        ");
            __builder3.OpenElement(550, "button");
            __builder3.AddAttribute(551, "type", "button");
            __builder3.AddAttribute(552, "class", "nm-btn nm-btn-sm");
            // Next needs a full page; a shorter page counts as the last.
            __builder3.AddAttribute(553, "disabled", (_packets.Count < PacketPageSize || _loadingPackets));
            __builder3.AddAttribute(554, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => PagePacketsAsync(PacketPageSize)));
            __builder3.AddContent(555, "Next");
            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.CloseElement();
        }
        ));
        __builder2.CloseComponent();
        __builder2.CloseElement();
    };

    /// <summary>
    /// Runs each time parameters are set, including navigation to another Id on the same page
    /// instance. It then loads the record and chooses between live refresh and analysis.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // The analysis, the packet page and its filter belong to the previous Id, so a new one
        // starts on its summary with nothing loaded and is analysed below.
        _tab = Tab.Summary;
        _analysis = null;
        _analysisError = null;
        _packets = Array.Empty<PacketSummary>();
        _packetOffset = 0;
        _displayFilter = null;
        _filterError = null;

        await LoadCaptureAsync();

        // A running capture is not analysed. A three-second timer reloads the record instead,
        // until LoadCaptureAsync sees it inactive and disposes the timer. ??= stops a repeated
        // parameter set from creating a second timer.
        if (_capture is { IsActive: true })
        {
            _timer ??= CreateRefreshTimer(LoadCaptureAsync, TimeSpan.FromSeconds(3));
        }
        else if (_capture is { HasFile: true } && _analysis is null)
        {
            // A stopped capture with a file is analysed right away, so the Contents card fills
            // without a click.
            await AnalyseAsync(force: false);
        }
    }

    /// <summary>
    /// Disposes the refresh timer together with the component so no reload fires afterwards, then
    /// defers to the base Dispose.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer?.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Reads the capture by Id through the service passed in by LoadAsync. The last argument is
    /// evaluated when LoadCaptureAsync is called, so it is true for the first load and false for
    /// timer reloads once a capture is held.
    /// </summary>
    private Task LoadCaptureAsync() => LoadAsync(async (services, ct) =>
    {
        _capture = await services.GetRequiredService<IPacketCaptureService>().GetAsync(Id, ct);

        // The first reload that finds the capture stopped tears down the timer.
        if (_capture is { IsActive: false })
        {
            _timer?.Dispose();
            _timer = null;
        }
    }, _capture is null);

    /// <summary>
    /// Switching tabs fetches only what the new tab lacks: the first page of rows for Packets when
    /// none are held, or one analysis for the four analysis tabs. Summary fetches nothing.
    /// </summary>
    private async Task SelectTabAsync(Tab tab)
    {
        _tab = tab;

        if (tab == Tab.Packets && _packets.Count == 0)
        {
            await LoadPacketsAsync();
        }
        else if (tab != Tab.Summary && tab != Tab.Packets && _analysis is null)
        {
            await AnalyseAsync(force: false);
        }
    }

    /// <summary>
    /// Runs the analyzer over the capture file and stores the result. It returns without doing
    /// anything when there is no file path, when a run is already in progress, or when a result is
    /// cached and force is false.
    /// </summary>
    private async Task AnalyseAsync(bool force)
    {
        if (_capture?.FilePath is not { Length: > 0 } path)
        {
            return;
        }

        if (_analysing || (_analysis is not null && !force))
        {
            return;
        }

        // The flag is set before the first await, so a click handled during the run sees it and
        // returns.
        _analysing = true;
        _analysisError = null;
        try
        {
            // The file path, the current names flag and the token go to AnalyzeAsync, and the
            // analyzer is resolved inside InScopeAsync for this one call.
            var result = await InScopeAsync((services, ct) =>
                services.GetRequiredService<ICaptureAnalyzer>().AnalyzeAsync(path, null, _resolveNames, ct));

            // A failure result only records the error and leaves _analysis as it was.
            if (result.IsFailure)
            {
                _analysisError = result.Error;
                return;
            }

            _analysis = result.Value;
        }
        catch (Exception ex)
        {
            // An exception becomes the banner text instead of leaving the event handler.
            _analysisError = ex.Message;
        }
        finally
        {
            // Cleared in finally, so a failure or exception never leaves Re-analyse disabled.
            _analysing = false;
        }
    }

    /// <summary>
    /// Applies the committed filter, starting again from the first page.
    /// </summary>
    private Task ApplyFilterAsync()
    {
        _packetOffset = 0;
        return LoadPacketsAsync();
    }

    /// <summary>
    /// Drops the filter and its error, then reloads the unfiltered first page.
    /// </summary>
    private Task ClearFilterAsync()
    {
        _displayFilter = null;
        _filterError = null;
        _packetOffset = 0;
        return LoadPacketsAsync();
    }

    /// <summary>
    /// Moves by one page and floors at 0: offset 200 minus 200 gives 0, and a Previous call at
    /// offset 0 also stays at 0.
    /// </summary>
    private Task PagePacketsAsync(int delta)
    {
        _packetOffset = Math.Max(0, _packetOffset + delta);
        return LoadPacketsAsync();
    }

    /// <summary>
    /// Fetches one page of packet summaries. A non-blank filter is validated first, so a syntax
    /// error gets the validator's message and no list call is made. Every failure path and any
    /// exception empties the list and sets _filterError.
    /// </summary>
    private async Task LoadPacketsAsync()
    {
        if (_capture?.FilePath is not { Length: > 0 } path)
        {
            return;
        }

        _loadingPackets = true;
        _filterError = null;
        try
        {
            // A blank filter becomes null, meaning no filter; any other filter has its surrounding
            // whitespace trimmed before use.
            var filter = string.IsNullOrWhiteSpace(_displayFilter) ? null : _displayFilter.Trim();

            if (filter is not null)
            {
                var validation = await InScopeAsync((services, ct) =>
                    services.GetRequiredService<ICaptureAnalyzer>().ValidateDisplayFilterAsync(filter, ct));

                if (validation.IsFailure)
                {
                    _filterError = validation.Error;
                    _packets = Array.Empty<PacketSummary>();
                    return;
                }
            }

            // Offset and names flag are copied to locals, so the request uses the values current
            // when loading began even if the UI changes them during the await.
            var offset = _packetOffset;
            var resolve = _resolveNames;
            var result = await InScopeAsync((services, ct) =>
                services.GetRequiredService<ICaptureAnalyzer>().ListPacketsAsync(path, filter, offset, PacketPageSize, resolve, ct));

            if (result.IsFailure)
            {
                _filterError = result.Error;
                _packets = Array.Empty<PacketSummary>();
                return;
            }

            // Success replaces the page, and the pager takes its range and Next state from this
            // list's count.
            _packets = result.Value;
        }
        catch (Exception ex)
        {
            _filterError = ex.Message;
            _packets = Array.Empty<PacketSummary>();
        }
        finally
        {
            _loadingPackets = false;
        }
    }

    /// <summary>
    /// Decodes one packet for the modal. A failure shows a toast and leaves _packetDetail
    /// unchanged, so a packet that is already open stays open.
    /// </summary>
    private async Task ShowPacketAsync(long number)
    {
        if (_capture?.FilePath is not { Length: > 0 } path)
        {
            return;
        }

        try
        {
            var resolve = _resolveNames;
            var result = await InScopeAsync((services, ct) =>
                services.GetRequiredService<ICaptureAnalyzer>().GetPacketAsync(path, number, resolve, ct));

            if (result.IsFailure)
            {
                // Falls back to a fixed message when the result carries no error text.
                Toast.Error(result.Error ?? "That packet could not be decoded.");
                return;
            }

            // Success replaces whatever packet was open, which also moves the row highlight.
            _packetDetail = result.Value;
        }
        catch (Exception ex)
        {
            Toast.Error("That packet could not be decoded: " + ex.Message);
        }
    }

    /// <summary>
    /// Builds a display filter matching this flow in both directions. ip.addr (ipv6.addr for an
    /// IPv6 flow) matches either side, so swapping source and destination gives the same packets.
    /// </summary>
    private async Task FilterConversationAsync(CaptureConversation conversation)
    {
        // Any ':' in the source address selects the IPv6 field, and the destination is given the
        // same field.
        var addressField = conversation.SourceAddress.Contains(':') ? "ipv6.addr == " : "ip.addr == ";
        var clauses = new List<string>
        {
            addressField + conversation.SourceAddress,
            addressField + conversation.DestinationAddress,
        };

        // Port clauses are added only when both ports exist; otherwise the filter matches by
        // address alone.
        if (conversation.SourcePort is { } sourcePort && conversation.DestinationPort is { } destinationPort)
        {
            var transport = conversation.Protocol.Contains("UDP", StringComparison.OrdinalIgnoreCase) ? "udp" : "tcp";
            clauses.Add(transport + ".port == " + sourcePort.ToString(CultureInfo.InvariantCulture));
            clauses.Add(transport + ".port == " + destinationPort.ToString(CultureInfo.InvariantCulture));
        }

        // Joined with &&, so a packet must match every address and port clause.
        _displayFilter = string.Join(" && ", clauses);
        // The tab is set directly rather than through SelectTabAsync, so the load below always
        // runs, even when rows are already held.
        _tab = Tab.Packets;
        _packetOffset = 0;
        await LoadPacketsAsync();
    }

    /// <summary>
    /// Writes the packets that match the current filter to a new pcapng file next to the source
    /// file, then reports its name. It needs a file path and a non-blank filter.
    /// </summary>
    private async Task ExportFilteredAsync()
    {
        if (_capture?.FilePath is not { Length: > 0 } path || string.IsNullOrWhiteSpace(_displayFilter))
        {
            return;
        }

        // While the export runs, _busy disables Stop and Open in Wireshark; the export button
        // itself follows _loadingPackets.
        _busy = true;
        try
        {
            var filter = _displayFilter.Trim();
            // The new file goes in the source file's directory, or in
            // PlatformPaths.CaptureDirectory when GetDirectoryName returns null. Its name is the
            // source name without extension, then -filtered-, then the UTC time in yyyyMMddHHmmss
            // format: lan.pcapng becomes lan-filtered-<timestamp>.pcapng.
            var destination = Path.Combine(
                Path.GetDirectoryName(path) ?? PlatformPaths.CaptureDirectory,
                $"{Path.GetFileNameWithoutExtension(path)}-filtered-{DateTime.UtcNow:yyyyMMddHHmmss}.pcapng");

            var result = await InScopeAsync((services, ct) =>
                services.GetRequiredService<ICaptureAnalyzer>().ExportFilteredAsync(path, filter, destination, ct));

            if (result.IsFailure)
            {
                Toast.Error(result.Error ?? "The filtered export failed.");
                return;
            }

            // Only the file name of the returned path is shown.
            Toast.Success("The matching packets were written to " + Path.GetFileName(result.Value) + " on the server.");
        }
        catch (Exception ex)
        {
            Toast.Error("The filtered export failed: " + ex.Message);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Stops the running capture, then reloads the record and forces an analysis, so the page goes
    /// from the running banner to tabs with results. If the reload finds the capture inactive,
    /// LoadCaptureAsync also disposes the refresh timer.
    /// </summary>
    private async Task StopAsync()
    {
        _busy = true;
        try
        {
            var stopped = await ActAsync(
                async (services, ct) => await services.GetRequiredService<IPacketCaptureService>().StopAsync(Id, ct),
                "The capture was stopped.");

            // ActAsync reports success as a bool, and nothing is reloaded after a failed stop.
            if (stopped)
            {
                await LoadCaptureAsync();
                await AnalyseAsync(force: true);
            }
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Asks the browser, through the netmon.downloadUrl JavaScript function, to fetch this
    /// capture's download route from the API.
    /// </summary>
    private async Task DownloadAsync()
    {
        try
        {
            // A JSDisconnectedException is ignored because the browser connection is gone and no
            // toast could be shown; any other script error is reported in a toast.
            await JS.InvokeVoidAsync("netmon.downloadUrl", "/api/v1/captures/" + Id.ToString(CultureInfo.InvariantCulture) + "/download");
        }
        catch (JSDisconnectedException)
        {
        }
        catch (JSException ex)
        {
            Toast.Error("The download could not be started: " + ex.Message);
        }
    }

    /// <summary>
    /// Opens the capture in Wireshark with the current filter trimmed, or with no filter when it is
    /// blank. The success toast says the launch happens on the server console.
    /// </summary>
    private async Task OpenInWiresharkAsync()
    {
        if (_capture?.FilePath is not { Length: > 0 } path)
        {
            return;
        }

        _busy = true;
        try
        {
            var filter = string.IsNullOrWhiteSpace(_displayFilter) ? null : _displayFilter.Trim();
            await ActAsync(
                (services, ct) => services.GetRequiredService<IWiresharkIntegration>().OpenInWiresharkAsync(path, filter, ct),
                "Wireshark was launched on the server console.");
        }
        finally
        {
            _busy = false;
        }
    }

    private static string Endpoint(string address, int? port) =>
        port is { } value ? address + ":" + value.ToString(CultureInfo.InvariantCulture) : address;

    /// <summary>
    /// Maps a capture status to a badge CSS class. Pending and Running share accent, and any status
    /// not listed falls through to warn.
    /// </summary>
    private static string StatusClass(CaptureStatus status) => status switch
    {
        CaptureStatus.Pending or CaptureStatus.Running => "accent",
        CaptureStatus.Completed => "up",
        CaptureStatus.Failed => "down",
        CaptureStatus.Imported => "info",
        _ => "warn",
    };

    /// <summary>
    /// Severity is lower-cased first, so Warning, warn and WARN all map to warn, and any unknown
    /// severity gets accent.
    /// </summary>
    private static string ExpertClass(string severity) => severity.ToLowerInvariant() switch
    {
        "error" => "down",
        "warn" or "warning" => "warn",
        "note" => "info",
        _ => "accent",
    };

    /// <summary>
    /// Clamps to 0–100 and formats with at most one decimal in the invariant culture, so a CSS
    /// width is never negative or over full and always uses a dot: 42.57 becomes 42.6%, 12 becomes
    /// 12%, and 130 becomes 100%.
    /// </summary>
    private static string Percent(double value) =>
        Math.Clamp(value, 0d, 100d).ToString("0.#", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Invariant formatting means the text does not depend on the server culture.
    /// </summary>
    private static string Invariant(int value) => value.ToString(CultureInfo.InvariantCulture);

    private static string Invariant(long value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Blazor injection sets this before the component is used; the null! initializer only
    /// satisfies nullable analysis.
    /// </summary>
    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Pairs a tab key with its button label.
    /// </summary>
    private sealed record TabDefinition(Tab Key, string Title);

    /// <summary>
    /// Stored in _tab and matched by the render switch. The Tabs array, not this declaration order,
    /// sets the button order.
    /// </summary>
    private enum Tab
    {
        Summary,
        Protocols,
        Talkers,
        Conversations,
        Expert,
        Packets,
    }

    /// <summary>
    /// Applied to the class as CaptureDetail.InteractiveServerRenderMode. It gives the page the
    /// interactive server render mode, so its event handlers run on the server over the live
    /// connection.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
