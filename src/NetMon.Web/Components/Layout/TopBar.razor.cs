using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using NetMon.Web.Components.Shared;

namespace NetMon.Web.Components.Layout;

/// <summary>
/// Fixed top bar: the hamburger that shows and hides the navigation, the
/// current NetMon instance, the theme toggle, and who is signed in.
///
/// It lives on the main layout rather than on individual pages, so it stays
/// put while the content scrolls and shows the instance from anywhere.
/// </summary>
///
/// <remarks>
/// Interactive Server: the switcher is a dropdown of instances that can change
/// after the page has rendered, and the bar has to keep following navigation.
/// </remarks>
[TopBar.InteractiveServerModeAttribute]
public class TopBar : ComponentBase, IDisposable
{
    private const string MenuIcon =
        "<svg class=\"nm-icon\" width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\" focusable=\"false\"><path d=\"M4 6h16M4 12h16M4 18h16\"></path></svg>";

    private const string LightIcon =
        "<svg class=\"nm-icon\" width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\" focusable=\"false\"><circle cx=\"12\" cy=\"12\" r=\"4\"></circle>\n                <path d=\"M12 2v2M12 20v2M4.9 4.9l1.4 1.4M17.7 17.7l1.4 1.4M2 12h2M20 12h2M4.9 19.1l1.4-1.4M17.7 6.3l1.4-1.4\"></path></svg>";

    private const string DarkIcon =
        "<svg class=\"nm-icon\" width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\" focusable=\"false\"><path d=\"M21 12.8A9 9 0 1 1 11.2 3a7 7 0 0 0 9.8 9.8Z\"></path></svg>";

    private const string SystemIcon =
        "<svg class=\"nm-icon\" width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\" focusable=\"false\"><rect x=\"2\" y=\"4\" width=\"20\" height=\"13\" rx=\"2\"></rect>\n                <path d=\"M8 21h8M12 17v4\"></path></svg>";

    [Parameter]
    public string? Title { get; set; }

    [Inject]
    private ILogger<TopBar> Logger { get; set; } = default!;

