using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;

namespace NetMon.Web.Components.Pages;

/// <summary>
/// The destination Blazor shows when a component fails to render. The detail of
/// the failure is in the service log, so the page only echoes a request
/// identifier the operator can pass on, without the UI ever describing the
/// exception itself.
/// </summary>
[Route("/error")]
public class Error : ComponentBase
{
    private string? _requestId;

    /// <summary>The request in which the failure occurred.</summary>
    [CascadingParameter]
    private HttpContext? HttpContext { get; set; }

    /// <summary>
    /// Uses the current activity identifier, falling back to the request's
    /// trace identifier.
    /// </summary>
    protected override void OnInitialized()
        => _requestId = System.Diagnostics.Activity.Current?.Id ?? HttpContext?.TraceIdentifier;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are per builder and must stay fixed per call site, so the diff can
        // match frames between renders; the title fragment has its own builder and restarts at 0.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(0, "Something went wrong — ");
            title.AddContent(1, "NetMon");
        }));
        builder.CloseComponent();

        builder.AddMarkupContent(2, "<div class=\"nm-page-head\"><h1>Something went wrong</h1></div>");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "nm-card");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "nm-card-body");

        builder.OpenElement(7, "p");
        builder.AddContent(8, "NetMon");
        builder.AddContent(9, " could not complete that request. The failure has been written to the service log with the identifier below.");
        builder.CloseElement();

        // A missing identifier hides the whole Request row rather than showing an empty value;
        // neither an activity nor an HTTP context is guaranteed.
        if (!string.IsNullOrEmpty(_requestId))
        {
            builder.OpenElement(10, "dl");
            builder.AddAttribute(11, "class", "nm-dl");
            builder.AddMarkupContent(12, "<dt>Request</dt>");
            builder.OpenElement(13, "dd");
            builder.OpenElement(14, "code");
            builder.AddContent(15, _requestId);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Static text goes in as markup; only the request identifier goes through AddContent,
        // which encodes it.
        builder.AddMarkupContent(16,
            "<p class=\"nm-muted nm-small\">An administrator can find the matching entry in the NetMon log directory, "
            + "or on the Settings page under Diagnostics.</p>");
        builder.AddMarkupContent(17,
            "<div class=\"nm-mt\"><a class=\"nm-btn nm-btn-primary\" href=\"/\">Back to the dashboard</a></div>");

        // Closes the card body, then the card, in reverse of their opening.
        builder.CloseElement();
        builder.CloseElement();
    }
}
