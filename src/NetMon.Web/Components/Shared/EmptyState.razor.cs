#pragma warning disable 1591
namespace NetMon.Web.Components.Shared
{
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;

    /// <summary>
    /// The title + one-line description + optional CTA that every list or table
    /// page shows when its data is empty — instead of a bare stretch of nothing (or a single muted
    /// <c>"No X found."</c> line that gave the eye no anchor).
    ///
    /// Renders only the inner block, never the full <c>.nm-panel</c>, so it can sit inside a table,
    /// card body, or plain stack without nesting one panel inside another.
    /// </summary>
    public class EmptyState : ComponentBase
    {
        /// <summary>The small sentence under <see cref="Title"/> — what belongs here and why it is empty.</summary>
        [Parameter] public string? Description { get; set; }

        /// <summary>
        /// Optional call to action — typically one <c>.nm-btn-primary</c> the operator clicks to make
        /// the list non-empty (add a device, start a scan, create the first account).
        /// </summary>
        [Parameter] public RenderFragment? Actions { get; set; }

        /// <summary>The heading. Falls back to a generic "Nothing to show" so a caller that forgets the parameter still says something.</summary>
        [Parameter] public string Title { get; set; } = "Nothing to show";

        /// <summary>
        /// The sequence numbers are fixed per element, so the optional description and actions keep
        /// stable identities across renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "nm-empty");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "nm-empty-title");
            // The property default only covers an omitted parameter. An explicit empty or
            // whitespace Title also falls back here.
            builder.AddContent(4, string.IsNullOrWhiteSpace(Title) ? "Nothing to show" : Title);
            builder.CloseElement();

            // A blank Description leaves out the paragraph entirely rather than rendering an empty
            // one.
            if (!string.IsNullOrWhiteSpace(Description))
            {
                builder.OpenElement(5, "p");
                builder.AddAttribute(6, "class", "nm-muted");
                builder.AddContent(7, Description);
                builder.CloseElement();
            }

            // The nm-mt wrapper exists only when Actions is supplied, so there is no stray spacing
            // otherwise.
            if (Actions is not null)
            {
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "nm-mt");
                builder.AddContent(10, Actions);
                builder.CloseElement();
            }

            builder.CloseElement();
        }
    }
}
#pragma warning restore 1591
