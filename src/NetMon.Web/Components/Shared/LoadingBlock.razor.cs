/*
 * Shows a spinner, with an optional message under it, in place of the child content while Loading
 * is true, and only the child content otherwise.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace NetMon.Web.Components.Shared;

/// <summary>
/// Renders a spinner while <see cref="Loading"/> is true, otherwise the content.
/// </summary>
public class LoadingBlock : ComponentBase
{
    [Parameter] public bool Loading { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>Optional short message shown under the spinner.</summary>
    [Parameter] public string? Message { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Loading)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "nm-empty");
            builder.AddMarkupContent(2, "<span class=\"nm-spinner\"></span>");

            // A null, empty or whitespace-only message adds no message element, so only the
            // spinner shows.
            if (!string.IsNullOrWhiteSpace(Message))
            {
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "nm-small nm-mt-sm");
                builder.AddContent(5, Message);
                builder.CloseElement();
            }

            builder.CloseElement();
            // Returning here keeps the child content out of the tree while loading, so it is never
            // rendered beneath the spinner.
            return;
        }

        builder.AddContent(6, ChildContent);
    }
}
