using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace NetMon.Web.Components.Shared;

// Sends a visitor who is not signed in on to the sign-in page, carrying the page they
// asked for as the address to return to. A link to the sign-in page is rendered as well.
public class RedirectToLogin : ComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;

    private string _loginUrl = "/login";

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "nm-empty");
        __builder.AddMarkupContent(2, "<div class=\"nm-empty-title\">Signing in</div>\n    ");
        __builder.AddMarkupContent(3, "<p class=\"nm-muted\">This page needs you to sign in first.</p>\n    ");

        __builder.OpenElement(4, "a");
        __builder.AddAttribute(5, "class", "nm-btn nm-btn-primary");
        __builder.AddAttribute(6, "href", _loginUrl);
        __builder.AddContent(7, "Continue to sign in");
        __builder.CloseElement();

        __builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // The address includes the query, so the return address keeps every parameter; a
        // base-relative path has no leading slash, so one is added.
        var returnUrl = "/" + Navigation.ToBaseRelativePath(Navigation.Uri);

        // Already going there - do nothing rather than loop two URLs at each other.
        if (returnUrl.StartsWith("/login", StringComparison.OrdinalIgnoreCase))
        {
            // Leaves the link as plain "/login" and does not navigate.
            return;
        }

        _loginUrl = "/login?returnUrl=" + Uri.EscapeDataString(returnUrl);

        // Replacing the history entry means Back does not land on the guarded page and bounce here
        // again.
        Navigation.NavigateTo(_loginUrl, forceLoad: false, replace: true);
    }
}
