/*
 * Loads a dashboard's data for the instance held in a shared selection state: per-instance
 * summaries, a headline summary, polling engine status, open alerts, busiest interfaces, recent
 * monitor log entries and, when one instance is selected, its charts. A load runs once at
 * initialisation, again on each selection change, and every 30 seconds from a timer that refreshes
 * without the spinner. Each refresh resolves its services through LoadAsync and overwrites the
 * page fields. The computed properties then turn the headline summary into status words such as
 * "up", "warn" and "down". Dispose detaches the selection handler and stops the timer.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

using NetMon.Web.Components.Charts;
using NetMon.Web.Components.Shared;

namespace NetMon.Web.Components.Pages;

/// <summary>The operator's front door: fleet health, polling, alerts and charts.</summary>
public partial class Dashboard : NetMonPage
{
    /// <summary>
    /// Row limits for the alert, interface and log lists; each is passed as the fetch size.
    /// </summary>
    private const int AlertRows = 12;
    private const int InterfaceRows = 10;
    private const int LogRows = 12;
    private IReadOnlyList<InstanceSummary> _instances = Array.Empty<InstanceSummary>();
    private InstanceSummary? _summary;
    private IReadOnlyList<Alert> _alerts = Array.Empty<Alert>();
    private IReadOnlyList<NetworkInterface> _topInterfaces = Array.Empty<NetworkInterface>();
    private PollingEngineStatus? _engine;
    private IReadOnlyList<MonitorLogEntry> _recentLog = Array.Empty<MonitorLogEntry>();
    private IReadOnlyList<DashboardChart> _charts = Array.Empty<DashboardChart>();
    private DateTime? _refreshedUtc;
    /// <summary>
    /// Created only after the first load finishes and released in Dispose.
    /// </summary>
    private System.Threading.Timer? _timer;

    /// <summary>The instance every tile describes.</summary>
    [Inject] private InstanceSwitcher.InstanceState Selection { get; set; } = null!;

    private string DeviceSubtitle
    {
        get
        {
            // Until the first load sets a summary, the subtitle stays empty.
            if (_summary is null)
            {
                return string.Empty;
            }
            return $"{Invariant(_summary.DevicesUp)} reachable";
        }
    }

    private string AlertTileStatus
    {
        get
        {
            // Critical alerts outrank open ones: 3 open with 1 critical gives "down", and 3 open
            // with 0 critical gives "warn". A missing summary counts as zero and gives "up".
            if ((_summary?.CriticalAlerts ?? 0) > 0)
            {
                return "down";
            }
            if ((_summary?.OpenAlerts ?? 0) > 0)
            {
                return "warn";
            }
            return "up";
        }
    }

    private string AvailabilityStatus
    {
        get
        {
            if (_summary is null)
            {
                return "unknown";
            }
            // With these thresholds, 99.5 gives "up", 95 gives "warn" and 89.9 gives "down".
            if (_summary.AvailabilityPercent >= 99)
            {
                return "up";
            }
            if (_summary.AvailabilityPercent >= 90)
            {
                return "warn";
            }
            return "down";
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // The handler is attached before the first await, so a selection change during the initial
        // load already starts another refresh.
        Selection.Changed += OnSelectionChanged;
        await RefreshAsync();
        // Timer refreshes pass quiet: true, so they reload the data without showing the spinner.
        _timer = CreateRefreshTimer(() => RefreshAsync(quiet: true), TimeSpan.FromSeconds(30));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Detaching the handler stops later selection changes from refreshing a disposed page.
            Selection.Changed -= OnSelectionChanged;
            _timer?.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// The refresh task is discarded, so the handler returns without waiting for the reload.
    /// </summary>
    private void OnSelectionChanged() => _ = RefreshAsync();

    private Task RefreshAsync() => RefreshAsync(quiet: false);

    private Task RefreshAsync(bool quiet) => LoadAsync(async (services, ct) =>
    {
        var instances = services.GetRequiredService<IMonitoringInstanceService>();
        var alerts = services.GetRequiredService<IAlertRepository>();
        var interfaces = services.GetRequiredService<IInterfaceRepository>();
        var monitorLog = services.GetRequiredService<IMonitorLogRepository>();
        var charts = services.GetRequiredService<IInstanceChartService>();
        var engine = services.GetRequiredService<IPollingEngine>();

        // The selection is read once, so every query in this refresh uses the same instance even
        // if the selection changes mid-load.
        var selected = Selection.SelectedInstanceId;

        // Every instance, including ones turned off: hiding them here would make
        // "all instances" mean "all running instances", which is rarely what an
        // operator wants when one instance is deliberately paused.
        IReadOnlyList<MonitoringInstance> all = await instances.ListAsync(includeDisabled: true, ct);
        // Summaries are fetched one instance at a time, in list order.
        var summaries = new List<InstanceSummary>(all.Count);
        foreach (MonitoringInstance instance in all)
        {
            summaries.Add(await instances.GetSummaryAsync(instance.Id, ct));
        }
        _instances = summaries;

        // A selected instance missing from the list falls back to the combined view rather than
        // leaving every tile empty; with no selection the tiles always show the combined view.
        // A single instance is shown as itself; otherwise the service summarises every instance's
        // devices by the rule each instance's own summary uses.
        _summary = (selected is { } id ? summaries.FirstOrDefault(s => s.InstanceId == id) : null)
            ?? (summaries.Count == 1 ? summaries[0] : await instances.GetSummaryAsync(null, ct));
        // Engine status is read synchronously, not awaited like the other queries.
        _engine = engine.GetStatus();

        // Only the first page is requested, most severe first. A null selection is passed through
        // unchanged.
        PagedResult<Alert> openAlerts = await alerts.SearchAsync(new AlertQuery
        {
            InstanceId = selected,
            OpenOnly = true,
            Page = 1,
            PageSize = AlertRows,
            SortBy = "Severity",
            SortDescending = true
        }, ct);
        _alerts = openAlerts.Items;

        // The lists follow the selected instance like the tiles.
        _topInterfaces = await interfaces.TopByUtilizationAsync(InterfaceRows, ct, selected);

        // The newest LogRows entries, ordered by timestamp descending.
        PagedResult<MonitorLogEntry> log = await monitorLog.SearchAsync(new MonitorLogQuery
        {
            InstanceId = selected,
            Page = 1,
            PageSize = LogRows,
            SortBy = "TimestampUtc",
            SortDescending = true
        }, ct);
        _recentLog = log.Items;

        // Charts load only for a concrete selected instance; the combined view shows none.
        _charts = selected is { } instanceId ? await LoadChartsAsync(charts, instanceId, ct) : Array.Empty<DashboardChart>();
        // Set only after every query above has completed, so it marks the last complete refresh.
        _refreshedUtc = DateTime.UtcNow;
    }, showSpinner: !quiet);

    private static async Task<IReadOnlyList<DashboardChart>> LoadChartsAsync(IInstanceChartService charts, int instanceId, CancellationToken ct)
    {
        IReadOnlyList<InstanceChart> definitions = await charts.ListAsync(instanceId, true, ct);
        var loaded = new List<DashboardChart>(definitions.Count);
        // Ties in SortOrder are broken by Id, so charts with equal sort order keep a stable
        // position.
        foreach (InstanceChart definition in definitions.OrderBy(d => d.SortOrder).ThenBy(d => d.Id))
        {
            // Chart data is fetched one definition at a time.
            loaded.Add(new DashboardChart(definition, await charts.GetDataAsync(definition.Id, ct: ct)));
        }
        return loaded;
    }

    /// <summary>
    /// Any state other than enabled or paused shows as down.
    /// </summary>
    private static string InstanceBadge(InstanceState state) => state switch
    {
        InstanceState.Enabled => "up",
        InstanceState.Paused => "warn",
        _ => "down"
    };

    /// <summary>
    /// 90 and above gives "down", 70 up to 90 gives "warn", and below 70 gives "up". For example,
    /// 75 gives "warn".
    /// </summary>
    private static string UtilisationClass(double percent) => percent >= 90 ? "down" : percent >= 70 ? "warn" : "up";

    /// <summary>
    /// The value is clamped first, so 123.4 shows "100%", -3 shows "0%" and 42.06 shows "42.1%".
    /// </summary>
    private static string Percent(double value) => Math.Clamp(value, 0, 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Invariant culture keeps numbers free of locale-specific digit grouping or separators.
    /// </summary>
    private static string Invariant(int value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    private static string Invariant(long value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A chart definition with the data it was loaded with.</summary>
    private sealed record DashboardChart(InstanceChart Definition, ChartData Data);
}
