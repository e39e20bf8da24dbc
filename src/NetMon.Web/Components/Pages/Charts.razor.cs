using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Web.Components.Charts;
using NetMon.Web.Components.Shared;

namespace NetMon.Web.Components.Pages;

/// <summary>
/// The instance's charts page. A selector picks a saved chart of the current instance, and the
/// page draws it: a time range, a refresh control, and -- for anyone who may edit the instance
/// -- a builder that adds, removes and retunes the charts. Printing and saving as an image,
/// PDF, SVG or CSV sit alongside.
///
/// <see cref="IInstanceChartService"/> builds the chart data; the page asks for it again when
/// the range, the selected chart or the instance changes, and on the chart's refresh timer.
///
/// This page only ever passes the current instance's id.
/// </summary>
[Authorize(Policy = "DeviceView")]
[Route("/charts")]
[Route("/charts/{ChartId:int}")]
[Charts.InteractiveServerRenderMode]
public class Charts : NetMonPage, IDisposable
{
    /// <summary>The element the export reads the rendered chart from; printing prints its container.</summary>
    private const string ChartElementId = "nm-chart-canvas";
    /// <summary>
    /// Id of the wrapper div that holds the print-only title block and the chart. That div is
    /// rendered only while a chart is selected. PrintAsync hands this same constant to the client
    /// print function, so the rendered id and the printed id cannot drift apart.
    /// </summary>
    private const string PrintAreaId = "nm-chart-print-area";

    /// <summary>
    /// The scale the chart is exported at. The picture is given its real pixel dimensions
    /// multiplied by two, so the PNG and PDF files are sharp rather than stretched from a small
    /// picture; the SVG export is unaffected, because SVG scales without loss.
    /// </summary>
    private const double ExportScale = 2.0;

    /// <summary>The most series one chart holds when devices are added in bulk.</summary>
    private const int MaxBulkSeries = 60;

    /// <summary>
    /// Shared instance selection. Its Changed event is subscribed in OnInitializedAsync and removed
    /// in Dispose. Its SelectedInstanceId decides which instance LoadInstanceAsync reads; when it
    /// is null, the service's default instance is used instead.
    /// </summary>
    [Inject] private InstanceSwitcher.InstanceState Selection { get; set; } = null!;
    /// <summary>
    /// Used for printing, rasterising, measuring, reading SVG markup and starting downloads. Each
    /// call names a function under the client's netmon namespace, so those function names must
    /// exist in the page's script for the calls to succeed.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>The chart a deep link asked for. Falls back to the instance's first chart.</summary>
    [Parameter] public int? ChartId { get; set; }

    /// <summary>
    /// The monitoring instance a deep link asked for, from the <c>?instanceId=</c> query
    /// string. Read here and handed to the instance selection.
    /// </summary>
    [SupplyParameterFromQuery(Name = "instanceId")]
    private int? InstanceIdFromQuery { get; set; }

    /// <summary>
    /// Id of the loaded instance, or 0 when no instance could be found. A value of 0 shows the
    /// "Choose an instance" empty state, disables the header buttons and makes CreateDefaultsAsync
    /// return early. SaveAsync writes this id into every chart it stores.
    /// </summary>
    private int _instanceId;
    /// <summary>
    /// Shown only in the print title block, next to the data window.
    /// </summary>
    private string _instanceName = string.Empty;
    /// <summary>
    /// The instance's charts, sorted by SortOrder and then by name ignoring case. Each load
    /// replaces the whole array rather than editing it in place. The selector, OpenCreate's next
    /// sort order and the chart-id lookups all read from it.
    /// </summary>
    private IReadOnlyList<InstanceChart> _charts = Array.Empty<InstanceChart>();
    /// <summary>
    /// The chart being drawn. It is either an element of _charts or null. It supplies the id for
    /// data fetches and exports. The print area, the chart component and the print notes are
    /// rendered only while it is set.
    /// </summary>
    private InstanceChart? _selected;

    /// <summary>Bound to the selector rather than to <see cref="_selected"/>, so opening a chart is one code path.</summary>
    private int _selectedId;
    /// <summary>
    /// Last data fetched for the selected chart. It is null before the first fetch or when nothing
    /// is selected, and in that case the print and export buttons are disabled. Its FromUtc and
    /// ToUtc fill the print title block and the export request.
    /// </summary>
    private ChartData? _data;
    /// <summary>
    /// Minutes shown in the range selector, starting at 360. Each load and each chart switch
    /// overwrite it with the chart's stored range snapped by NearestRange. A user pick overwrites
    /// it with the picked option.
    /// </summary>
    private int _rangeMinutes = 6 * 60;
    /// <summary>
    /// False until the user picks from the range selector. While it is false, _rangeMinutes only
    /// affects what the selector displays, not which window is fetched. Loading the instance or
    /// switching charts sets it back to false.
    /// </summary>
    private bool _rangePicked;

    /// <summary>
    /// Devices of the loaded instance, from a single search page of up to 1000 sorted by name. They
    /// fill each series row's device picker and drive the bulk action. AddSeries uses the first one
    /// as its default device.
    /// </summary>
    private IReadOnlyList<Device> _devices = Array.Empty<Device>();
    /// <summary>
    /// Interface lists per device id, filled lazily by EnsureInterfacesLoadedAsync. Nothing in this
    /// class clears it, so entries fetched for devices of an earlier instance stay in the
    /// dictionary after the instance changes.
    /// </summary>
    private readonly Dictionary<int, IReadOnlyList<NetMon.Core.Domain.Entities.NetworkInterface>> _interfacesByDevice = new();

    // The chart editor.
    private bool _editorOpen;
    /// <summary>
    /// True while SaveAsync is running. It disables the save button and changes its caption to
    /// "Saving" until the finally block resets it.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Set by ExportAsync and CreateDefaultsAsync for the length of their work and cleared in their
    /// finally blocks. While set, it disables the refresh, print, export and starter-chart buttons.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Message shown at the top of the editor. SaveAsync clears it first. Validation failures,
    /// service failures and caught exceptions set it, and each of those paths leaves the modal open
    /// so the user can correct the input.
    /// </summary>
    private string? _editorError;
    /// <summary>
    /// The chart the editor inputs write into through two-way bindings. For an edit it holds a
    /// freshly fetched copy, not the object in _charts. As a result, typed changes do not appear on
    /// the page until a save reloads the list.
    /// </summary>
    private InstanceChart _editor = new();
    /// <summary>
    /// Working list of series for the editor, rendered by position. SaveAsync renumbers the series
    /// and assigns the list to the chart's Series before the chart is stored.
    /// </summary>
    private List<InstanceChartSeries> _series = new();
    /// <summary>
    /// When set, the delete confirmation dialog renders for this chart. Cancelling the dialog,
    /// closing the editor or opening the editor clears it. DeleteAsync clears it before it calls
    /// the service.
    /// </summary>
    private InstanceChart? _deleteTarget;

    // The metric the bulk "every device" action adds.
    private MetricKind _bulkMetricKind = MetricKind.BandwidthInBytesPerSecond;

    // Export.
    private string? _exportMessage;
    /// <summary>
    /// Chooses the alert style for _exportMessage: danger when true, success otherwise. It is reset
    /// to false at the start of each export.
    /// </summary>
    private bool _exportFailed;

    // Auto refresh.
    private System.Threading.Timer? _timer;

    // Editor values kept apart from the entity until the chart is saved.
    private double? _yAxisMin;
    private double? _yAxisMax;
    private double? _thresholdLine;

    /// <summary>
    /// Builds the page by hand with RenderTreeBuilder. Each integer argument is a sequence number
    /// that must stay the same for the same source location on every render, so the diff can match
    /// old and new frames. New elements need new numbers; renumbering existing calls makes the diff
    /// treat them as different content.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sets the browser tab title through the PageTitle component. The text and the product
        // name are added as two separate pieces of content.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "Charts — ");
            title.AddContent(3, "NetMon");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n\n");

