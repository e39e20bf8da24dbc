using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using NetMon.Core.Common;

namespace NetMon.Web.Components.Layout;

/// <summary>
/// Code-behind for <see cref="MainLayout"/>. Server-side logic for the app shell: resolves the page title from the
/// current URI and re-renders when the route changes so the title stays in sync. Kept in <c>partial class</c> form
/// so the markup stays in the sibling <c>MainLayout.razor</c>.
/// </summary>
public partial class MainLayout : IDisposable
{
    /// <summary>
    /// Holds the app-shell state (whether the mobile sidebar drawer is open) and notifies when it changes.
    /// </summary>
    public sealed class ShellState
    {
        /// <summary>Fires whenever the shell state changes.</summary>
        public event Action? Changed;

        /// <summary>True when the mobile sidebar drawer is open.</summary>
        public bool SidebarOpen { get; private set; }

        /// <summary>Opens the drawer if it is closed, or closes it if it is open.</summary>
        public void ToggleSidebar() => SetSidebar(!SidebarOpen);

        /// <summary>Closes the drawer (no-op if already closed).</summary>
        public void CloseSidebar() => SetSidebar(false);

        private void SetSidebar(bool open)
        {
            // Skipping unchanged values keeps CloseSidebar on a closed drawer from raising Changed
            // and causing needless re-renders.
            if (SidebarOpen == open) return;
            SidebarOpen = open;
            Changed?.Invoke();
        }
    }

    /// <summary>Cascading-parameter name the page/title wrappers read. Kept stable so child components don't churn.</summary>
    public const string PageTitleCascade = "NetMonPageTitle";

    /// <summary>The footer text.</summary>
    public static string FooterText { get; } = $"{NetMonInfo.Name} {NetMonInfo.Version} — Developed by {NetMonInfo.Author} — {NetMonInfo.Copyright}";

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// Shown until the first resolve runs.
    /// </summary>
    private string _pageTitle = NetMonInfo.Name;

    protected override void OnInitialized()
    {
        // Subscribe before the first resolve so a navigation during initialization still updates
        // the title.
        Navigation.LocationChanged += OnLocationChanged;
        ResolveTitle();
    }

    /// <summary>
    /// Also resolves on parameter changes, since a new Body from the router arrives as a parameter.
    /// </summary>
    protected override void OnParametersSet() => ResolveTitle();

    public void Dispose()
    {
        // Unhooks the handler added in OnInitialized; otherwise the NavigationManager keeps a
        // reference and calls StateHasChanged on a disposed layout.
        Navigation.LocationChanged -= OnLocationChanged;
    }

    /// <summary>Re-renders when navigation happens so the topbar title updates.</summary>
    private void OnLocationChanged(object? sender, LocationChangedEventArgs args)
    {
        ResolveTitle();
        // LocationChanged does not trigger a render by itself, so without this the topbar and
        // cascaded title keep the previous page's value.
        StateHasChanged();
    }

    private void ResolveTitle()
    {
        _pageTitle = NavMenu.TitleFor(Navigation.Uri, Navigation.BaseUri);
    }
}
