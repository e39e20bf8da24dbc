/*
 * Shows one monitoring instance by loading it, its summary, every chart and its devices through
 * the inherited LoadAsync helper, then drawing the page from those four fields. BuildRenderTree
 * draws the title and any load error, then hands RenderBody to a LoadingBlock as its child
 * content. RenderBody splits the page into a header, summary tiles, a settings card, a charts card
 * and a device table, each drawn by a helper inside its own region. The loader fills the fields
 * and the render methods only read them, so the render methods must tolerate a null instance or
 * summary and empty lists.
 */
using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Web.Components.Charts;
using NetMon.Web.Components.Shared;

namespace NetMon.Web.Components.Pages;

/// <summary>
/// One monitoring instance: its settings, its charts, and the devices polled
/// under it. State is never only a colour — the badge and the reason say
/// plainly when an instance is paused or disabled.
/// </summary>
[Authorize(Policy = "DeviceView")]
[Route("/instances/{Id:int}")]
[InstanceDetail.InteractiveServerRenderMode]
public class InstanceDetail : NetMonPage
{
    /// <summary>Identifier of the instance shown.</summary>
    [Parameter]
    public int Id { get; set; }

    /// <summary>
    /// Null either before the first load finishes or when no instance has this Id; RenderBody
    /// treats both as "No such instance" once loading has ended.
    /// </summary>
    private MonitoringInstance? _instance;
    /// <summary>
    /// Stays null until a load finds the instance; RenderBody skips the summary tiles while it is
    /// null.
    /// </summary>
    private InstanceSummary? _summary;
    /// <summary>
    /// Starts as an empty list so the render methods can read Count before any load has run.
    /// </summary>
    private IReadOnlyList<Device> _devices = [];
    private IReadOnlyList<InstanceChart> _charts = [];

