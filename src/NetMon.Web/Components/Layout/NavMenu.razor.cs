/*
 * Renders the sidebar navigation for a Blazor Server circuit and keeps an open-alert badge
 * current. BuildRenderTree walks the static NavGroups table and wraps every item that names a
 * policy in an AuthorizeView, so a link appears only when that policy succeeds. OnInitializedAsync
 * subscribes to location and shell changes for re-rendering. If the user passes "AlertView", it
 * loads the alert counts and starts a timer that reloads them every 20 seconds, each load in a
 * fresh DI scope. The count and severity fields written by those loads are read during rendering,
 * and Dispose unhooks the events, stops the timer and cancels pending loads. The static TitleFor
 * maps a URI to a top-bar title through RouteTitles.
 */
using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Components.Layout;

/// <summary>Left-hand navigation, grouped by concern.</summary>
[NavMenu.InteractiveServerMode]
public class NavMenu : ComponentBase, IDisposable
{
  /// <summary>
  /// Used as both the timer's due time and its period, so the first timed reload comes 20 seconds
  /// after the initial load.
  /// </summary>
  private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(20);
  /// <summary>
  /// Shared opening svg tag; AddNavLink appends each item's Icon shapes and the closing tag, so all
  /// icons get the same size and stroke style.
  /// </summary>
  private const string IconOpen =
    """<svg class="nm-icon" width="16" height="16" viewBox="0 0 24 24" fill="none" stroke="currentColor" stroke-width="1.8" stroke-linecap="round" stroke-linejoin="round" aria-hidden="true" focusable="false">""";
  /// <summary>
  /// Cancelled in Dispose; its token goes to the repository query and it is checked before each
  /// timed refresh, so ticks after disposal do no work.
  /// </summary>
  private readonly CancellationTokenSource _stopping = new();
  /// <summary>
  /// Stays null when the user cannot view alerts, which is why Dispose uses the null-conditional
  /// call.
  /// </summary>
  private System.Threading.Timer? _refresh;
  /// <summary>
  /// Written by RefreshAlertCountAsync, possibly from a timer thread, and read during rendering; it
  /// stays 0 until a load succeeds.
  /// </summary>
  private int _openAlerts;
  private bool _hasSevereAlert;
  private bool _canViewAlerts;

  [Inject] private ILogger<NavMenu> Logger { get; set; } = default!;
  [Inject] private MainLayout.ShellState Shell { get; set; } = default!;
  [Inject] private AuthenticationStateProvider AuthState { get; set; } = default!;
  [Inject] private IAuthorizationService Authorization { get; set; } = default!;
  [Inject] private IServiceScopeFactory ScopeFactory { get; set; } = default!;
  [Inject] private NavigationManager Navigation { get; set; } = default!;

  /// <summary>
  /// CSS modifier for the badge: "down" when any open alert is Major or higher, otherwise "warn".
  /// </summary>
  private string OpenAlertBadgeClass => _hasSevereAlert ? "down" : "warn";

  /// <summary>
  /// For example, a count of 1 gives "1 open alert" and 3 gives "3 open alerts"; invariant
  /// formatting keeps the digits culture-neutral.
  /// </summary>
  private string OpenAlertTitle => _openAlerts == 1
    ? "1 open alert"
    : _openAlerts.ToString(CultureInfo.InvariantCulture) + " open alerts";

