/*
 * Renders an alert severity as a badge whose CSS class and text come from the Formatting helpers,
 * with a tooltip built from the same label.
 */
using Microsoft.AspNetCore.Components;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Components.Shared;

public class SeverityBadge : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "span");
        __builder.AddAttribute(1, "class", "nm-badge " + Formatting.SeverityCssClass(Severity));
        __builder.AddAttribute(2, "title", TooltipText);
        __builder.AddContent(3, Formatting.SeverityLabel(Severity));
        __builder.CloseElement();
    }

    [Parameter] public AlertSeverity Severity { get; set; }
    [Parameter] public string? Description { get; set; }

    /// <summary>
    /// A null or blank Description gives the label plus "severity"; otherwise the tooltip joins the
    /// label and description with a dash.
    /// </summary>
    private string TooltipText => string.IsNullOrWhiteSpace(Description)
        ? $"{Formatting.SeverityLabel(Severity)} severity"
        : $"{Formatting.SeverityLabel(Severity)} — {Description}";
}