    /// <inheritdoc />
    protected override Task OnParametersSetAsync()
        => LoadAsync(async (services, ct) =>
        {
            // Services are taken from the provider that LoadAsync passes in, not injected into the
            // page, so each load resolves its own instances of them.
            var instances = services.GetRequiredService<IMonitoringInstanceService>();
            var charts = services.GetRequiredService<IInstanceChartService>();
            var devices = services.GetRequiredService<IDeviceRepository>();

            // The instance is fetched first because the other three queries are only worth running
            // when it exists.
            _instance = await instances.GetAsync(Id, ct);
            if (_instance is null)
            {
                // On a missing instance the other fields keep whatever they held before; that is
                // harmless because RenderBody renders only the EmptyState when _instance is null
                // and never reads them.
                return;
            }
            _summary = await instances.GetSummaryAsync(Id, ct);
            // dashboardOnly: false asks for every chart of the instance, not only those pinned to
            // the dashboard, which the Charts card relies on.
            _charts = await charts.ListAsync(Id, dashboardOnly: false, ct);
            // Requests a single page of 1000 devices filtered to this instance and sorted by name;
            // only Items of that one page is kept, and no further pages are requested.
            var deviceList = await devices.SearchAsync(
                new DeviceQuery { InstanceId = Id, PageSize = 1000, SortBy = "Name" }, ct);
            _devices = deviceList.Items;
        }, true);

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Falls back to "Instance" in the tab title while the instance is still loading or when it
        // was not found.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(0, _instance?.Name ?? "Instance");
            title.AddContent(1, " — ");
            title.AddContent(2, "NetMon");
        }));
        builder.CloseComponent();

        // The error alert is drawn outside the LoadingBlock, so it appears above whatever the
        // block shows, including the EmptyState for a missing instance.
        if (LoadError is not null)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "nm-alert danger");
            builder.AddAttribute(4, "role", "alert");
            builder.AddContent(5, "This instance could not be loaded: ");
            builder.AddContent(6, LoadError);
            builder.CloseElement();
        }

        builder.OpenComponent<LoadingBlock>(7);
        // The spinner shows only while loading with no instance yet. On a later reload, for
        // example after Id changes, Loading is true but the previous instance is still set, so the
        // old body stays visible instead of flashing to a spinner.
        builder.AddComponentParameter(8, "Loading", Loading && _instance is null);
        builder.AddComponentParameter(9, "Message", "Reading the instance");
        // RenderBody is passed as the block's child content, so it runs whenever the LoadingBlock
        // renders its children.
        builder.AddAttribute(10, "ChildContent", (RenderFragment)RenderBody);
        builder.CloseComponent();
    }

    /// <summary>
    /// Chooses between the not-found EmptyState and the full page, and wraps each helper in a
    /// region so the helper can number its own frames from zero without clashing with the numbers
    /// used here.
    /// </summary>
    private void RenderBody(RenderTreeBuilder builder)
    {
        var instance = _instance;
        if (instance is null)
        {
            builder.OpenComponent<EmptyState>(0);
            builder.AddComponentParameter(1, "Title", "No such instance");
            builder.AddComponentParameter(2, "Description", "It may have been deleted since this link was made.");
            builder.AddAttribute(3, "Actions", (RenderFragment)(actions =>
                actions.AddMarkupContent(0, "<a class=\"nm-btn nm-btn-primary\" href=\"/instances\">Back to instances</a>")));
            builder.CloseComponent();
            return;
        }

        builder.OpenRegion(4);
        RenderHead(builder, instance);
        builder.CloseRegion();

        // The summary may be absent even when the instance exists, and then the tile row is left
        // out entirely rather than drawn with empty values.
        if (_summary is not null)
        {
            builder.OpenRegion(5);
            RenderSummary(builder, _summary);
            builder.CloseRegion();
        }

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "nm-grid nm-grid-2 nm-mt");
        builder.OpenRegion(8);
        RenderSettings(builder, instance);
        builder.CloseRegion();
        builder.OpenRegion(9);
        RenderCharts(builder);
        builder.CloseRegion();
        builder.CloseElement();

        builder.OpenRegion(10);
        RenderDevices(builder);
        builder.CloseRegion();
    }

    /// <summary>
    /// Draws the heading with a colour swatch, the state badge and the navigation buttons. When the
    /// instance is not enabled, it adds a sentence that spells out what that state means for
    /// polling and alerts.
    /// </summary>
    private void RenderHead(RenderTreeBuilder builder, MonitoringInstance instance)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nm-page-head");

        builder.OpenElement(2, "h1");
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "nm-instance-swatch");
        // A null colour falls back to the CSS accent variable; any saved colour is placed straight
        // into the inline background style.
        builder.AddAttribute(5, "style", "background:" + (instance.Color ?? "var(--nm-accent)"));
        builder.CloseElement();
        builder.AddContent(6, " ");
        builder.AddContent(7, instance.DisplayName);
        builder.CloseElement();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "nm-page-actions");
        builder.OpenElement(10, "span");
        // The badge class comes from StateClass, so its colour matches the same up/warn/down words
        // the summary tiles use.
        builder.AddAttribute(11, "class", "nm-badge " + StateClass(instance.State));
        // The badge text is the state value itself, so the state is written out and not shown only
        // as a colour.
        builder.AddContent(12, instance.State);
        builder.CloseElement();
        builder.OpenElement(13, "a");
        builder.AddAttribute(14, "class", "nm-btn nm-btn-sm");
        builder.AddAttribute(15, "href", "/charts?instanceId=" + Invariant(Id));
        builder.AddContent(16, "Charts");
        builder.CloseElement();
        builder.AddMarkupContent(17, "<a class=\"nm-btn nm-btn-sm\" href=\"/instances\">All instances</a>");
        builder.CloseElement();

        builder.CloseElement();

        // Every state other than Enabled gets a warning. Paused gets the paused sentence, and any
        // other value gets the disabled sentence.
        if (instance.State != InstanceState.Enabled)
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "nm-alert warning");
            builder.AddAttribute(20, "role", "status");
            builder.AddContent(21, instance.State == InstanceState.Paused
                ? "This instance is paused: collection continues but its alerts are not notified."
                : "This instance is disabled: its devices are not polled and their alerts are suppressed.");
            // The reason is appended only when one was saved, after a dash, in muted text.
            if (!string.IsNullOrWhiteSpace(instance.StateReason))
            {
                builder.OpenElement(22, "span");
                builder.AddAttribute(23, "class", "nm-muted");
                builder.AddContent(24, " — ");
                builder.AddContent(25, instance.StateReason);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Builds four StatTiles and derives each tile's status word from the summary counts, using
    /// "down" for bad, "warn" for degraded and "up" for healthy.
    /// </summary>
    private static void RenderSummary(RenderTreeBuilder builder, InstanceSummary summary)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nm-grid nm-grid-4");

        builder.OpenRegion(2);
        RenderTile(builder, "Devices",
            Invariant(summary.DeviceCount),
            Invariant(summary.DevicesUp) + " reachable",
            summary.DevicesDown > 0 ? "down" : "up");
        builder.CloseRegion();

        builder.OpenRegion(3);
        RenderTile(builder, "Devices down",
            Invariant(summary.DevicesDown),
            Invariant(summary.DevicesWarning) + " in warning",
            summary.DevicesDown > 0 ? "down" : "up");
        builder.CloseRegion();

        builder.OpenRegion(4);
        RenderTile(builder, "Open alerts",
            Invariant(summary.OpenAlerts),
            Invariant(summary.CriticalAlerts) + " critical or major",
            summary.CriticalAlerts > 0 ? "down" : summary.OpenAlerts > 0 ? "warn" : "up");
        builder.CloseRegion();

        builder.OpenRegion(5);
        RenderTile(builder, "Availability",
            Formatting.Number(summary.AvailabilityPercent, 1) + " %",
            summary.AverageLatencyMs is double latency
                ? "Average latency " + Formatting.Number(latency, 1) + " ms"
                : "Devices reachable now",
            summary.AvailabilityPercent >= 99d ? "up" : summary.AvailabilityPercent >= 90d ? "warn" : "down");
        builder.CloseRegion();

        builder.CloseElement();
    }

    /// <summary>
    /// Thin wrapper so all four tiles share one StatTile layout; it restarts numbering at zero and
    /// relies on the caller's region to keep the tiles apart.
    /// </summary>
    private static void RenderTile(RenderTreeBuilder builder, string label, string value, string sub, string status)
    {
        builder.OpenComponent<StatTile>(0);
        builder.AddComponentParameter(1, "Label", label);
        builder.AddComponentParameter(2, "Value", value);
        builder.AddComponentParameter(3, "Sub", sub);
        builder.AddComponentParameter(4, "Status", status);
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders a definition list whose kind, intervals, failure threshold and notification rows are
    /// always present. Description, location and contact rows appear only when their text is not
    /// blank.
    /// </summary>
    private static void RenderSettings(RenderTreeBuilder builder, MonitoringInstance instance)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nm-card");
        builder.AddMarkupContent(2, "<div class=\"nm-card-head\"><span>Settings</span></div>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "nm-card-body");
        builder.OpenElement(5, "dl");
        builder.AddAttribute(6, "class", "nm-dl");

        builder.AddMarkupContent(7, "<dt>Kind</dt>");
        builder.OpenElement(8, "dd");
        builder.AddContent(9, instance.Kind);
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(instance.Description))
        {
            builder.AddMarkupContent(10, "<dt>Description</dt>");
            builder.OpenElement(11, "dd");
            builder.AddAttribute(12, "class", "nm-muted");
            builder.AddContent(13, instance.Description);
            builder.CloseElement();
        }

        builder.AddMarkupContent(14, "<dt>SNMP poll interval</dt>");
        builder.OpenElement(15, "dd");
        builder.AddAttribute(16, "class", "nm-num");
        builder.AddContent(17, Invariant(instance.DefaultPollIntervalSeconds));
        builder.AddContent(18, " s");
        builder.CloseElement();

        builder.AddMarkupContent(19, "<dt>Ping interval</dt>");
        builder.OpenElement(20, "dd");
        builder.AddAttribute(21, "class", "nm-num");
        builder.AddContent(22, Invariant(instance.DefaultPingIntervalSeconds));
        builder.AddContent(23, " s");
        builder.CloseElement();

        builder.AddMarkupContent(24, "<dt>Down after</dt>");
        builder.OpenElement(25, "dd");
        builder.AddAttribute(26, "class", "nm-num");
        builder.AddContent(27, Invariant(instance.DownAfterFailures));
        builder.AddContent(28, " failures");
        builder.CloseElement();

        builder.AddMarkupContent(29, "<dt>Notifications</dt>");
        builder.OpenElement(30, "dd");
        // This shows only the instance's AreNotificationsActive flag as Delivered or Suppressed
        // and draws no other conclusion from it.
        builder.AddContent(31, instance.AreNotificationsActive ? "Delivered" : "Suppressed");
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(instance.Location))
        {
            builder.AddMarkupContent(32, "<dt>Location</dt>");
            builder.OpenElement(33, "dd");
            builder.AddContent(34, instance.Location);
            builder.CloseElement();
        }

        // The contact row appears when either the name or the email is set, so a record with just
        // an email still shows a contact.
        if (!string.IsNullOrWhiteSpace(instance.ContactName) || !string.IsNullOrWhiteSpace(instance.ContactEmail))
        {
            builder.AddMarkupContent(35, "<dt>Contact</dt>");
            builder.OpenElement(36, "dd");
            builder.AddContent(37, instance.ContactName);
            // The email is shown beside the contact name, or alone when no name was saved.
            if (!string.IsNullOrWhiteSpace(instance.ContactEmail))
            {
                builder.OpenElement(38, "span");
                builder.AddAttribute(39, "class", "nm-muted");
                // A null separator renders nothing. With a blank name and the email "ops@x" the
                // cell shows only the email, while with both set it reads "Name — ops@x".
                builder.AddContent(40, string.IsNullOrWhiteSpace(instance.ContactName) ? null : " — ");
                builder.AddContent(41, instance.ContactEmail);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the Charts card, with a header link to the full chart list for this instance and
    /// then one row per loaded chart, or the empty-state hint.
    /// </summary>
    private void RenderCharts(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nm-card");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "nm-card-head");
        builder.AddMarkupContent(4, "<span>Charts</span><span class=\"nm-spacer\"></span>");
        builder.OpenElement(5, "a");
        builder.AddAttribute(6, "class", "nm-btn nm-btn-sm nm-btn-ghost");
        builder.AddAttribute(7, "href", "/charts?instanceId=" + Invariant(Id));
        builder.AddContent(8, "Open");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "nm-card-body");
        // An empty list shows a hint instead of an empty card body; every chart of the instance was
        // loaded.
        if (_charts.Count == 0)
        {
            builder.OpenComponent<EmptyState>(11);
            builder.AddComponentParameter(12, "Title", "No charts yet");
            builder.AddComponentParameter(13, "Description", "Build one from any device, interface and metric in this instance.");
            builder.CloseComponent();
        }
        else
        {
            // Each row reuses the same sequence numbers and has no key, so Blazor matches the rows
            // to the previous render by position in the list.
            foreach (var chart in _charts)
            {
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "nm-row");
                builder.OpenElement(16, "a");
                // The link uses the chart's own InstanceId rather than the page Id, so the target
                // URL always names the chart's instance.
                builder.AddAttribute(17, "href", "/charts/" + Invariant(chart.Id) + "?instanceId=" + Invariant(chart.InstanceId));
                builder.AddContent(18, chart.EffectiveTitle);
                builder.CloseElement();
                builder.AddMarkupContent(19, "<span class=\"nm-spacer\"></span>");
                builder.OpenElement(20, "span");
                builder.AddAttribute(21, "class", "nm-chip");
                builder.AddContent(22, chart.ChartType);
                builder.CloseElement();
                // Only charts pinned to the dashboard get the second chip.
                if (chart.ShowOnDashboard)
                {
                    builder.AddMarkupContent(23, "<span class=\"nm-chip\" title=\"Also shown on the dashboard\">Dashboard</span>");
                }
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Renders the Devices card, with a link to the filtered device list and then one table row per
    /// loaded device, or an empty-state hint when there are none.
    /// </summary>
    private void RenderDevices(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nm-card nm-mt");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "nm-card-head");
        builder.AddMarkupContent(4, "<span>Devices</span><span class=\"nm-spacer\"></span>");
        builder.OpenElement(5, "a");
        builder.AddAttribute(6, "class", "nm-btn nm-btn-sm nm-btn-ghost");
        builder.AddAttribute(7, "href", "/devices?instanceId=" + Invariant(Id));
        builder.AddContent(8, "Open the device list");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "nm-card-body nm-flush");
        if (_devices.Count == 0)
        {
            builder.OpenComponent<EmptyState>(11);
            builder.AddComponentParameter(12, "Title", "No devices in this instance");
            builder.AddComponentParameter(13, "Description", "Add one from the device page, or move existing devices into it.");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "nm-table-wrap");
            builder.OpenElement(16, "table");
            builder.AddAttribute(17, "class", "nm-table nm-table-compact");
            builder.AddMarkupContent(18,
                "<thead><tr><th>Device</th><th>Address</th><th>Status</th>"
                + "<th class=\"nm-right\">Latency</th><th class=\"nm-right\">Loss</th>"
                + "<th class=\"nm-right\">Last seen</th></tr></thead>");
            builder.OpenElement(19, "tbody");
            foreach (var device in _devices)
            {
                builder.OpenElement(20, "tr");

                builder.OpenElement(21, "td");
                builder.AddAttribute(22, "class", "nm-truncate");
                builder.OpenComponent<DeviceLink>(23);
                builder.AddComponentParameter(24, "DeviceId", device.Id);
                builder.AddComponentParameter(25, "Name", device.Name);
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(26, "td");
                builder.AddAttribute(27, "class", "nm-num nm-nowrap");
                builder.AddContent(28, device.IpAddress);
                builder.CloseElement();

                builder.OpenElement(29, "td");
                builder.OpenComponent<StatusBadge>(30);
                builder.AddComponentParameter(31, "Status", device.Status);
                // The device's last error message goes to the badge as its description, so the
                // badge can explain a failing status.
                builder.AddComponentParameter(32, "Description", device.LastErrorMessage);
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(33, "td");
                builder.AddAttribute(34, "class", "nm-right nm-num nm-nowrap");
                // A device with no recorded response time shows a dash instead of a number.
                builder.AddContent(35, device.LastResponseMs is double response
                    ? Formatting.Number(response, 1) + " ms"
                    : "—");
                builder.CloseElement();

                builder.OpenElement(36, "td");
                builder.AddAttribute(37, "class", "nm-right nm-num nm-nowrap");
                // Packet loss is formatted with no decimal places, unlike latency, and shows a
                // dash when no value is known.
                builder.AddContent(38, device.LastPacketLossPercent is double loss
                    ? Formatting.Number(loss, 0) + " %"
                    : "—");
                builder.CloseElement();

                builder.OpenElement(39, "td");
                builder.AddAttribute(40, "class", "nm-right nm-nowrap nm-small nm-muted");
                builder.AddContent(41, Formatting.FormatRelative(device.LastSeenUtc));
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

    /// <summary>
    /// Maps a state to the status word the badge class uses. Enabled is "up", Paused is "warn", and
    /// any other value, including any added later, falls to "down".
    /// </summary>
    private static string StateClass(InstanceState state) => state switch
    {
        InstanceState.Enabled => "up",
        InstanceState.Paused => "warn",
        _ => "down"
    };

    /// <summary>
    /// Formats with the invariant culture so the integers put into URLs and numeric cells do not
    /// depend on the culture the server runs under.
    /// </summary>
    private static string Invariant(int value) =>
        value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Nested attribute that gives this page the InteractiveServer render mode. It is applied
    /// through the attribute on the class, so the page's events and reloads run on the server.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
