using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Components.Shared;

/// <summary>
/// A coloured dot and text label for a monitoring state.
/// Color is only ever the channel; the text is the label, so the meaning
/// survives without colour.
/// </summary>
public class StatusBadge : ComponentBase
{
    [Parameter]
    public DeviceStatus Status { get; set; }

    /// <summary>Extra text for the tooltip; the label is used when empty.</summary>
    [Parameter]
    public string? Description { get; set; }

    /// <summary>Drop the text and show only the dot.</summary>
    [Parameter]
    public bool DotOnly { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "nm-status");
        builder.AddAttribute(2, "title", TooltipText);

        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", DotClass);
        builder.CloseElement();

        if (!DotOnly)
        {
            builder.OpenElement(5, "span");
            builder.AddContent(6, Formatting.StatusLabel(Status));
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Down and Flapping also pulse, so the two states that most need attention stand out beyond
    /// colour alone, e.g. "nm-dot &lt;status class&gt; pulse".
    /// </summary>
    private string DotClass => "nm-dot " + Formatting.StatusCssClass(Status)
        + (Status is DeviceStatus.Down or DeviceStatus.Flapping ? " pulse" : "");

    /// <summary>
    /// A description is appended after the label rather than replacing it, so the tooltip always
    /// names the state.
    /// </summary>
    private string TooltipText => string.IsNullOrWhiteSpace(Description)
        ? Formatting.StatusLabel(Status)
        : $"{Formatting.StatusLabel(Status)} — {Description}";
}