  /// <inheritdoc />
  protected override void BuildRenderTree(RenderTreeBuilder builder)
  {
    // Sequence numbers are fixed literals tied to source position so the renderer can diff
    // successive renders; loop iterations reuse the same numbers.
    builder.OpenElement(0, "nav");
    builder.AddAttribute(1, "class", "nm-sidebar " + (Shell.SidebarOpen ? "open" : null));
    builder.OpenElement(2, "div");
    builder.AddAttribute(3, "class", "nm-brand");
    builder.AddMarkupContent(4, """<img src="netmon.ico" alt width="26" height="26">""");
    builder.OpenElement(5, "span");
    builder.AddAttribute(6, "class", "nm-brand-name");
    builder.AddContent(7, "NetMon");
    builder.CloseElement();
    builder.CloseElement();

    builder.OpenElement(8, "div");
    builder.AddAttribute(9, "class", "nm-nav");
    foreach (var group in NavGroups)
    {
      builder.OpenElement(10, "div");
      builder.AddAttribute(11, "class", "nm-nav-group");
      // Group titles are inserted as raw markup, which is only sound because they come from the
      // static table.
      builder.AddMarkupContent(12, $"<div class=\"nm-nav-title\">{group.Title}</div>");
      foreach (var item in group.Items)
      {
        if (item.Policy is null)
        {
          // The region starts a new sequence scope, so the numbers AddNavLink uses from 0 upward
          // do not clash with this method's numbers.
          builder.OpenRegion(13);
          AddNavLink(builder, item);
          builder.CloseRegion();
          continue;
        }
        // AuthorizeView renders ChildContent only when the item's policy succeeds; the
        // authentication state passed in is ignored.
        builder.OpenComponent<AuthorizeView>(14);
        builder.AddComponentParameter(15, "Policy", item.Policy);
        builder.AddAttribute(16, "ChildContent",
          (RenderFragment<AuthenticationState>)(_ => content => AddNavLink(content, item)));
        builder.CloseComponent();
      }
      builder.CloseElement();
    }
    builder.CloseElement();
    builder.CloseElement();
  }