        // Page header. The buttons inside it appear only for users who pass the DeviceEdit policy,
        // because AuthorizeView renders its ChildContent only when the policy succeeds.
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "nm-page-head");
        builder.AddMarkupContent(7, "<h1>Charts</h1>\n    ");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "nm-page-actions");
        builder.OpenComponent<AuthorizeView>(10);
        builder.AddComponentParameter(11, "Policy", "DeviceEdit");
        builder.AddAttribute(12, "ChildContent", (RenderFragment<AuthenticationState>)(_ => actions =>
        {
            actions.OpenElement(13, "button");
            actions.AddAttribute(14, "type", "button");
            actions.AddAttribute(15, "class", "nm-btn nm-btn-sm");
            // Creating the callback with this as receiver makes the page re-render once the
            // handler finishes. That re-render is how the cleared _busy flag and the reloaded
            // chart list reach the screen.
            actions.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateDefaultsAsync));
            // Blazor leaves out a disabled attribute whose value is false. The starter-chart
            // button is therefore disabled only while a job is busy or when no instance is loaded.
            actions.AddAttribute(17, "disabled", _busy || _instanceId == 0);
            actions.AddMarkupContent(18, "\n                Add starter charts\n            ");
            actions.CloseElement();
            actions.AddMarkupContent(19, "\n            ");
            actions.OpenElement(20, "button");
            actions.AddAttribute(21, "type", "button");
            actions.AddAttribute(22, "class", "nm-btn nm-btn-primary nm-btn-sm");
            actions.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreate));
            // New chart needs only a loaded instance. Unlike the starter-chart button, it stays
            // enabled while _busy is set.
            actions.AddAttribute(24, "disabled", _instanceId == 0);
            actions.AddMarkupContent(25, "\n                New chart\n            ");
            actions.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n\n");

        // Instance picker shown on every visit. A pick there goes through the shared selection,
        // whose Changed event reloads this page.
        builder.OpenComponent<InstanceSwitcher>(27);
        builder.AddComponentParameter(28, "AlwaysVisible", true);
        builder.CloseComponent();

        // When the base page reports a load error, it is shown above the body. The body below
        // still renders from whatever the fields hold.
        if (LoadError is not null)
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "nm-alert danger");
            builder.AddAttribute(31, "role", "alert");
            builder.AddContent(32, "The charts could not be loaded: ");
            builder.AddContent(33, LoadError);
            builder.CloseElement();
        }

        builder.OpenComponent<LoadingBlock>(34);
        // The loading block covers the body only while a load runs and no charts are in memory. A
        // reload of an instance that already shows charts keeps them on screen instead of blanking
        // the page.
        builder.AddComponentParameter(35, "Loading", Loading && _charts.Count == 0);
        builder.AddComponentParameter(36, "Message", "Reading the charts");
        builder.AddAttribute(37, "ChildContent", (RenderFragment)BuildChartsBody);
        builder.CloseComponent();
        // The numbering jumps to 184. The numbers 38 to 183 are used in BuildChartsBody and 191 to
        // 653 in BuildEditor, so each number in this class stands for one source location.
        builder.AddMarkupContent(184, "\n\n");

        // The modal is always added, with Visible tied to _editorOpen. Its title reads "New chart"
        // while the editor holds an unsaved chart with id 0, and otherwise names the chart being
        // edited.
        builder.OpenComponent<Modal>(185);
        builder.AddComponentParameter(186, "Visible", _editorOpen);
        builder.AddComponentParameter(187, "Size", "xwide");
        builder.AddComponentParameter(188, "Title", _editor.Id == 0 ? "New chart" : "Edit " + _editor.EffectiveTitle);
        builder.AddComponentParameter(189, "OnClose", EventCallback.Factory.Create(this, CloseEditor));
        builder.AddAttribute(190, "ChildContent", (RenderFragment)BuildEditor);
        builder.CloseComponent();

        // The confirm dialog is rendered only while a delete target is set. Confirming runs
        // DeleteAsync, and cancelling only clears the target.
        if (_deleteTarget is not null)
        {
            builder.OpenComponent<ConfirmDialog>(654);
            builder.AddComponentParameter(655, "Title", "Delete this chart?");
            builder.AddComponentParameter(656, "Message", _deleteTarget.EffectiveTitle + " will be removed. The metrics it draws are not affected.");
            builder.AddComponentParameter(657, "ConfirmText", "Delete chart");
            builder.AddComponentParameter(658, "Danger", true);
            builder.AddComponentParameter(659, "OnConfirm", EventCallback.Factory.Create(this, DeleteAsync));
            builder.AddComponentParameter(660, "OnCancel", EventCallback.Factory.Create(this, () => { _deleteTarget = null; }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Renders one of three states, in this order: no instance, an instance with no charts, or the
    /// toolbar with the selected chart. The early returns keep the toolbar, the export alert and
    /// the chart from rendering until at least one chart exists.
    /// </summary>
    private void BuildChartsBody(RenderTreeBuilder builder)
    {
        if (_instanceId == 0)
        {
            builder.OpenComponent<EmptyState>(38);
            builder.AddComponentParameter(39, "Title", "Choose an instance");
            builder.AddComponentParameter(40, "Description", "Charts belong to a monitoring instance. Pick one above to see or build its charts.");
            builder.CloseComponent();
            return;
        }

        if (_charts.Count == 0)
        {
            builder.OpenComponent<EmptyState>(41);
            builder.AddComponentParameter(42, "Title", "No charts in this instance");
            builder.AddComponentParameter(43, "Description", "Build one from any device, interface and metric, or let NetMon add a starter set.");
            // The empty state offers the same two actions as the header, again only to DeviceEdit
            // users. Here New chart has no disabled state, because this path is reached only with
            // a non-zero instance id.
            builder.AddAttribute(44, "Actions", (RenderFragment)(empty =>
            {
                empty.OpenComponent<AuthorizeView>(45);
                empty.AddComponentParameter(46, "Policy", "DeviceEdit");
                empty.AddAttribute(47, "ChildContent", (RenderFragment<AuthenticationState>)(_ => actions =>
                {
                    actions.OpenElement(48, "button");
                    actions.AddAttribute(49, "type", "button");
                    actions.AddAttribute(50, "class", "nm-btn");
                    actions.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateDefaultsAsync));
                    actions.AddAttribute(52, "disabled", _busy);
                    actions.AddContent(53, "Add starter charts");
                    actions.CloseElement();
                    actions.AddMarkupContent(54, "\n                    ");
                    actions.OpenElement(55, "button");
                    actions.AddAttribute(56, "type", "button");
                    actions.AddAttribute(57, "class", "nm-btn nm-btn-primary");
                    actions.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreate));
                    actions.AddContent(59, "New chart");
                    actions.CloseElement();
                }));
                empty.CloseComponent();
            }));
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "nm-toolbar");
        builder.AddMarkupContent(62, "<label class=\"nm-label nm-nowrap\" for=\"chart-selected\">Chart</label>\n            ");
        // The chart selector is not bound two ways. Its value comes from _selectedId, and changes
        // go through OnChartChangedAsync, which also resets the range and the refresh timer.
        builder.OpenElement(63, "select");
        builder.AddAttribute(64, "id", "chart-selected");
        builder.AddAttribute(65, "class", "nm-input");
        builder.AddAttribute(66, "value", _selectedId);
        builder.AddAttribute(67, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnChartChangedAsync));
        foreach (var chart in _charts)
        {
            builder.OpenElement(68, "option");
            builder.AddAttribute(69, "value", chart.Id);
            builder.AddContent(70, chart.EffectiveTitle);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(71, "\n\n            ");
        builder.AddMarkupContent(72, "<label class=\"nm-label nm-nowrap\" for=\"chart-range\">Range</label>\n            ");
        // The range selector shows _rangeMinutes. Loads and chart switches snap that value to one
        // of Ranges, so the browser finds a matching option to show.
        builder.OpenElement(73, "select");
        builder.AddAttribute(74, "id", "chart-range");
        builder.AddAttribute(75, "class", "nm-input");
        builder.AddAttribute(76, "value", _rangeMinutes);
        builder.AddAttribute(77, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnRangeChangedAsync));
        foreach (var option in Ranges)
        {
            builder.OpenElement(78, "option");
            builder.AddAttribute(79, "value", option.Minutes);
            builder.AddContent(80, option.Title);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(81, "\n\n            <span class=\"nm-spacer\"></span>\n\n            ");

        builder.OpenElement(82, "span");
        builder.AddAttribute(83, "class", "nm-btn-group");
        builder.OpenElement(84, "button");
        builder.AddAttribute(85, "type", "button");
        builder.AddAttribute(86, "class", "nm-btn nm-btn-sm");
        // The explicit Func<Task> selects the overload without parameters, which reloads with the
        // spinner shown.
        builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(ReloadDataAsync)));
        builder.AddAttribute(88, "disabled", _busy);
        builder.AddContent(89, "Refresh");
        builder.CloseElement();
        builder.AddMarkupContent(90, "\n                ");
        builder.OpenElement(91, "button");
        builder.AddAttribute(92, "type", "button");
        builder.AddAttribute(93, "class", "nm-btn nm-btn-sm");
        builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrintAsync));
        // Print and every export stay disabled until data has been fetched, and also while an
        // export or starter-chart job is running.
        builder.AddAttribute(95, "disabled", _busy || _data is null);
        builder.AddContent(96, "Print");
        builder.CloseElement();
        builder.AddMarkupContent(97, "\n                ");
        builder.OpenElement(98, "button");
        builder.AddAttribute(99, "type", "button");
        builder.AddAttribute(100, "class", "nm-btn nm-btn-sm");
        // Each export button captures its format in a lambda. All four buttons share ExportAsync,
        // which branches on that format.
        builder.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExportAsync(ChartExportFormat.Png)));
        builder.AddAttribute(102, "disabled", _busy || _data is null);
        builder.AddContent(103, "Save as image");
        builder.CloseElement();
        builder.AddMarkupContent(104, "\n                ");
        builder.OpenElement(105, "button");
        builder.AddAttribute(106, "type", "button");
        builder.AddAttribute(107, "class", "nm-btn nm-btn-sm");
        builder.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExportAsync(ChartExportFormat.Pdf)));
        builder.AddAttribute(109, "disabled", _busy || _data is null);
        builder.AddContent(110, "Save as PDF");
        builder.CloseElement();
        builder.AddMarkupContent(111, "\n                ");
        builder.OpenElement(112, "button");
        builder.AddAttribute(113, "type", "button");
        builder.AddAttribute(114, "class", "nm-btn nm-btn-sm");
        builder.AddAttribute(115, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExportAsync(ChartExportFormat.Svg)));
        builder.AddAttribute(116, "disabled", _busy || _data is null);
        builder.AddContent(117, "SVG");
        builder.CloseElement();
        builder.AddMarkupContent(118, "\n                ");
        builder.OpenElement(119, "button");
        builder.AddAttribute(120, "type", "button");
        builder.AddAttribute(121, "class", "nm-btn nm-btn-sm");
        builder.AddAttribute(122, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExportAsync(ChartExportFormat.Csv)));
        builder.AddAttribute(123, "disabled", _busy || _data is null);
        builder.AddContent(124, "CSV");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(125, "\n\n            ");

        // Edit and Delete act on the selected chart, so they are disabled when none is selected.
        // Users without DeviceEdit do not see them at all.
        builder.OpenComponent<AuthorizeView>(126);
        builder.AddComponentParameter(127, "Policy", "DeviceEdit");
        builder.AddAttribute(128, "ChildContent", (RenderFragment<AuthenticationState>)(_ => actions =>
        {
            actions.OpenElement(129, "button");
            actions.AddAttribute(130, "type", "button");
            actions.AddAttribute(131, "class", "nm-btn nm-btn-sm");
            actions.AddAttribute(132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenEditAsync));
            actions.AddAttribute(133, "disabled", _selected is null);
            actions.AddContent(134, "Edit");
            actions.CloseElement();
            actions.AddMarkupContent(135, "\n                ");
            actions.OpenElement(136, "button");
            actions.AddAttribute(137, "type", "button");
            actions.AddAttribute(138, "class", "nm-btn nm-btn-sm nm-btn-danger");
            actions.AddAttribute(139, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
            actions.AddAttribute(140, "disabled", _selected is null);
            actions.AddContent(141, "Delete");
            actions.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        // Result of the last export. It is cleared when a new export starts and when the chart
        // changes.
        if (_exportMessage is not null)
        {
            builder.OpenElement(142, "div");
            builder.AddAttribute(143, "class", "nm-alert " + (_exportFailed ? "danger" : "success"));
            builder.AddAttribute(144, "role", "status");
            builder.AddContent(145, _exportMessage);
            builder.CloseElement();
        }

        // Everything inside this div is what PrintAsync prints: the title block marked print-only,
        // then the chart.
        if (_selected is not null)
        {
            builder.OpenElement(146, "div");
            builder.AddAttribute(147, "id", PrintAreaId);
            builder.OpenElement(148, "div");
            builder.AddAttribute(149, "class", "nm-print-only");
            builder.OpenElement(150, "div");
            builder.AddAttribute(151, "class", "nm-bold");
            builder.AddContent(152, _selected.EffectiveTitle);
            builder.CloseElement();
            builder.AddMarkupContent(153, "\n                    ");
            builder.OpenElement(154, "div");
            builder.AddAttribute(155, "class", "nm-small");
            builder.AddContent(156, _instanceName);
            builder.AddMarkupContent(157, " — ");
            // Before data arrives, FormatUtc receives null. The window printed is the one the
            // fetched data reports, not the value in the range selector.
            builder.AddContent(158, Formatting.FormatUtc(_data?.FromUtc));
            builder.AddContent(159, " to ");
            builder.AddContent(160, Formatting.FormatUtc(_data?.ToUtc));
            builder.CloseElement();
            builder.AddMarkupContent(161, "\n                    ");
            builder.OpenElement(162, "div");
            builder.AddAttribute(163, "class", "nm-small");
            builder.AddContent(164, "NetMon");
            builder.AddContent(165, " ");
            builder.AddContent(166, NetMon.Core.Common.NetMonInfo.Version);
            builder.AddMarkupContent(167, " — Developed by ");
            builder.AddContent(168, "RalmeVo");
            builder.AddMarkupContent(169, " — ");
            builder.AddContent(170, "Copyright © 2026 RalmeVo. All rights reserved.");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(171, "\n\n                ");

            // The chart is given the fixed ElementId, which is the element the export JavaScript
            // reads. Its OnRefreshRequested callback reloads with the spinner shown.
            builder.OpenComponent<TimeSeriesChart>(172);
            builder.AddComponentParameter(173, "Definition", _selected);
            builder.AddComponentParameter(174, "Data", _data);
            builder.AddComponentParameter(175, "Height", _selected.Height);
            builder.AddComponentParameter(176, "ElementId", ChartElementId);
            builder.AddComponentParameter(177, "ShowLegend", _selected.ShowLegend);
            builder.AddComponentParameter(178, "ShowStatistics", _selected.ShowStatistics);
            builder.AddComponentParameter(179, "ShowTooltips", _selected.ShowTooltips);
            builder.AddComponentParameter(180, "OnRefreshRequested", EventCallback.Factory.Create(this, new Func<Task>(ReloadDataAsync)));
            builder.CloseComponent();
            builder.CloseElement();

            // Notes appear only when they contain visible text. They sit after the print area div
            // has been closed.
            if (!string.IsNullOrWhiteSpace(_selected.PrintNotes))
            {
                builder.OpenElement(181, "p");
                builder.AddAttribute(182, "class", "nm-small nm-muted nm-mt");
                builder.AddContent(183, _selected.PrintNotes);
                builder.CloseElement();
            }
        }
    }

    /// <summary>
    /// Renders the editor form. Most inputs bind two ways to _editor through CreateBinder and
    /// SetUpdatesAttributeName, so each change updates the object at once. The series rows use
    /// plain change handlers addressed by index. The axis limits and the threshold bind to the
    /// separate nullable fields.
    /// </summary>
    private void BuildEditor(RenderTreeBuilder builder)
    {
        if (_editorError is not null)
        {
            builder.OpenElement(191, "div");
            builder.AddAttribute(192, "class", "nm-alert danger");
            builder.AddAttribute(193, "role", "alert");
            builder.AddContent(194, _editorError);
            builder.CloseElement();
        }

        builder.OpenElement(195, "div");
        builder.AddAttribute(196, "class", "nm-form-grid");
        builder.OpenElement(197, "div");
        builder.AddAttribute(198, "class", "nm-field");
        builder.AddMarkupContent(199, "<label class=\"nm-label\" for=\"chart-name\">Name</label>\n            ");
        builder.OpenElement(200, "input");
        builder.AddAttribute(201, "id", "chart-name");
        builder.AddAttribute(202, "class", "nm-input");
        builder.AddAttribute(203, "placeholder", "WAN throughput");
        builder.AddAttribute(204, "value", BindConverter.FormatValue(_editor.Name));
        builder.AddAttribute(205, "onchange", EventCallback.Factory.CreateBinder(this, value => _editor.Name = value, _editor.Name));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(206, "\n\n        ");
        builder.OpenElement(207, "div");
        builder.AddAttribute(208, "class", "nm-field");
        builder.AddMarkupContent(209, "<label class=\"nm-label\" for=\"chart-type\">Chart type</label>\n            ");
        builder.OpenElement(210, "select");
        builder.AddAttribute(211, "id", "chart-type");
        builder.AddAttribute(212, "class", "nm-input");
        builder.AddAttribute(213, "value", BindConverter.FormatValue<ChartType>(_editor.ChartType));
        builder.AddAttribute(214, "onchange", EventCallback.Factory.CreateBinder<ChartType>(this, value => _editor.ChartType = value, _editor.ChartType));
        builder.SetUpdatesAttributeName("value");
        foreach (var type in Enum.GetValues<ChartType>())
        {
            builder.OpenElement(215, "option");
            builder.AddAttribute(216, "value", type);
            builder.AddContent(217, ChartTypeTitle(type));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(218, "\n\n    ");

        builder.OpenElement(219, "div");
        builder.AddAttribute(220, "class", "nm-form-grid");
        builder.OpenElement(221, "div");
        builder.AddAttribute(222, "class", "nm-field");
        builder.AddMarkupContent(223, "<label class=\"nm-label\" for=\"chart-title\">Title shown above the chart <span class=\"nm-muted\">(optional)</span></label>\n            ");
        builder.OpenElement(224, "input");
        builder.AddAttribute(225, "id", "chart-title");
        builder.AddAttribute(226, "class", "nm-input");
        builder.AddAttribute(227, "value", BindConverter.FormatValue(_editor.Title));
        builder.AddAttribute(228, "onchange", EventCallback.Factory.CreateBinder(this, value => _editor.Title = value, _editor.Title));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(229, "\n\n        ");
        builder.OpenElement(230, "div");
        builder.AddAttribute(231, "class", "nm-field");
        builder.AddMarkupContent(232, "<label class=\"nm-label\" for=\"chart-subtitle\">Subtitle</label>\n            ");
        builder.OpenElement(233, "input");
        builder.AddAttribute(234, "id", "chart-subtitle");
        builder.AddAttribute(235, "class", "nm-input");
        builder.AddAttribute(236, "value", BindConverter.FormatValue(_editor.Subtitle));
        builder.AddAttribute(237, "onchange", EventCallback.Factory.CreateBinder(this, value => _editor.Subtitle = value, _editor.Subtitle));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(238, "\n\n    ");

        builder.AddMarkupContent(239, "<h3>Series</h3>");
        if (_series.Count == 0)
            builder.AddMarkupContent(240, "<p class=\"nm-hint\">Add at least one series. A chart with no series has nothing to draw.</p>");

        builder.OpenElement(241, "div");
        builder.AddAttribute(242, "class", "nm-table-wrap");
        builder.OpenElement(243, "table");
        builder.AddAttribute(244, "class", "nm-table nm-table-compact");
        builder.AddMarkupContent(245, "<thead><tr><th>Device</th>\n                    <th>Interface</th>\n                    <th>Metric</th>\n                    <th>Label</th>\n                    <th>Axis</th>\n                    <th>Colour</th>\n                    <th></th></tr></thead>\n            ");
        builder.OpenElement(246, "tbody");
        // Each row copies the loop index into position, because a lambda that captured i would see
        // its final value once the loop ends. The row's series object is captured too, so the
        // label and colour handlers write to the object shown even if the list changes later.
        for (var i = 0; i < _series.Count; i++)
        {
            var position = i;
            var series = _series[position];

            builder.OpenElement(247, "tr");
            builder.OpenElement(248, "td");
            builder.OpenElement(249, "select");
            builder.AddAttribute(250, "class", "nm-input");
            // A series with no device shows 0, which selects the "Choose a device" option.
            builder.AddAttribute(251, "value", series.DeviceId.GetValueOrDefault());
            builder.AddAttribute(252, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnSeriesDeviceChangedAsync(position, e.Value?.ToString())));
            builder.OpenElement(253, "option");
            builder.AddAttribute(254, "value", "0");
            builder.AddContent(255, "Choose a device");
            builder.CloseElement();
            foreach (var device in _devices)
            {
                builder.OpenElement(256, "option");
                builder.AddAttribute(257, "value", device.Id);
                builder.AddContent(258, device.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(259, "\n                        ");

            builder.OpenElement(260, "td");
            builder.OpenElement(261, "select");
            builder.AddAttribute(262, "class", "nm-input");
            builder.AddAttribute(263, "value", series.InterfaceId.GetValueOrDefault());
            builder.AddAttribute(264, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnSeriesInterfaceChanged(position, e.Value?.ToString())));
            builder.OpenElement(265, "option");
            builder.AddAttribute(266, "value", "0");
            builder.AddContent(267, "Whole device");
            builder.CloseElement();
            // Interface options come from the cache. For a device whose interfaces have not been
            // fetched yet, only "Whole device" appears.
            foreach (var networkInterface in InterfacesFor(series.DeviceId))
            {
                builder.OpenElement(268, "option");
                builder.AddAttribute(269, "value", networkInterface.Id);
                builder.AddContent(270, networkInterface.DisplayName);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(271, "\n                        ");

            builder.OpenElement(272, "td");
            builder.OpenElement(273, "select");
            builder.AddAttribute(274, "class", "nm-input");
            builder.AddAttribute(275, "value", series.MetricKind);
            builder.AddAttribute(276, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnSeriesMetricChanged(position, e.Value?.ToString())));
            foreach (var kind in Enum.GetValues<MetricKind>())
            {
                builder.OpenElement(277, "option");
                builder.AddAttribute(278, "value", kind);
                // Metrics are listed by their enum names. OnSeriesMetricChanged parses the chosen
                // value back with Enum.TryParse.
                builder.AddContent(279, kind);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(280, "\n                        ");

            builder.OpenElement(281, "td");
            builder.OpenElement(282, "input");
            builder.AddAttribute(283, "class", "nm-input");
            builder.AddAttribute(284, "value", series.Label);
            builder.AddAttribute(285, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { series.Label = e.Value?.ToString(); }));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(286, "\n                        ");

            builder.OpenElement(287, "td");
            builder.OpenElement(288, "select");
            builder.AddAttribute(289, "class", "nm-input");
            builder.AddAttribute(290, "value", series.Axis);
            builder.AddAttribute(291, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnSeriesAxisChanged(position, e.Value?.ToString())));
            builder.OpenElement(292, "option");
            builder.AddAttribute(293, "value", ChartAxis.Left);
            builder.AddContent(294, "Left");
            builder.CloseElement();
            builder.AddMarkupContent(295, "\n                                ");
            builder.OpenElement(296, "option");
            builder.AddAttribute(297, "value", ChartAxis.Right);
            builder.AddContent(298, "Right");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(299, "\n                        ");

            builder.OpenElement(300, "td");
            builder.OpenElement(301, "input");
            builder.AddAttribute(302, "class", "nm-input");
            builder.AddAttribute(303, "type", "color");
            // A series with no stored colour shows the palette colour for its position, wrapping
            // with the modulo. For example, with a palette of 8 colours the tenth row, position 9,
            // shows colour 1. That colour is stored only if the user changes the picker.
            builder.AddAttribute(304, "value", series.Color ?? ChartPalette.Colors[position % ChartPalette.Colors.Count]);
            builder.AddAttribute(305, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { series.Color = e.Value?.ToString(); }));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(306, "\n                        ");

            builder.OpenElement(307, "td");
            builder.AddAttribute(308, "class", "nm-right");
            builder.OpenElement(309, "button");
            builder.AddAttribute(310, "type", "button");
            builder.AddAttribute(311, "class", "nm-btn nm-btn-sm nm-btn-danger");
            // Removes the row by its captured position. RemoveSeries checks the index first,
            // because the list can change between render and click.
            builder.AddAttribute(312, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveSeries(position)));
            builder.AddContent(313, "Remove");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(314, "\n\n    ");

        builder.OpenElement(315, "div");
        builder.AddAttribute(316, "class", "nm-series-actions nm-mt");
        builder.OpenElement(317, "button");
        builder.AddAttribute(318, "type", "button");
        builder.AddAttribute(319, "class", "nm-btn nm-btn-sm");
        builder.AddAttribute(320, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddSeries));
        builder.AddContent(321, "Add a series");
        builder.CloseElement();
        builder.AddMarkupContent(322, "\n\n        ");
        builder.OpenElement(323, "span");
        builder.AddAttribute(324, "class", "nm-series-bulk");
        builder.OpenElement(325, "select");
        builder.AddAttribute(326, "class", "nm-input nm-input-sm");
        builder.AddAttribute(327, "aria-label", "Metric to add for every device");
        // The bulk metric select binds two ways to _bulkMetricKind and offers only the shorter
        // CommonMetricKinds list.
        builder.AddAttribute(328, "value", BindConverter.FormatValue<MetricKind>(_bulkMetricKind));
        builder.AddAttribute(329, "onchange", EventCallback.Factory.CreateBinder<MetricKind>(this, value => _bulkMetricKind = value, _bulkMetricKind));
        builder.SetUpdatesAttributeName("value");
        foreach (var kind in CommonMetricKinds)
        {
            builder.OpenElement(330, "option");
            builder.AddAttribute(331, "value", kind);
            builder.AddContent(332, kind);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(333, "\n            ");
        builder.OpenElement(334, "button");
        builder.AddAttribute(335, "type", "button");
        builder.AddAttribute(336, "class", "nm-btn nm-btn-sm");
        builder.AddAttribute(337, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAllDevices));
        builder.AddAttribute(338, "disabled", _devices.Count == 0);
        // The tooltip and the count in the button label both use the number of loaded devices.
        // With no devices the button is disabled.
        builder.AddAttribute(339, "title", _devices.Count == 0 ? "This instance has no devices yet" : $"Add one series per device in this instance, {_devices.Count} in total");
        builder.AddMarkupContent(340, "\n                Add every device in this instance");
        builder.AddContent(341, _devices.Count > 0 ? " (" + _devices.Count.ToString(CultureInfo.InvariantCulture) + ")" : string.Empty);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(342, "\n\n    ");

        builder.AddMarkupContent(343, "<h3>Time and sampling</h3>\n\n    ");
        builder.OpenElement(344, "div");
        builder.AddAttribute(345, "class", "nm-form-grid");
        builder.OpenElement(346, "div");
        builder.AddAttribute(347, "class", "nm-field");
        builder.AddMarkupContent(348, "<label class=\"nm-label\" for=\"chart-range-minutes\">Default range <span class=\"nm-muted\">(minutes)</span></label>\n            ");
        builder.OpenElement(349, "input");
        builder.AddAttribute(350, "id", "chart-range-minutes");
        builder.AddAttribute(351, "class", "nm-input");
        builder.AddAttribute(352, "type", "number");
        // min and max are only hints for the browser's number input. SaveAsync itself checks only
        // the name and the series count before saving.
        builder.AddAttribute(353, "min", "5");
        builder.AddAttribute(354, "max", "525600");
        builder.AddAttribute(355, "value", BindConverter.FormatValue(_editor.RangeMinutes, CultureInfo.InvariantCulture));
        // Bound with the invariant culture, so the number text does not depend on the server's
        // culture settings.
        builder.AddAttribute(356, "onchange", EventCallback.Factory.CreateBinder(this, value => _editor.RangeMinutes = value, _editor.RangeMinutes, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(357, "\n\n        ");
        builder.OpenElement(358, "div");
        builder.AddAttribute(359, "class", "nm-field");
        builder.AddMarkupContent(360, "<label class=\"nm-label\" for=\"chart-max-points\">Maximum points</label>\n            ");
        builder.OpenElement(361, "input");
        builder.AddAttribute(362, "id", "chart-max-points");
        builder.AddAttribute(363, "class", "nm-input");
        builder.AddAttribute(364, "type", "number");
        builder.AddAttribute(365, "min", "50");
        builder.AddAttribute(366, "max", "5000");
        builder.AddAttribute(367, "value", BindConverter.FormatValue(_editor.MaxPoints, CultureInfo.InvariantCulture));
        builder.AddAttribute(368, "onchange", EventCallback.Factory.CreateBinder(this, value => _editor.MaxPoints = value, _editor.MaxPoints, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(369, "\n\n    ");

        builder.OpenElement(370, "div");
        builder.AddAttribute(371, "class", "nm-form-grid");
        builder.OpenElement(372, "div");
        builder.AddAttribute(373, "class", "nm-field");
        builder.AddMarkupContent(374, "<label class=\"nm-label\" for=\"chart-rollup\">Rollup</label>\n            ");
        builder.OpenElement(375, "select");
        builder.AddAttribute(376, "id", "chart-rollup");
        builder.AddAttribute(377, "class", "nm-input");
        // Rollup is nullable. Null is shown as an empty value, which selects the "Choose
        // automatically" option.
        builder.AddAttribute(378, "value", _editor.Rollup?.ToString() ?? string.Empty);
        builder.AddAttribute(379, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnRollupChanged));
        builder.OpenElement(380, "option");
        // AddAttribute with a name only writes a value attribute with no text. This option's value
        // is therefore empty rather than its label.
        builder.AddAttribute(381, "value");
        builder.AddContent(382, "Choose automatically");
        builder.CloseElement();
        foreach (var interval in Enum.GetValues<RollupInterval>())
        {
            builder.OpenElement(383, "option");
            builder.AddAttribute(384, "value", interval);
            builder.AddContent(385, interval);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(386, "\n\n        ");
        builder.OpenElement(387, "div");
        builder.AddAttribute(388, "class", "nm-field");
        builder.AddMarkupContent(389, "<label class=\"nm-label\" for=\"chart-refresh\">Refresh every <span class=\"nm-muted\">(seconds, 0 for manual)</span></label>\n            ");
        builder.OpenElement(390, "input");
        builder.AddAttribute(391, "id", "chart-refresh");
        builder.AddAttribute(392, "class", "nm-input");
        builder.AddAttribute(393, "type", "number");
        builder.AddAttribute(394, "min", "0");
        builder.AddAttribute(395, "max", "3600");
        // A value of 0 or less means manual refresh. ScheduleAutoRefresh then creates no timer.
        builder.AddAttribute(396, "value", BindConverter.FormatValue(_editor.RefreshSeconds, CultureInfo.InvariantCulture));
        builder.AddAttribute(397, "onchange", EventCallback.Factory.CreateBinder(this, value => _editor.RefreshSeconds = value, _editor.RefreshSeconds, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(398, "\n\n    ");

        builder.AddMarkupContent(399, "<h3>Appearance</h3>\n\n    ");
        builder.OpenElement(400, "div");
        builder.AddAttribute(401, "class", "nm-form-grid");
        builder.OpenElement(402, "div");
        builder.AddAttribute(403, "class", "nm-field");
        builder.AddMarkupContent(404, "<label class=\"nm-label\" for=\"chart-y-label\">Left axis label</label>\n            ");
        builder.OpenElement(405, "input");
        builder.AddAttribute(406, "id", "chart-y-label");
        builder.AddAttribute(407, "class", "nm-input");
        builder.AddAttribute(408, "value", BindConverter.FormatValue(_editor.YAxisLabel));
        builder.AddAttribute(409, "onchange", EventCallback.Factory.CreateBinder(this, value => _editor.YAxisLabel = value, _editor.YAxisLabel));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(410, "\n\n        ");
        builder.OpenElement(411, "div");
        builder.AddAttribute(412, "class", "nm-field");
        builder.AddMarkupContent(413, "<label class=\"nm-label\" for=\"chart-y2-label\">Right axis label</label>\n            ");
        builder.OpenElement(414, "input");
        builder.AddAttribute(415, "id", "chart-y2-label");
        builder.AddAttribute(416, "class", "nm-input");
        builder.AddAttribute(417, "value", BindConverter.FormatValue(_editor.SecondaryYAxisLabel));
        builder.AddAttribute(418, "onchange", EventCallback.Factory.CreateBinder(this, value => _editor.SecondaryYAxisLabel = value, _editor.SecondaryYAxisLabel));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(419, "\n\n    ");

        builder.OpenElement(420, "div");
        builder.AddAttribute(421, "class", "nm-form-grid");
        builder.OpenElement(422, "div");
        builder.AddAttribute(423, "class", "nm-field");
        builder.AddMarkupContent(424, "<label class=\"nm-label\" for=\"chart-y-min\">Left axis minimum <span class=\"nm-muted\">(blank to fit the data)</span></label>\n            ");
        builder.OpenElement(425, "input");
        builder.AddAttribute(426, "id", "chart-y-min");
        builder.AddAttribute(427, "class", "nm-input");
        builder.AddAttribute(428, "type", "number");
        builder.AddAttribute(429, "step", "any");
        // The axis minimum binds to _yAxisMin rather than to the chart. Cancelling the editor
        // therefore leaves the chart's limits alone, and SaveAsync copies the field into the
        // chart.
        builder.AddAttribute(430, "value", BindConverter.FormatValue(_yAxisMin, CultureInfo.InvariantCulture));
        builder.AddAttribute(431, "onchange", EventCallback.Factory.CreateBinder(this, value => _yAxisMin = value, _yAxisMin, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(432, "\n\n        ");
        builder.OpenElement(433, "div");
        builder.AddAttribute(434, "class", "nm-field");
        builder.AddMarkupContent(435, "<label class=\"nm-label\" for=\"chart-y-max\">Left axis maximum</label>\n            ");
        builder.OpenElement(436, "input");
        builder.AddAttribute(437, "id", "chart-y-max");
        builder.AddAttribute(438, "class", "nm-input");
        builder.AddAttribute(439, "type", "number");
        builder.AddAttribute(440, "step", "any");
        builder.AddAttribute(441, "value", BindConverter.FormatValue(_yAxisMax, CultureInfo.InvariantCulture));
        builder.AddAttribute(442, "onchange", EventCallback.Factory.CreateBinder(this, value => _yAxisMax = value, _yAxisMax, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(443, "\n\n    ");

        builder.OpenElement(444, "div");
        builder.AddAttribute(445, "class", "nm-form-grid");
        builder.OpenElement(446, "div");
        builder.AddAttribute(447, "class", "nm-field");
        builder.AddMarkupContent(448, "<label class=\"nm-label\" for=\"chart-threshold\">Threshold line <span class=\"nm-muted\">(optional)</span></label>\n            ");
        builder.OpenElement(449, "input");
        builder.AddAttribute(450, "id", "chart-threshold");
        builder.AddAttribute(451, "class", "nm-input");
        builder.AddAttribute(452, "type", "number");
        builder.AddAttribute(453, "step", "any");
        builder.AddAttribute(454, "value", BindConverter.FormatValue(_thresholdLine, CultureInfo.InvariantCulture));
        builder.AddAttribute(455, "onchange", EventCallback.Factory.CreateBinder(this, value => _thresholdLine = value, _thresholdLine, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(456, "\n\n        ");
        builder.OpenElement(457, "div");
        builder.AddAttribute(458, "class", "nm-field");
        builder.AddMarkupContent(459, "<label class=\"nm-label\" for=\"chart-threshold-label\">Threshold label</label>\n            ");
        builder.OpenElement(460, "input");
        builder.AddAttribute(461, "id", "chart-threshold-label");
        builder.AddAttribute(462, "class", "nm-input");
        builder.AddAttribute(463, "placeholder", "Committed rate");
        builder.AddAttribute(464, "value", BindConverter.FormatValue(_editor.ThresholdLabel));
        builder.AddAttribute(465, "onchange", EventCallback.Factory.CreateBinder(this, value => _editor.ThresholdLabel = value, _editor.ThresholdLabel));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(466, "\n\n    ");

        builder.OpenElement(467, "div");
        builder.AddAttribute(468, "class", "nm-form-grid");
        builder.OpenElement(469, "div");
        builder.AddAttribute(470, "class", "nm-field");
        builder.AddMarkupContent(471, "<label class=\"nm-label\" for=\"chart-height\">Height <span class=\"nm-muted\">(pixels)</span></label>\n            ");
        builder.OpenElement(472, "input");
        builder.AddAttribute(473, "id", "chart-height");
        builder.AddAttribute(474, "class", "nm-input");
        builder.AddAttribute(475, "type", "number");
        builder.AddAttribute(476, "min", "120");
        builder.AddAttribute(477, "max", "1200");
        builder.AddAttribute(478, "value", BindConverter.FormatValue(_editor.Height, CultureInfo.InvariantCulture));
        builder.AddAttribute(479, "onchange", EventCallback.Factory.CreateBinder(this, value => _editor.Height = value, _editor.Height, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(480, "\n\n        ");
        builder.OpenElement(481, "div");
        builder.AddAttribute(482, "class", "nm-field");
        builder.AddMarkupContent(483, "<label class=\"nm-label\" for=\"chart-sort\">Sort order</label>\n            ");
        builder.OpenElement(484, "input");
        builder.AddAttribute(485, "id", "chart-sort");
        builder.AddAttribute(486, "class", "nm-input");
        builder.AddAttribute(487, "type", "number");
        builder.AddAttribute(488, "min", "0");
        builder.AddAttribute(489, "max", "9999");
        builder.AddAttribute(490, "value", BindConverter.FormatValue(_editor.SortOrder, CultureInfo.InvariantCulture));
        builder.AddAttribute(491, "onchange", EventCallback.Factory.CreateBinder(this, value => _editor.SortOrder = value, _editor.SortOrder, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(492, "\n\n    ");

        builder.OpenElement(493, "div");
        builder.AddAttribute(494, "class", "nm-field");
        builder.OpenElement(495, "label");
        builder.AddAttribute(496, "class", "nm-check");
        builder.OpenElement(497, "input");
        builder.AddAttribute(498, "type", "checkbox");
        // Checkboxes bind through the checked attribute, which is why SetUpdatesAttributeName
        // names "checked" instead of "value".
        builder.AddAttribute(499, "checked", BindConverter.FormatValue(_editor.ShowLegend));
        builder.AddAttribute(500, "onchange", EventCallback.Factory.CreateBinder(this, value => _editor.ShowLegend = value, _editor.ShowLegend));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(501, "<span>Show the legend</span>");
        builder.CloseElement();
        builder.AddMarkupContent(502, "\n        ");
        builder.OpenElement(503, "label");
        builder.AddAttribute(504, "class", "nm-check");
        builder.OpenElement(505, "input");
        builder.AddAttribute(506, "type", "checkbox");
        builder.AddAttribute(507, "checked", BindConverter.FormatValue(_editor.ShowGrid));
        builder.AddAttribute(508, "onchange", EventCallback.Factory.CreateBinder(this, value => _editor.ShowGrid = value, _editor.ShowGrid));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(509, "<span>Show grid lines</span>");
        builder.CloseElement();
        builder.AddMarkupContent(510, "\n        ");
        builder.OpenElement(511, "label");
        builder.AddAttribute(512, "class", "nm-check");
        builder.OpenElement(513, "input");
        builder.AddAttribute(514, "type", "checkbox");
        builder.AddAttribute(515, "checked", BindConverter.FormatValue(_editor.ShowDataPoints));
        builder.AddAttribute(516, "onchange", EventCallback.Factory.CreateBinder(this, value => _editor.ShowDataPoints = value, _editor.ShowDataPoints));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(517, "<span>Mark each data point</span>");
        builder.CloseElement();
        builder.AddMarkupContent(518, "\n        ");
        builder.OpenElement(519, "label");
        builder.AddAttribute(520, "class", "nm-check");
        builder.OpenElement(521, "input");
        builder.AddAttribute(522, "type", "checkbox");
        builder.AddAttribute(523, "checked", BindConverter.FormatValue(_editor.ShowTooltips));
        builder.AddAttribute(524, "onchange", EventCallback.Factory.CreateBinder(this, value => _editor.ShowTooltips = value, _editor.ShowTooltips));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(525, "<span>Show tooltips on hover</span>");
        builder.CloseElement();
        builder.AddMarkupContent(526, "\n        ");
        builder.OpenElement(527, "label");
        builder.AddAttribute(528, "class", "nm-check");
        builder.OpenElement(529, "input");
        builder.AddAttribute(530, "type", "checkbox");
        builder.AddAttribute(531, "checked", BindConverter.FormatValue(_editor.ShowStatistics));
        builder.AddAttribute(532, "onchange", EventCallback.Factory.CreateBinder(this, value => _editor.ShowStatistics = value, _editor.ShowStatistics));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(533, "<span>Show the statistics table</span>");
        builder.CloseElement();
        builder.AddMarkupContent(534, "\n        ");
        builder.OpenElement(535, "label");
        builder.AddAttribute(536, "class", "nm-check");
        builder.OpenElement(537, "input");
        builder.AddAttribute(538, "type", "checkbox");
        builder.AddAttribute(539, "checked", BindConverter.FormatValue(_editor.Smooth));
        builder.AddAttribute(540, "onchange", EventCallback.Factory.CreateBinder(this, value => _editor.Smooth = value, _editor.Smooth));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(541, "<span>Smooth the line</span>");
        builder.CloseElement();
        builder.AddMarkupContent(542, "\n        ");
        builder.OpenElement(543, "label");
        builder.AddAttribute(544, "class", "nm-check");
        builder.OpenElement(545, "input");
        builder.AddAttribute(546, "type", "checkbox");
        builder.AddAttribute(547, "checked", BindConverter.FormatValue(_editor.ShowOnDashboard));
        builder.AddAttribute(548, "onchange", EventCallback.Factory.CreateBinder(this, value => _editor.ShowOnDashboard = value, _editor.ShowOnDashboard));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(549, "<span>Show this chart on the dashboard</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(550, "\n\n    ");

        builder.AddMarkupContent(551, "<h3>Printing and export</h3>\n\n    ");
        builder.OpenElement(552, "div");
        builder.AddAttribute(553, "class", "nm-form-grid");
        builder.OpenElement(554, "div");
        builder.AddAttribute(555, "class", "nm-field");
        builder.AddMarkupContent(556, "<label class=\"nm-label\" for=\"chart-paper\">Paper size</label>\n            ");
        builder.OpenElement(557, "select");
        builder.AddAttribute(558, "id", "chart-paper");
        builder.AddAttribute(559, "class", "nm-input");
        builder.AddAttribute(560, "value", BindConverter.FormatValue<PaperSize>(_editor.PaperSize));
        builder.AddAttribute(561, "onchange", EventCallback.Factory.CreateBinder<PaperSize>(this, value => _editor.PaperSize = value, _editor.PaperSize));
        builder.SetUpdatesAttributeName("value");
        foreach (var size in Enum.GetValues<PaperSize>())
        {
            builder.OpenElement(562, "option");
            builder.AddAttribute(563, "value", size);
            builder.AddContent(564, size);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(565, "\n\n        ");
        builder.OpenElement(566, "div");
        builder.AddAttribute(567, "class", "nm-field");
        builder.AddMarkupContent(568, "<label class=\"nm-label\" for=\"chart-orientation\">Orientation</label>\n            ");
        builder.OpenElement(569, "select");
        builder.AddAttribute(570, "id", "chart-orientation");
        builder.AddAttribute(571, "class", "nm-input");
        builder.AddAttribute(572, "value", BindConverter.FormatValue<PageOrientation>(_editor.Orientation));
        builder.AddAttribute(573, "onchange", EventCallback.Factory.CreateBinder<PageOrientation>(this, value => _editor.Orientation = value, _editor.Orientation));
        builder.SetUpdatesAttributeName("value");
        foreach (var orientation in Enum.GetValues<PageOrientation>())
        {
            builder.OpenElement(574, "option");
            builder.AddAttribute(575, "value", orientation);
            builder.AddContent(576, orientation);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(577, "\n\n    ");

        builder.OpenElement(578, "div");
        builder.AddAttribute(579, "class", "nm-field");
        builder.OpenElement(580, "label");
        builder.AddAttribute(581, "class", "nm-check");
        builder.OpenElement(582, "input");
        builder.AddAttribute(583, "type", "checkbox");
        builder.AddAttribute(584, "checked", BindConverter.FormatValue(_editor.IncludeBranding));
        builder.AddAttribute(585, "onchange", EventCallback.Factory.CreateBinder(this, value => _editor.IncludeBranding = value, _editor.IncludeBranding));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.OpenElement(586, "span");
        builder.AddContent(587, "Include the ");
        builder.AddContent(588, "NetMon");
        builder.AddContent(589, " title block");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(590, "\n        ");
        builder.OpenElement(591, "label");
        builder.AddAttribute(592, "class", "nm-check");
        builder.OpenElement(593, "input");
        builder.AddAttribute(594, "type", "checkbox");
        builder.AddAttribute(595, "checked", BindConverter.FormatValue(_editor.IncludeTimestamp));
        builder.AddAttribute(596, "onchange", EventCallback.Factory.CreateBinder(this, value => _editor.IncludeTimestamp = value, _editor.IncludeTimestamp));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(597, "<span>Include the time the export was taken</span>");
        builder.CloseElement();
        builder.AddMarkupContent(598, "\n        ");
        builder.OpenElement(599, "label");
        builder.AddAttribute(600, "class", "nm-check");
        builder.OpenElement(601, "input");
        builder.AddAttribute(602, "type", "checkbox");
        builder.AddAttribute(603, "checked", BindConverter.FormatValue(_editor.IncludeStatisticsTable));
        builder.AddAttribute(604, "onchange", EventCallback.Factory.CreateBinder(this, value => _editor.IncludeStatisticsTable = value, _editor.IncludeStatisticsTable));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(605, "<span>Include the statistics table in the export</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(606, "\n\n    ");

        builder.OpenElement(607, "div");
        builder.AddAttribute(608, "class", "nm-form-grid");
        builder.OpenElement(609, "div");
        builder.AddAttribute(610, "class", "nm-field");
        builder.AddMarkupContent(611, "<label class=\"nm-label\" for=\"chart-export-name\">Export file name <span class=\"nm-muted\">(without extension)</span></label>\n            ");
        builder.OpenElement(612, "input");
        builder.AddAttribute(613, "id", "chart-export-name");
        builder.AddAttribute(614, "class", "nm-input");
        builder.AddAttribute(615, "placeholder", "wan-throughput");
        builder.AddAttribute(616, "value", BindConverter.FormatValue(_editor.ExportFileName));
        builder.AddAttribute(617, "onchange", EventCallback.Factory.CreateBinder(this, value => _editor.ExportFileName = value, _editor.ExportFileName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(618, "\n\n        ");
        builder.OpenElement(619, "div");
        builder.AddAttribute(620, "class", "nm-field");
        builder.AddMarkupContent(621, "<label class=\"nm-label\" for=\"chart-print-notes\">Notes printed under the chart</label>\n            ");
        builder.OpenElement(622, "input");
        builder.AddAttribute(623, "id", "chart-print-notes");
        builder.AddAttribute(624, "class", "nm-input");
        builder.AddAttribute(625, "value", BindConverter.FormatValue(_editor.PrintNotes));
        builder.AddAttribute(626, "onchange", EventCallback.Factory.CreateBinder(this, value => _editor.PrintNotes = value, _editor.PrintNotes));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(627, "\n\n    ");

        builder.OpenElement(628, "div");
        builder.AddAttribute(629, "class", "nm-modal-foot");
        // Delete and Duplicate appear only for a stored chart, because both need its id.
        if (_editor.Id != 0)
        {
            builder.OpenElement(630, "button");
            builder.AddAttribute(631, "type", "button");
            builder.AddAttribute(632, "class", "nm-btn nm-btn-danger");
            // Delete from the editor reuses the page's confirm dialog, with the editor's chart as
            // the target. DeleteAsync closes the editor when the delete succeeds.
            builder.AddAttribute(633, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _deleteTarget = _editor; }));
            builder.AddContent(634, "Delete");
            builder.CloseElement();
            builder.AddMarkupContent(635, "\n            ");
            builder.OpenElement(636, "button");
            builder.AddAttribute(637, "type", "button");
            builder.AddAttribute(638, "class", "nm-btn");
            // Duplicate copies the stored chart through the service and then selects the copy. It
            // does not save the edits currently in the form.
            builder.AddAttribute(639, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DuplicateAsync));
            builder.AddContent(640, "Duplicate");
            builder.CloseElement();
        }
        builder.AddMarkupContent(641, "<span class=\"nm-spacer\"></span>\n        ");
        builder.OpenElement(642, "button");
        builder.AddAttribute(643, "type", "button");
        builder.AddAttribute(644, "class", "nm-btn");
        builder.AddAttribute(645, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseEditor));
        builder.AddContent(646, "Cancel");
        builder.CloseElement();
        builder.AddMarkupContent(647, "\n        ");
        builder.OpenElement(648, "button");
        builder.AddAttribute(649, "type", "button");
        builder.AddAttribute(650, "class", "nm-btn nm-btn-primary");
        builder.AddAttribute(651, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        // The save button stays disabled while a save is running.
        builder.AddAttribute(652, "disabled", _saving);
        builder.AddContent(653, _saving ? "Saving" : "Save chart");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The handler is attached first and removed in Dispose, so the page follows picks from the
    /// instance switcher for as long as it lives.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Selection.Changed += OnSelectionChanged;

        // A deep link into a different instance retargets the page before the first load, so
        // the charts shown are that instance's, not whichever one was last picked.
        if (InstanceIdFromQuery is { } instanceId && instanceId > 0)
            Selection.Select(instanceId);

        // The first load uses whatever instance Selection now holds, including one set from the
        // query string just above.
        await LoadInstanceAsync();
    }

    /// <summary>
    /// Unsubscribes from the shared selection and stops the refresh timer. Without the
    /// unsubscription, the shared state would keep a reference to this page and keep invoking its
    /// loader after the page is gone.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Selection.Changed -= OnSelectionChanged;
            _timer?.Dispose();
        }
        // The base class then disposes its own resources.
        base.Dispose(disposing);
    }

    /// <summary>
    /// The handler is not awaited, so a failing load cannot surface as an exception here. LoadAsync
    /// is expected to catch errors itself and report them through LoadError.
    /// </summary>
    private void OnSelectionChanged() => _ = LoadInstanceAsync();

    /// <summary>
    /// Full reload of the page's state. LoadAsync hands this delegate a service provider and a
    /// cancellation token, and the delegate fills the fields the page renders from.
    /// </summary>
    private Task LoadInstanceAsync() => LoadAsync(async (services, ct) =>
    {
        var instances = services.GetRequiredService<IMonitoringInstanceService>();
        var charts = services.GetRequiredService<IInstanceChartService>();
        var devices = services.GetRequiredService<IDeviceRepository>();

        // A selected id is looked up directly. With no selection, the service's default instance
        // is used.
        var instance = Selection.SelectedInstanceId is { } id
            ? await instances.GetAsync(id, ct)
            : await instances.GetDefaultAsync(ct);

        // With no instance, only the id, the chart list, the selection and the data are reset. The
        // instance name, the device list and the timer keep their previous values.
        if (instance is null)
        {
            _instanceId = 0;
            _charts = Array.Empty<InstanceChart>();
            _selected = null;
            _data = null;
            return;
        }

        _instanceId = instance.Id;
        _instanceName = instance.DisplayName;

        // ct: ct passes the token by name, so the other optional parameters of ListAsync keep
        // their defaults.
        var all = await charts.ListAsync(instance.Id, ct: ct);
        _charts = all.OrderBy(c => c.SortOrder).ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToArray();

        // Devices are fetched in one page of up to 1000, sorted by name. Only that page's items
        // are kept.
        var devicePage = await devices.SearchAsync(new DeviceQuery
        {
            InstanceId = instance.Id,
            PageSize = 1000,
            SortBy = nameof(Device.Name)
        }, ct);
        _devices = devicePage.Items;

        // Keep the selected chart only if it still belongs to this instance.
        var wanted = _selectedId != 0 ? _selectedId : ChartId ?? 0;
        // A chart id from the deep link or the old selection that is not in this instance's list
        // falls back to the first chart. With no charts at all, the selection becomes null and the
        // selected id becomes 0.
        _selected = _charts.FirstOrDefault(c => c.Id == wanted) ?? _charts.FirstOrDefault();
        // _selectedId is kept in step with the chart actually found, so later loads ask for the
        // chart that is shown.
        _selectedId = _selected?.Id ?? 0;

        if (_selected is not null)
        {
            // The stored default range is snapped to the nearest range in the selector, so the
            // selector always shows one of its own options. For example, a chart saved with 300
            // minutes opens at 360, and one saved with 100 minutes opens at 60.
            _rangeMinutes = NearestRange(_selected.RangeMinutes);
            // A fresh load drops any range the user picked earlier, so the first fetch uses the
            // chart's own stored window.
            _rangePicked = false;
            _data = await FetchDataAsync(charts, ct);
            // Each load replaces the timer, so the page never holds two refresh timers at once.
            ScheduleAutoRefresh();
        }
        else
        {
            _data = null;
        }
    }, showSpinner: true);

    /// <summary>
    /// Builds the refresh timer for the current selection. It is called after each load that finds
    /// a chart and after each switch to a chart that exists.
    /// </summary>
    private void ScheduleAutoRefresh()
    {
        // The old timer is always disposed before a new one is made, including when the new chart
        // refreshes manually. Without this, a timer from the previous chart would keep reloading
        // data.
        _timer?.Dispose();
        // The field is set to null before the new timer is created, so the field never points at a
        // disposed timer.
        _timer = null;

        var chart = _selected;
        // A RefreshSeconds of 0 or less means manual refresh, so no timer is created.
        if (chart is not null && chart.RefreshSeconds > 0)
            _timer = CreateRefreshTimer(() => ReloadDataAsync(quiet: true), TimeSpan.FromSeconds(chart.RefreshSeconds));
    }

    /// <summary>
    /// Used by the Refresh button, by chart changes and by range changes. It shows the spinner.
    /// </summary>
    private Task ReloadDataAsync() => ReloadDataAsync(quiet: false);

    /// <summary>
    /// The quiet flag is inverted when handed to showSpinner. The timer passes quiet: true, and
    /// the buttons and range changes pass quiet: false. Keep that inversion in mind before changing
    /// either call.
    /// </summary>
    private Task ReloadDataAsync(bool quiet) => LoadAsync(async (services, ct) =>
    {
        // The refresh timer can fire after the last chart was deleted or the instance lost its
        // charts, so this reloads nothing then.
        if (_selected is null) return;
        // The chart service is resolved from the provider that LoadAsync hands in for this run.
        _data = await FetchDataAsync(services.GetRequiredService<IInstanceChartService>(), ct);
    }, showSpinner: !quiet);

    /// <summary>
    /// Every fetch passes no from or to values, so the service uses the chart's stored range or
    /// fixed window, until a range is picked in the selector; a picked range ends at the current
    /// time. For example, with 360 minutes picked, a refresh at 12:00 UTC asks for 06:00 to 12:00.
    /// </summary>
    private Task<ChartData> FetchDataAsync(IInstanceChartService charts, CancellationToken ct)
    {
        // The end time is taken once, so the start time and end time of a picked window come from
        // the same instant.
        var to = DateTime.UtcNow;
        return _rangePicked
            ? charts.GetDataAsync(_selected!.Id, to.AddMinutes(-_rangeMinutes), to, ct)
            : charts.GetDataAsync(_selected!.Id, ct: ct);
    }

    private async Task OnChartChangedAsync(ChangeEventArgs args)
    {
        // A selector value that cannot be parsed is ignored and the current chart stays as it is.
        if (!int.TryParse(args.Value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
            return;

        // The id is stored before the lookup, so a later full load asks for this chart even if it
        // is missing from the current list.
        _selectedId = id;
        // An id that is not in the list leaves the selection null, and the reload that follows
        // returns at once.
        _selected = _charts.FirstOrDefault(c => c.Id == id);
        // A result message from an export of the previous chart would be misleading, so it is
        // cleared.
        _exportMessage = null;

        // Only a chart that is found resets the range and the timer. An unknown id leaves the
        // previous timer in place, and its reloads return early because nothing is selected.
        if (_selected is not null)
        {
            _rangeMinutes = NearestRange(_selected.RangeMinutes);
            _rangePicked = false;
            ScheduleAutoRefresh();
        }

        // The reload runs after the state above is set, so the fetch uses the new chart and its
        // stored window.
        await ReloadDataAsync();
    }

    /// <summary>
    /// A value that does not parse is ignored, and nothing reloads.
    /// </summary>
    private async Task OnRangeChangedAsync(ChangeEventArgs args)
    {
        if (int.TryParse(args.Value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes))
        {
            // The parsed minutes are taken as they are, without snapping to the Ranges list. Only
            // the selector's own options are expected to arrive here.
            _rangeMinutes = minutes;
            _rangePicked = true;
            await ReloadDataAsync();
        }
    }

    /// <summary>
    /// Returns the closest entry in Ranges. On a tie the earlier, shorter range wins, because only
    /// a strictly smaller distance replaces it. For example, a stored 210 minutes is 150 from both
    /// 60 and 360, so it becomes 60.
    /// </summary>
    private static int NearestRange(int minutes)
    {
        // Starting best at the first option and the distance at int.MaxValue makes the first
        // option win the first comparison. For example, 2000 minutes is 560 from 1440 and 8080
        // from 10080, so it ends at 1440.
        var best = Ranges[0].Minutes;
        var bestDistance = int.MaxValue;
        foreach (var option in Ranges)
        {
            var distance = Math.Abs(option.Minutes - minutes);
            if (distance < bestDistance) { bestDistance = distance; best = option.Minutes; }
        }
        return best;
    }

    // ------------------------------------------------------------------ print, export

    /// <summary>
    /// Prints the chart and its title block. The client prints <c>#nm-chart-print-area</c>.
    /// </summary>
    private async Task PrintAsync()
    {
        // A failure raised by the script becomes an error toast instead of an unhandled exception
        // in the click handler.
        try
        {
            // Printing depends on the print area element being in the page, which happens only
            // while a chart is selected.
            await JS.InvokeVoidAsync("netmon.printElement", PrintAreaId);
        }
        catch (JSException ex)
        {
            Toast.Error("The chart could not be printed: " + ex.Message);
        }
        // The circuit is gone (user navigated away during the call)  -  there is nothing to tell.
        catch (JSDisconnectedException)
        {
        }
    }

    /// <summary>
    /// Exports the selected chart in the given format. It collects what that format needs from the
    /// browser, asks the chart service for the file and downloads it. The result or error is
    /// reported through _exportMessage.
    /// </summary>
    private async Task ExportAsync(ChartExportFormat format)
    {
        if (_selected is null) return;

        // Setting _busy disables every export button until the finally block clears it, so a
        // second export cannot be started from the toolbar meanwhile.
        _busy = true;
        _exportMessage = null;
        _exportFailed = false;

        try
        {
            // Only one of rendered and svg is filled, depending on the format. CSV sends neither
            // and relies on the service to build the file from the chart's data.
            byte[]? rendered = null;
            string? svg = null;
            // Widths and heights stay null for SVG and CSV; only the bitmap formats send a size.
            int? widthPx = null, heightPx = null;

            if (format is ChartExportFormat.Png or ChartExportFormat.Pdf)
            {
                // A PDF page gets a white background filled in behind the chart. A PNG keeps a
                // null background so the browser can leave it transparent.
                var background = format == ChartExportFormat.Pdf ? "#ffffff" : null;
                // The client draws the chart element into a bitmap at ExportScale times its size
                // and returns it as base64. It may return nothing when it cannot do this.
                var base64 = await JS.InvokeAsync<string?>("netmon.svgToPngBase64", ChartElementId, ExportScale, background);

                // An empty or null result means the browser could not draw the chart as a bitmap.
                // The export stops before the server is called, and the SVG export is suggested
                // instead.
                if (string.IsNullOrEmpty(base64))
                {
                    _exportFailed = true;
                    _exportMessage = "The browser could not rasterise the chart. Try the SVG export instead.";
                    return;
                }

                // Convert.FromBase64String throws FormatException on malformed text. The general
                // catch below turns that into the export message.
                rendered = Convert.FromBase64String(base64);

                // The size is measured after rasterising and multiplied by the same ExportScale,
                // so the stated pixel size matches the picture. For example, an element measured
                // at 800 by 320 is sent as 1600 by 640.
                var size = await JS.InvokeAsync<ElementSize>("netmon.elementSize", ChartElementId);
                widthPx = (int)Math.Round(size.Width * ExportScale);
                heightPx = (int)Math.Round(size.Height * ExportScale);
            }
            else if (format == ChartExportFormat.Svg)
            {
                // SVG export sends the chart's markup as text, so no rasterising or measuring is
                // needed.
                svg = await JS.InvokeAsync<string?>("netmon.svgMarkup", ChartElementId);
                if (string.IsNullOrEmpty(svg))
                {
                    _exportFailed = true;
                    _exportMessage = "The chart markup could not be read from the page.";
                    return;
                }
            }

            // The window sent is the one of the displayed data, not a new one. Paper size,
            // orientation and notes come from the stored selected chart, not from the editor.
            var request = new ChartExportRequest
            {
                Format = format,
                RenderedImage = rendered,
                Svg = svg,
                WidthPx = widthPx,
                HeightPx = heightPx,
                FromUtc = _data?.FromUtc,
                ToUtc = _data?.ToUtc,
                PaperSize = _selected.PaperSize,
                Orientation = _selected.Orientation,
                Note = _selected.PrintNotes,
                RequestedBy = await CurrentUsernameAsync()
            };

            // The id is copied before the awaited call, so the export goes to the chart that was
            // selected when it began.
            var chartId = _selected.Id;
            // InScopeAsync hands the delegate a service provider and a token, in the same way as
            // the loaders.
            var result = await InScopeAsync((services, ct) =>
                services.GetRequiredService<IInstanceChartService>().ExportAsync(chartId, request, ct));
            // A failed result is shown in the export alert. Nothing is downloaded.
            if (result.IsFailure)
            {
                _exportFailed = true;
                _exportMessage = result.Error;
                return;
            }

            // The file is sent back to the browser as base64, so the data crossing the connection
            // is about a third larger than the file itself.
            await JS.InvokeVoidAsync("netmon.downloadBase64", result.Value.FileName, result.Value.ContentType,
                Convert.ToBase64String(result.Value.Content));

            // The size in the message is the decoded file length, formatted by
            // Formatting.FormatBytes.
            _exportMessage = $"{result.Value.FileName} was downloaded ({Formatting.FormatBytes(result.Value.Content.Length)}).";
        }
        catch (JSDisconnectedException)
        {
        }
        catch (Exception ex)
        {
            // Any other failure is shown in the export alert instead of ending the circuit. The
            // finally block always clears the busy flag.
            _exportFailed = true;
            _exportMessage = ex.Message;
        }
        finally
        {
            // Always cleared, including on the early returns and on the disconnect path.
            _busy = false;
        }
    }

    /// <summary>
    /// Reads the user name from ICurrentUser, resolved through InScopeAsync. The token is ignored
    /// because the read is synchronous.
    /// </summary>
    private async Task<string?> CurrentUsernameAsync()
    {
        return await InScopeAsync((services, _) =>
            Task.FromResult(services.GetRequiredService<ICurrentUser>().Username));
    }

    /// <summary>Creates the instance's starter charts, missing ones only.</summary>
    private async Task CreateDefaultsAsync()
    {
        // Without a loaded instance there is nothing to attach starter charts to. The buttons are
        // disabled in that case as well.
        if (_instanceId == 0) return;
        // While _busy is set, the starter-chart, refresh, print and export buttons are disabled.
        _busy = true;
        try
        {
            // The id is captured before the await, so an instance switch during the call cannot
            // redirect where the charts are created.
            var instanceId = _instanceId;
            var added = await InScopeAsync((services, ct) =>
                services.GetRequiredService<IInstanceChartService>().CreateDefaultChartsAsync(instanceId, ct));
            // A count of 0 means the instance already had every starter chart, because only
            // missing ones are created.
            Toast.Success(added == 0 ? "This instance already has its starter charts." : $"{added.ToString(CultureInfo.InvariantCulture)} charts were created.");
            // The reload picks up the new charts and keeps the current selection if it still
            // exists.
            await LoadInstanceAsync();
        }
        catch (Exception ex)
        {
            Toast.Error("The starter charts could not be created: " + ex.Message);
        }
        finally
        {
            // Always cleared, on success and on failure.
            _busy = false;
        }
    }

    // ------------------------------------------------------------------ builder

    private void OpenCreate()
    {
        // A new chart starts from the range currently shown in the selector. Its sort order is 10
        // above the current largest, so it sorts last and leaves gaps for later inserts. For
        // example, with existing orders 0, 10 and 25, the new chart gets 35.
        _editor = new InstanceChart
        {
            InstanceId = _instanceId,
            ChartType = ChartType.Line,
            RangeMinutes = _rangeMinutes,
            RefreshSeconds = 60,
            MaxPoints = 400,
            Height = 320,
            ShowLegend = true,
            ShowGrid = true,
            ShowTooltips = true,
            ShowStatistics = true,
            Smooth = true,
            ShowOnDashboard = true,
            IncludeBranding = true,
            IncludeTimestamp = true,
            IncludeStatisticsTable = true,
            PaperSize = PaperSize.A4,
            Orientation = PageOrientation.Landscape,
            SortOrder = _charts.Count == 0 ? 0 : _charts.Max(c => c.SortOrder) + 10
        };
        // A new chart starts with an empty series list; the AddSeries call below fills in the
        // first row.
        _series = new List<InstanceChartSeries>();
        // All three editor numbers start blank, which means fit to the data and no threshold line.
        _yAxisMin = _yAxisMax = _thresholdLine = null;
        _editorError = null;
        _deleteTarget = null;
        // Any pending delete is dropped first, so the confirm dialog cannot stay open behind the
        // editor.
        _editorOpen = true;

        // Every new chart opens with one series already present, set to the first device when the
        // instance has one.
        AddSeries();
    }

    /// <summary>
    /// Opens the editor on a freshly fetched copy of the selected chart. The lambda reads _selected
    /// when it runs. A chart that no longer exists shows an error toast and leaves the editor
    /// closed.
    /// </summary>
    private async Task OpenEditAsync()
    {
        if (_selected is null) return;

        // Reload the chart so the editor works on a fresh copy and series that still exist.
        var fresh = await InScopeAsync((services, ct) =>
            services.GetRequiredService<IInstanceChartService>().GetAsync(_selected.Id, ct));
        if (fresh is null)
        {
            Toast.Error("That chart no longer exists.");
            return;
        }

        // Edits are written straight into this object through the bindings. The axis limits and
        // threshold line stay in separate fields until Save.
        _editor = fresh;
        // Series are ordered by SortOrder, so the table lists them in their stored order.
        _series = fresh.Series.OrderBy(s => s.SortOrder).ToList();
        _yAxisMin = fresh.YAxisMin;
        _yAxisMax = fresh.YAxisMax;
        _thresholdLine = fresh.ThresholdLine;
        _editorError = null;
        _deleteTarget = null;
        // The editor is marked open before the interface lists are fetched.
        _editorOpen = true;

        // Interfaces are loaded for every device already used, so each series' interface picker
        // can show its current choice.
        foreach (var series in _series.Where(s => s.DeviceId.HasValue))
            await EnsureInterfacesLoadedAsync(series.DeviceId!.Value);
    }

    /// <summary>
    /// Hides the modal and any pending delete without saving anything.
    /// </summary>
    private void CloseEditor()
    {
        // Closing keeps the editor's values in memory. The next open replaces all of them.
        _editorOpen = false;
        _deleteTarget = null;
    }

    /// <summary>
    /// Appends one default series: the first device if any, the whole device, inbound bandwidth,
    /// left axis, averaged. Its colour index and sort order come from the current count, so a third
    /// series gets palette index 2 and sort order 2.
    /// </summary>
    private void AddSeries()
    {
        _series.Add(new InstanceChartSeries
        {
            ChartId = _editor.Id,
            DeviceId = _devices.FirstOrDefault()?.Id,
            MetricKind = MetricKind.BandwidthInBytesPerSecond,
            Axis = ChartAxis.Left,
            Aggregation = ChartAggregation.Average,
            Color = ChartPalette.Colors[_series.Count % ChartPalette.Colors.Count],
            Scale = 1.0,
            StrokeWidth = 2.0,
            IsVisible = true,
            SortOrder = _series.Count
        });
    }

    private void AddAllDevices()
    {
        // With no devices the bulk action is disabled and does nothing, so the "already on the
        // chart" message is never shown for an empty instance.
        if (_devices.Count == 0) return;

        // One series per device. The plan skips devices already on the chart and caps at the
        // series limit, so the new total never breaches MaxBulkSeries.
        var plan = ChartSeriesPlanner.For(_devices, _series, _bulkMetricKind, MaxBulkSeries);
        // Nothing to add and nothing skipped means every device is already on the chart with this
        // metric.
        if (plan.ToAdd.Count == 0 && plan.Skipped == 0)
        {
            Toast.Show($"Every device in this instance is already on the chart as {_bulkMetricKind}.", "info");
            return;
        }

        // Counts the series actually appended, for the toast messages.
        var added = 0;
        foreach (var device in plan.ToAdd)
        {
            // Colour and sort order use the count before each add. Appending to 3 existing series
            // gives the first new one index 3 and the next one 4.
            _series.Add(new InstanceChartSeries
            {
                ChartId = _editor.Id,
                DeviceId = device.Id,
                InterfaceId = null,
                MetricKind = _bulkMetricKind,
                Label = device.Name,
                Axis = ChartAxis.Left,
                Aggregation = ChartAggregation.Average,
                Color = ChartPalette.Colors[_series.Count % ChartPalette.Colors.Count],
                Scale = 1.0,
                StrokeWidth = 2.0,
                IsVisible = true,
                SortOrder = _series.Count
            });
            // Each device named in the plan adds exactly one series.
            added++;
        }

        // When some devices were capped, only the warning is shown and not the success message.
        if (plan.Skipped > 0)
        {
            // The warning names both the number added and the number skipped, so the user sees the
            // cap in action.
            Toast.Warning($"Added {added} series. {plan.Skipped} device(s) were left off: a chart holds at most {MaxBulkSeries} series.");
            return;
        }

        Toast.Success($"Added {added} series, one per device.");
    }

    /// <summary>
    /// Series are addressed by their position in the list when rendered. Handlers check the index
    /// because the list can shrink between render and event.
    /// </summary>
    private void RemoveSeries(int index)
    {
        // Removing a row shifts the later rows down. Their SortOrder values stay as they are until
        // SaveAsync renumbers them all.
        if (index >= 0 && index < _series.Count)
            _series.RemoveAt(index);
    }

    /// <summary>
    /// Sets the device of one series row by index. A stale index is ignored.
    /// </summary>
    private async Task OnSeriesDeviceChangedAsync(int index, string? value)
    {
        if (index < 0 || index >= _series.Count) return;

        // An empty or unparsable value becomes 0, and 0 means no device. Such a series is dropped
        // on save.
        var deviceId = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
        _series[index].DeviceId = deviceId == 0 ? null : deviceId;
        // An interface belongs to one device, so changing the device always resets the interface
        // to the whole device.
        _series[index].InterfaceId = null;

        // The interfaces of the chosen device are fetched so its interface picker can list them.
        if (deviceId != 0)
            await EnsureInterfacesLoadedAsync(deviceId);
    }

    private void OnSeriesInterfaceChanged(int index, string? value)
    {
        if (index < 0 || index >= _series.Count) return;
        // A value that does not parse counts as 0, which is the "Whole device" option.
        var interfaceId = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
        // 0 is the "Whole device" option and is stored as null.
        _series[index].InterfaceId = interfaceId == 0 ? null : interfaceId;
    }

    /// <summary>
    /// Sets the metric of one series row. An index outside the list is ignored as well.
    /// </summary>
    private void OnSeriesMetricChanged(int index, string? value)
    {
        // Values that do not parse are ignored, and the series keeps its current metric.
        if (index >= 0 && index < _series.Count && Enum.TryParse<MetricKind>(value, out var kind))
            _series[index].MetricKind = kind;
    }

    /// <summary>
    /// Left and Right are the only options offered. Anything that does not parse keeps the current
    /// axis.
    /// </summary>
    private void OnSeriesAxisChanged(int index, string? value)
    {
        if (index >= 0 && index < _series.Count && Enum.TryParse<ChartAxis>(value, out var axis))
            _series[index].Axis = axis;
    }

    /// <summary>
    /// The empty "Choose automatically" value does not parse, so it sets Rollup to null.
    /// </summary>
    private void OnRollupChanged(ChangeEventArgs args)
        => _editor.Rollup = Enum.TryParse<RollupInterval>(args.Value?.ToString(), out var interval) ? interval : null;

    private async Task EnsureInterfacesLoadedAsync(int deviceId)
    {
        // Interface lists are cached for the life of the page and never refreshed. Loading the
        // same device twice costs nothing.
        if (_interfacesByDevice.ContainsKey(deviceId)) return;

        // The indexer assignment, rather than Add, means a second fetch for the same device
        // replaces the entry instead of throwing.
        _interfacesByDevice[deviceId] = await InScopeAsync((services, ct) =>
            services.GetRequiredService<IInterfaceRepository>().ListByDeviceAsync(deviceId, ct: ct));
    }

    /// <summary>
    /// Devices that are unset or not loaded yet show no interfaces, only the "Whole device" option.
    /// </summary>
    private IReadOnlyList<NetMon.Core.Domain.Entities.NetworkInterface> InterfacesFor(int? deviceId)
        => deviceId is { } id && _interfacesByDevice.TryGetValue(id, out var items)
            ? items
            : Array.Empty<NetMon.Core.Domain.Entities.NetworkInterface>();

    /// <summary>
    /// Checks the form, copies the held-apart numbers and the series into the chart, creates or
    /// updates it, and then reloads the page onto it. Failures keep the editor open and show the
    /// message there.
    /// </summary>
    private async Task SaveAsync()
    {
        _editorError = null;

        // The name is the first check. An empty name stops the save before anything is changed.
        if (string.IsNullOrWhiteSpace(_editor.Name))
        {
            _editorError = "Give the chart a name.";
            return;
        }

        // Series without a device are kept and plot the whole instance. The series are
        // renumbered so their sort order has no gaps: 0, 1, 2 and so on.
        var series = _series.ToList();
        // ToList copies the list but not the series objects, so the renumbering below changes the
        // same objects the editor shows.
        if (series.Count == 0)
        {
            _editorError = "Add at least one series.";
            return;
        }

        // From here the finally block resets _saving whatever happens.
        _saving = true;
        try
        {
            // The numbers held apart from the entity are copied in only here, so they are written
            // only if the chart passes the checks above.
            _editor.YAxisMin = _yAxisMin;
            _editor.YAxisMax = _yAxisMax;
            _editor.ThresholdLine = _thresholdLine;
            // The chart is always written to the current instance, even when it was loaded under
            // another one.
            _editor.InstanceId = _instanceId;
            // The series are renumbered in list order. For example, three series stored as 0, 2
            // and 5 are saved as 0, 1 and 2.
            for (var i = 0; i < series.Count; i++) series[i].SortOrder = i;
            _editor.Series = series;

            // Id 0 marks a chart that has never been saved, so it is created; any other id is
            // updated.
            var isNew = _editor.Id == 0;
            // The lambda reads _editor when it runs inside the scope, so it sends the chart
            // prepared above.
            var result = await InScopeAsync((services, ct) =>
            {
                var repository = services.GetRequiredService<IInstanceChartService>();
                return isNew ? repository.CreateAsync(_editor, ct) : repository.UpdateAsync(_editor, ct);
            });

            // A failed result shows the service's message in the editor, and the editor stays
            // open.
            if (result.IsFailure)
            {
                _editorError = result.Error;
                return;
            }

            Toast.Success(isNew ? result.Value!.EffectiveTitle + " was created." : result.Value!.EffectiveTitle + " was saved.");
            // The selection is set before the reload, so the page opens on the chart that was just
            // saved.
            _selectedId = result.Value!.Id;
            // The editor closes before the reload, so the reloaded page shows the saved chart
            // without the modal.
            _editorOpen = false;
            await LoadInstanceAsync();
        }
        catch (Exception ex)
        {
            // Any exception from the service is shown in the editor instead of escaping the
            // handler.
            _editorError = ex.Message;
        }
        finally
        {
            // Cleared on every path, so the save button comes back.
            _saving = false;
        }
    }

    private async Task DuplicateAsync()
    {
        // The copy is made from the stored chart and not from the editor. Unsaved edits are not
        // carried over, apart from the name, which gets " (copy)" appended.
        var chartId = _editor.Id;
        // The copy is placed in the current instance, under the editor's current name with "
        // (copy)" appended.
        var result = await InScopeAsync((services, ct) =>
            services.GetRequiredService<IInstanceChartService>().DuplicateAsync(chartId, _instanceId, _editor.Name + " (copy)", ct));

        if (result.IsFailure)
        {
            // A failure keeps the editor open and shows the error there.
            _editorError = result.Error;
            return;
        }

        Toast.Success(result.Value!.EffectiveTitle + " was created.");
        // The copy becomes the selection, and the reload below opens it.
        _selectedId = result.Value.Id;
        _editorOpen = false;
        await LoadInstanceAsync();
    }

    /// <summary>
    /// Only sets the target. The dialog then asks for confirmation before anything is deleted.
    /// </summary>
    private void ConfirmDelete()
    {
        if (_selected is not null)
            _deleteTarget = _selected;
    }

    /// <summary>
    /// Deletes the chart chosen in the confirm dialog. On success it closes the editor and reloads,
    /// choosing another chart if the deleted one was shown.
    /// </summary>
    private async Task DeleteAsync()
    {
        if (_deleteTarget is null) return;

        // The id and title are copied before the target is cleared, which closes the confirm
        // dialog at once, even while the delete is still running.
        var chartId = _deleteTarget.Id;
        var title = _deleteTarget.EffectiveTitle;
        _deleteTarget = null;

        // The editor closes and the page reloads only when ActAsync returns true.
        if (await ActAsync((services, ct) =>
                services.GetRequiredService<IInstanceChartService>().DeleteAsync(chartId, ct), title + " was deleted."))
        {
            _editorOpen = false;
            // When the selected chart was deleted, the selection is cleared so the reload falls
            // back to the first chart left.
            if (_selectedId == chartId) _selectedId = 0;
            await LoadInstanceAsync();
        }
    }

    /// <summary>
    /// Any chart type not listed here is shown as "Single statistic".
    /// </summary>
    private static string ChartTypeTitle(ChartType type) => type switch
    {
        ChartType.Line => "Line",
        ChartType.Area => "Area",
        ChartType.StackedArea => "Stacked area",
        ChartType.Bar => "Bar",
        ChartType.StackedBar => "Stacked bar",
        ChartType.Mirrored => "Mirrored (in above, out below)",
        ChartType.Gauge => "Gauge",
        _ => "Single statistic"
    };

    /// <summary>The selectable time ranges, in minutes.</summary>
    private static readonly RangeOption[] Ranges =
    {
        new(60, "Last hour"),
        new(6 * 60, "Last 6 hours"),
        new(24 * 60, "Last 24 hours"),
        new(7 * 24 * 60, "Last 7 days"),
        new(30 * 24 * 60, "Last 30 days"),
        new(90 * 24 * 60, "Last 90 days")
    };

    /// <summary>
    /// One option in the range selector, which is sorted from shortest to longest.
    /// </summary>
    private sealed record RangeOption(int Minutes, string Title);

    /// <summary>What the export needs a browser to measure before it can build the picture.</summary>
    private sealed record ElementSize(double Width, double Height);

    /// <summary>
    /// The metrics offered for the bulk action, a shorter list than the full list in the series
    /// table.
    /// </summary>
    private static readonly MetricKind[] CommonMetricKinds =
    {
        MetricKind.BandwidthInBytesPerSecond,
        MetricKind.BandwidthOutBytesPerSecond,
        MetricKind.BandwidthUsedBytesPerSecond,
        MetricKind.IcmpRoundTripMs,
        MetricKind.IcmpPacketLossPercent,
        MetricKind.IcmpJitterMs,
        MetricKind.UptimeSeconds,
        MetricKind.CpuUtilizationPercent
    };

    /// <summary>Renders the page interactively on the server.</summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        /// <summary>
        /// RenderMode.InteractiveServer is the framework's predefined server-interactive mode. The
        /// attribute on the class applies it to this page.
        /// </summary>
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