    [Inject]
    private MainLayout.ShellState Shell { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    private string _title = "NetMon";
    private string _theme = "system";
    private bool _titleFromParameter;

    /// <summary>
    /// What the button does, for the tooltip and assistive technology. The
    /// glyph shows the current mode, which is the useful thing to read at a
    /// glance; this says where it will go.
    /// </summary>
    private string ThemeTitle => _theme switch
    {
        "light" => "Theme: light. Switch to dark.",
        "dark" => "Theme: dark. Follow the system setting.",
        _ => "Theme: follows the system. Switch to light.",
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers passed to the builder are fixed per call site so the diff can match
        // elements across renders; a new element needs a fresh number rather than renumbering the
        // existing ones.
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "nm-topbar");

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "class", "nm-btn nm-btn-ghost nm-btn-sm nm-menu-toggle");
        builder.AddAttribute(5, "title", "Show or hide the navigation");
        builder.AddAttribute(6, "aria-label", "Show or hide the navigation");
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMenu));
        builder.AddMarkupContent(8, MenuIcon);
        builder.CloseElement();

        builder.AddMarkupContent(9, "\n\n    ");

        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "nm-topbar-title nm-truncate");
        builder.AddContent(12, _title);
        builder.CloseElement();

        builder.AddMarkupContent(13, "\n\n    <span class=\"nm-topbar-spacer\"></span>\n\n    ");

        builder.OpenComponent<InstanceSwitcher>(14);
        builder.CloseComponent();

        builder.AddMarkupContent(15, "\n\n    ");

        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "type", "button");
        builder.AddAttribute(18, "class", "nm-btn nm-btn-ghost nm-btn-sm");
        builder.AddAttribute(19, "title", ThemeTitle);
        builder.AddAttribute(20, "aria-label", ThemeTitle);
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CycleThemeAsync));

        // Any value other than "light" or "dark" shows the system glyph, matching the fallback
        // arms of ThemeTitle and CycleThemeAsync.
        if (_theme == "light")
        {
            builder.AddMarkupContent(22, LightIcon);
        }
        else if (_theme == "dark")
        {
            builder.AddMarkupContent(23, DarkIcon);
        }
        else
        {
            builder.AddMarkupContent(24, SystemIcon);
        }

        builder.CloseElement();

        builder.AddMarkupContent(25, "\n\n    ");

        builder.OpenComponent<AuthorizeView>(26);
        // The signed-in name is shown truncated while the tooltip carries the full name and role.
        builder.AddAttribute(27, "Authorized", (RenderFragment<AuthenticationState>)(context => inner =>
        {
            inner.OpenElement(28, "span");
            inner.AddAttribute(29, "class", "nm-small nm-muted nm-truncate");
            inner.AddAttribute(30, "title", SignedInAs(context));
            inner.AddContent(31, DisplayName(context));
            inner.CloseElement();

            inner.AddMarkupContent(32, "\n            ");

            inner.OpenElement(33, "form");
            inner.AddAttribute(34, "method", "post");
            inner.AddAttribute(35, "action", "/logout");
            // The sign-out post carries an antiforgery token, so the form needs this child
            // component.
            inner.OpenComponent<AntiforgeryToken>(36);
            inner.CloseComponent();
            inner.AddMarkupContent(37, "\n                <input type=\"hidden\" name=\"returnUrl\" value=\"/\">\n                ");
            inner.AddMarkupContent(38, "<button type=\"submit\" class=\"nm-btn nm-btn-ghost nm-btn-sm\">Sign out</button>");
            inner.CloseElement();
        }));
        builder.AddAttribute(39, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => inner =>
        {
            inner.AddMarkupContent(40, "<a class=\"nm-btn nm-btn-ghost nm-btn-sm\" href=\"/login\">Sign in</a>");
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Subscribed here and removed in Dispose; a missed unsubscribe would keep this component
        // alive through the navigation manager.
        Navigation.LocationChanged += OnLocationChanged;
    }

    protected override void OnParametersSet()
    {
        // A non-blank Title parameter always wins over the route-derived title.
        if (!string.IsNullOrWhiteSpace(Title))
        {
            _title = Title;
            _titleFromParameter = true;
            return;
        }

        // A component is reused across navigations as long as its position in
        // the page does not change, so OnInitialized runs once. Resolving the
        // title here, only when it was given no title of its own, keeps it
        // right after a client-side navigation and stops a full page reload
        // from being what updates it.
        if (!_titleFromParameter)
        {
            ResolveTitle();
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
        {
            return;
        }

        // The stored theme can only be read from the browser, so the button
        // starts at the default and is re-rendered here once it is known.
        try
        {
            var stored = await JS.InvokeAsync<string>("netmon.storedTheme");

            // A blank result leaves the default in place, and an unchanged value skips a needless
            // re-render.
            if (!string.IsNullOrWhiteSpace(stored) && stored != _theme)
            {
                _theme = stored;
                StateHasChanged();
            }
        }
        catch (JSDisconnectedException)
        {
            // A disconnect here is routine during reloads and circuit teardown, so it is logged at
            // trace level only.
            Logger.LogTrace("The browser disconnected before the theme could be read.");
        }
        catch (JSException exception)
        {
            Logger.LogWarning(exception, "Could not read the stored theme; assuming the system setting.");
        }
    }

    public void Dispose() =>
        Navigation.LocationChanged -= OnLocationChanged;

    private void ToggleMenu() =>
        Shell.ToggleSidebar();

    /// <summary>
    /// Advances system, then light, then dark, and applies it immediately.
    /// </summary>
    private async Task CycleThemeAsync()
    {
        var next = _theme switch
        {
            "system" => "light",
            "light" => "dark",
            _ => "system",
        };

        try
        {
            await JS.InvokeVoidAsync("netmon.applyTheme", next);
            // The field changes only after the browser call succeeds, so a failed call leaves the
            // button showing the theme still in effect.
            _theme = next;
        }
        catch (JSDisconnectedException)
        {
            Logger.LogTrace("The browser disconnected before the theme could be applied.");
        }
        catch (JSException exception)
        {
            Logger.LogWarning(exception, "Could not apply the {Theme} theme.", next);
        }
    }

    private void OnLocationChanged(object? sender, LocationChangedEventArgs args)
    {
        // After a navigation, the route decides the title until the next parameter set supplies
        // one.
        _titleFromParameter = false;
        ResolveTitle();
        // LocationChanged can fire outside the renderer's sync context, so the re-render is
        // marshalled through InvokeAsync rather than called directly.
        _ = InvokeAsync(StateHasChanged);
    }

    private void ResolveTitle() =>
        _title = NavMenu.TitleFor(Navigation.Uri, Navigation.BaseUri);

    private static string DisplayName(AuthenticationState state)
    {
        // The friendly name when the user has one, username otherwise;
        // whichever it is, truncated so it cannot push the buttons off the bar.
        var displayName = state.User.FindFirst("displayName")?.Value;

        if (!string.IsNullOrWhiteSpace(displayName))
        {
            return Formatting.Truncate(displayName, 28);
        }

        // With no name at all, the fixed text still gives the span something to show.
        return Formatting.Truncate(state.User.Identity?.Name ?? "Signed in", 28);
    }

    private static string SignedInAs(AuthenticationState state)
    {
        // The role is read from the standard role claim type; when that claim is absent or blank
        // the tooltip omits the parentheses.
        var name = state.User.Identity?.Name ?? "unknown";
        var role = state.User.FindFirst("http://schemas.microsoft.com/ws/2008/06/identity/claims/role")?.Value;

        return string.IsNullOrWhiteSpace(role) ? $"Signed in as {name}" : $"Signed in as {name} ({role})";
    }

    private sealed class InteractiveServerModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