  private void AddNavLink(RenderTreeBuilder builder, NavItem item)
  {
    // Sequence numbers restart at 0 because every caller invokes this inside a region or an
    // AuthorizeView child fragment, each of which has its own sequence scope.
    builder.OpenComponent<NavLink>(0);
    builder.AddComponentParameter(1, "href", item.Href);
    // Prefix matching marks the link active on sub-paths such as "/devices/5"; the Dashboard uses
    // All so "/" is not active on every page.
    builder.AddComponentParameter(2, "Match", item.Match);
    builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
    {
      content.AddMarkupContent(4, IconOpen + item.Icon + "</svg>");
      content.AddMarkupContent(5, $"<span>{item.Label}</span>");
      // Only the Alerts item sets ShowsAlertCount, and the badge appears only for a positive
      // count, using the field values current at render time.
      if (item.ShowsAlertCount && _openAlerts > 0)
      {
        content.OpenElement(6, "span");
        content.AddAttribute(7, "class", "nm-badge nm-nav-count " + OpenAlertBadgeClass);
        content.AddAttribute(8, "title", OpenAlertTitle);
        content.AddContent(9, _openAlerts.ToString(CultureInfo.InvariantCulture));
        content.CloseElement();
      }
    }));
    builder.CloseComponent();
  }

  /// <inheritdoc />
  protected override async Task OnInitializedAsync()
  {
    Navigation.LocationChanged += OnLocationChanged;
    Shell.Changed += OnShellChanged;
    var state = await AuthState.GetAuthenticationStateAsync();
    // This is the same policy that guards the Alerts link; on failure no query runs and no timer
    // starts, so the count stays 0 and no badge is drawn.
    var authorization = await Authorization.AuthorizeAsync(state.User, "AlertView");
    _canViewAlerts = authorization.Succeeded;
    if (!_canViewAlerts) return;
    await RefreshAlertCountAsync();
    // The timer starts only after the first load has finished.
    _refresh = new System.Threading.Timer(OnRefreshTick, null, RefreshInterval, RefreshInterval);
  }

  /// <inheritdoc />
  /// The alert-count timer stops with the component.
  public void Dispose()
  {
    Navigation.LocationChanged -= OnLocationChanged;
    Shell.Changed -= OnShellChanged;
    _refresh?.Dispose();
    // Cancelling lets a pending CountOpenBySeverityAsync see the request; once the source is
    // disposed, reading its Token throws ObjectDisposedException, which RefreshAlertCountAsync
    // catches.
    if (!_stopping.IsCancellationRequested) _stopping.Cancel();
    _stopping.Dispose();
  }

  // ---- Active item tracking -------------------------------------------------

  /// <summary>Maps a navigation URI to a readable page title for the top bar.</summary>
  public static string TitleFor(string? uri, string? baseUri)
  {
    var path = NormalisePath(uri, baseUri);
    if (path == "/") return "Dashboard";

    // bestRoute holds the matched route, and only a longer match replaces it, so the most
    // specific route wins whatever the array order. A route matches only the whole path or the
    // path followed by "/", so "/alerts" never claims "/alert-rules".
    var bestRoute = string.Empty;
    var bestTitle = string.Empty;
    foreach (var (route, title) in RouteTitles)
      if ((path.Equals(route, StringComparison.OrdinalIgnoreCase)  ||
           path.StartsWith(route + "/", StringComparison.OrdinalIgnoreCase)) &&
          route.Length > bestRoute.Length)
      {
        bestRoute = route;
        bestTitle = title;
      }
    // Paths matching no route fall back to a title built from their first segment.
    return bestTitle.Length > 0 ? bestTitle : Humanise(path);
  }

  private static string NormalisePath(string? uri, string? baseUri)
  {
    // A null or blank URI counts as the root, which TitleFor reports as "Dashboard".
    if (string.IsNullOrWhiteSpace(uri)) return "/";
    var path = uri;
    // The base prefix is removed case-insensitively; other absolute URIs are reduced to their
    // path, and relative strings are kept as given.
    if (!string.IsNullOrWhiteSpace(baseUri) && path.StartsWith(baseUri, StringComparison.OrdinalIgnoreCase))
      path = path[baseUri.Length..];
    else if (Uri.TryCreate(path, UriKind.Absolute, out var absolute))
      path = absolute.AbsolutePath;
    // Everything from the first '?' or '#' onward is dropped, so a query or fragment never affects
    // matching.
    var query = path.IndexOfAny(['?', '#']);
    if (query >= 0) path = path[..query];
    path = path.TrimEnd('/');
    // An empty result becomes "/", and a leading slash is added when removing the base left none,
    // so every result starts with '/'.
    return path.Length == 0 ? "/" : path.StartsWith('/') ? path : "/" + path;
  }

  private static string Humanise(string path)
  {
    // Only the first segment is used, with hyphens turned into spaces: "/net-scan/3" becomes "Net
    // scan".
    var word = path.Trim('/').Split('/')[0].Replace('-', ' ');
    return word.Length == 0 ? "Dashboard" : char.ToUpperInvariant(word[0]) + word[1..];
  }

  private void OnLocationChanged(object? sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs args)
  {
    // Each navigation closes the sidebar and re-renders; InvokeAsync is used because the event can
    // be raised outside the renderer's synchronization context.
    Shell.CloseSidebar();
    _ = InvokeAsync(StateHasChanged);
  }

  private void OnShellChanged() => _ = InvokeAsync(StateHasChanged);

  private async Task RefreshAndRenderAsync()
  {
    // Skips ticks that arrive after Dispose has requested cancellation.
    if (_stopping.IsCancellationRequested) return;
    await RefreshAlertCountAsync();
    // InvokeAsync throws ObjectDisposedException once the renderer is gone, so a tick that races
    // with the circuit closing only logs at trace level.
    try { await InvokeAsync(StateHasChanged); }
    catch (ObjectDisposedException) { Logger.LogTrace("The alert badge stopped refreshing because the circuit closed."); }
  }

  /// <summary>
  /// The timer callback is synchronous, so the refresh is fire-and-forget; its failures are caught
  /// inside RefreshAlertCountAsync and RefreshAndRenderAsync.
  /// </summary>
  private void OnRefreshTick(object? state) => _ = RefreshAndRenderAsync();

  private async Task RefreshAlertCountAsync()
  {
    try
    {
      // A fresh async scope per load gives the repository its own scoped services, which are
      // disposed when the count finishes.
      await using var scope = ScopeFactory.CreateAsyncScope();
      var alerts = scope.ServiceProvider.GetRequiredService<IAlertRepository>();
      var counts = await alerts.CountOpenBySeverityAsync(_stopping.Token);
      var total = 0;
      var severe = false;
      // Example: Minor 2 and Major 1 give total 3 with severe set, so the badge reads "3" with
      // class "down". The comparison relies on the enum's numeric order.
      foreach (var (severity, count) in counts)
      {
        total += count;
        if (count > 0 && severity >= AlertSeverity.Major) severe = true;
      }
      // The fields change only after a complete, successful count, so on any failure the badge
      // keeps its previous values.
      _openAlerts = total;
      _hasSevereAlert = severe;
    }
    catch (OperationCanceledException)
    {
      Logger.LogTrace("The open-alert count was cancelled while the circuit was closing.");
    }
    catch (ObjectDisposedException)
    {
      Logger.LogTrace("The open-alert count stopped because the circuit had already closed.");
    }
    catch (Exception exception)
    {
      // Any other failure is logged as a warning and the badge keeps showing the last good count.
      Logger.LogWarning(exception, "Could not refresh the open-alert count for the navigation badge.");
    }
  }

  /// <summary>
  /// Lookup order does not matter, because TitleFor keeps the longest matching route.
  /// </summary>
  private static readonly (string Route, string Title)[] RouteTitles =
  [
    ("/devices", "Devices"), ("/interfaces", "Interfaces"), ("/map", "Network map"),
    ("/instances", "Instances"), ("/charts", "Charts"), ("/alerts", "Alerts"),
    ("/alert-rules", "Alert rules"), ("/maintenance", "Maintenance"), ("/syslog", "Syslog"),
    ("/traffic", "Traffic"), ("/captures", "Captures"), ("/monitor-log", "Monitor log"),
    ("/backups", "Config backups"), ("/reports", "Reports"), ("/discovery", "Discovery"),
    ("/settings", "Settings"), ("/users", "Users"), ("/about", "About"),
    ("/login", "Sign in"), ("/denied", "Access denied"), ("/error", "Error"),
  ];

  // ---- Menu layout ----------------------------------------------------------

  private sealed record NavItem(
    string? Policy, string Href, string Label, string Icon,
    NavLinkMatch Match = NavLinkMatch.Prefix, bool ShowsAlertCount = false);

  /// <summary>
  /// Groups and items render in array order; an item with a null Policy is shown to everyone.
  /// </summary>
  private sealed record NavGroup(string Title, NavItem[] Items);

  private static readonly NavGroup[] NavGroups =
  [
    new("Monitoring",
    [
      new(null, "/", "Dashboard",
        """<rect x="3" y="3" width="7" height="7" rx="1"></rect><rect x="14" y="3" width="7" height="7" rx="1"></rect><rect x="3" y="14" width="7" height="7" rx="1"></rect><rect x="14" y="14" width="7" height="7" rx="1"></rect>""",
        NavLinkMatch.All),
      new("DeviceView", "/devices", "Devices",
        """<rect x="3" y="4" width="18" height="7" rx="2"></rect><rect x="3" y="13" width="18" height="7" rx="2"></rect><path d="M7 7.5h.01M7 16.5h.01"></path>"""),
      new("DeviceView", "/interfaces", "Interfaces",
        """<rect x="2" y="7" width="20" height="10" rx="2"></rect><path d="M6 11v2M10 11v2M14 11v2M18 11v2"></path>"""),
      new("DeviceView", "/map", "Network map",
        """<circle cx="5" cy="6" r="2"></circle><circle cx="19" cy="6" r="2"></circle><circle cx="12" cy="18" r="2"></circle><path d="M7 6h10M6.2 7.9 10.8 16M17.8 7.9 13.2 16"></path>"""),
    ]),
    new("Instances",
    [
      new("DeviceView", "/instances", "Instances",
        """<path d="M12 3 3 7.5 12 12l9-4.5Z"></path><path d="m3 12 9 4.5L21 12"></path><path d="m3 16.5 9 4.5 9-4.5"></path>"""),
      new("DeviceView", "/charts", "Charts",
        """<path d="M3 3v18h18"></path><path d="m7 14 3-4 3 3 5-7"></path>"""),
    ]),
    new("Alerting",
    [
      new("AlertView", "/alerts", "Alerts",
        """<path d="M18 8a6 6 0 1 0-12 0c0 6-3 7-3 7h18s-3-1-3-7"></path><path d="M13.7 20a2 2 0 0 1-3.4 0"></path>""",
        ShowsAlertCount: true),
      new("AlertRuleEdit", "/alert-rules", "Alert rules",
        """<path d="M4 6h16M4 12h16M4 18h16"></path><circle cx="9" cy="6" r="2"></circle><circle cx="15" cy="12" r="2"></circle><circle cx="8" cy="18" r="2"></circle>"""),
      new("MaintenanceEdit", "/maintenance", "Maintenance",
        """<rect x="3" y="5" width="18" height="16" rx="2"></rect><path d="M8 3v4M16 3v4M3 11h18"></path>"""),
    ]),
    new("Analysis",
    [
      new("SyslogView", "/syslog", "Syslog",
        """<path d="M14 3H7a2 2 0 0 0-2 2v14a2 2 0 0 0 2 2h10a2 2 0 0 0 2-2V8Z"></path><path d="M14 3v5h5"></path><path d="M9 13h6M9 17h6"></path>"""),
      new("FlowView", "/traffic", "Traffic",
        """<path d="M7 21V3"></path><path d="m4 6 3-3 3 3"></path><path d="M17 3v18"></path><path d="m14 18 3 3 3-3"></path>"""),
      new("ToolsRun", "/captures", "Captures",
        """<path d="M3 4h18l-7 8.2V20l-4 1.5v-9.3Z"></path>"""),
      new("DeviceView", "/monitor-log", "Monitor log",
        """<path d="M3 12h4l3 8 4-16 3 8h4"></path>"""),
    ]),
    new("Management",
    [
      new("ConfigBackupView", "/backups", "Config backups",
        """<rect x="2" y="3" width="20" height="5" rx="1"></rect><path d="M20 8v11a2 2 0 0 1-2 2H6a2 2 0 0 1-2-2V8"></path><path d="M10 12h4"></path>"""),
      new("ReportView", "/reports", "Reports",
        """<path d="M14 3H7a2 2 0 0 0-2 2v14a2 2 0 0 0 2 2h10a2 2 0 0 0 2-2V8Z"></path><path d="M14 3v5h5"></path><path d="M9 17v-3M12 17v-6M15 17v-4"></path>"""),
      new("DiscoveryRun", "/discovery", "Discovery",
        """<circle cx="11" cy="11" r="7"></circle><path d="m20 20-3.6-3.6"></path>"""),
    ]),
    new("System",
    [
      new("SettingsView", "/settings", "Settings",
        """<circle cx="12" cy="12" r="3"></circle><path d="M12 2.5a1.5 1.5 0 0 1 1.5 1.5v.6a1.5 1.5 0 0 0 2.5 1.1l.4-.4a1.5 1.5 0 1 1 2.1 2.1l-.4.4a1.5 1.5 0 0 0 1.1 2.5h.6a1.5 1.5 0 0 1 0 3h-.6a1.5 1.5 0 0 0-1.1 2.5l.4.4a1.5 1.5 0 1 1-2.1 2.1l-.4-.4a1.5 1.5 0 0 0-2.5 1.1v.6a1.5 1.5 0 0 1-3 0v-.6a1.5 1.5 0 0 0-2.5-1.1l-.4.4a1.5 1.5 0 1 1-2.1-2.1l.4-.4A1.5 1.5 0 0 0 4.6 13.5H4a1.5 1.5 0 0 1 0-3h.6a1.5 1.5 0 0 0 1.1-2.5l-.4-.4a1.5 1.5 0 1 1 2.1-2.1l.4.4A1.5 1.5 0 0 0 10.5 4.6V4A1.5 1.5 0 0 1 12 2.5Z"></path>"""),
      new("UserView", "/users", "Users",
        """<path d="M16 21v-2a4 4 0 0 0-4-4H6a4 4 0 0 0-4 4v2"></path><circle cx="9" cy="7" r="4"></circle><path d="M22 21v-2a4 4 0 0 0-3-3.9"></path>"""),
      new(null, "/about", "About",
        """<circle cx="12" cy="12" r="9"></circle><path d="M12 16v-4M12 8h.01"></path>"""),
    ]),
  ];

  /// <summary>
  /// Marks NavMenu as interactive on the server, which its timer and event handlers need in order
  /// to re-render the live page.
  /// </summary>
  private sealed class InteractiveServerModeAttribute : RenderModeAttribute
  {
    public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
  }
}
