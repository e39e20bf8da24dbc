using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Components.Shared;

/// <summary>
/// A small coloured badge summarising a device interface's operational and
/// administrative status.
/// <para>
/// The operational state comes from the agent as an SNMP <c>int32</c>
/// (IF-MIB.ifOperStatus / ifAdminStatus). Those numbers cannot be read at a
/// glance, so callers pass the typed enums and this component maps them onto a
/// label and a coloured dot.
/// </para>
/// </summary>
public class InterfaceStatusBadge : ComponentBase
{
    /// <summary>Operational state (IF-MIB.ifOperStatus).</summary>
    [Parameter] public InterfaceOperStatus Oper { get; set; }

    /// <summary>Administrative state (IF-MIB.ifAdminStatus). When the port has been shut down by hand the badge reads
    /// "Admin down" even if <see cref="Oper"/> still reports up.</summary>
    [Parameter] public InterfaceAdminStatus Admin { get; set; }

    /// <summary>Show only the coloured dot (no text). For dense rows where the label wastes space; the text stays in the
    /// tooltip.</summary>
    [Parameter] public bool DotOnly { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "nm-status");
        builder.AddAttribute(2, "title", TooltipText);

        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", DotClass);
        builder.CloseElement();

        // In dot-only mode the text is still available through the title attribute.
        if (!DotOnly)
        {
            builder.OpenElement(5, "span");
            builder.AddContent(6, Label);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Administrative status outranks operational status. A shut port reads "Admin down" whatever
    /// Oper reports.
    /// </summary>
    private bool IsAdministrativelyDown => Admin == InterfaceAdminStatus.Down;

    /// <summary>Friendly text, e.g. "Up", "Down", "Admin down", "Testing", "Unknown".</summary>
    private string Label => IsAdministrativelyDown
        ? "Admin down"
        : Admin == InterfaceAdminStatus.Testing
            ? "Admin testing"
            : Oper switch
            {
                InterfaceOperStatus.Up => "Up",
                InterfaceOperStatus.Down => "Down",
                InterfaceOperStatus.Testing => "Testing",
                InterfaceOperStatus.Dormant => "Dormant",
                InterfaceOperStatus.NotPresent => "Not present",
                InterfaceOperStatus.LowerLayerDown => "Lower layer down",
                InterfaceOperStatus.NotApplicable => "Not applicable",
                _ => "Unknown"
            };

    /// <summary>
    /// Dot class. Administratively down = maintenance; administrative or operational testing and dormant = warning;
    /// up = up; down = down (pulsing when the port itself is down); anything else = unknown.
    /// </summary>
    private string DotClass
    {
        get
        {
            // Checked in the same order as Label, so the dot colour and the text always describe
            // the same state.
            if (IsAdministrativelyDown) return "nm-dot maint";
            if (Admin == InterfaceAdminStatus.Testing) return "nm-dot warn";
            // Only a plain operational Down pulses. LowerLayerDown is shown as down without
            // pulsing, and NotPresent and NotNeeded fall through to unknown.
            return Oper switch
            {
                InterfaceOperStatus.Up => "nm-dot up",
                InterfaceOperStatus.Down => "nm-dot down pulse",
                InterfaceOperStatus.LowerLayerDown => "nm-dot down",
                InterfaceOperStatus.Testing => "nm-dot warn",
                InterfaceOperStatus.Dormant => "nm-dot warn",
                _ => "nm-dot unknown"
            };
        }
    }

    /// <summary>Native browser tooltip showing both raw statuses.</summary>
    private string TooltipText => $"Operational: {OperText}. Administrative: {AdminText}.";

    /// <summary>
    /// Kept separate from Label because the tooltip always reports the raw operational state, even
    /// when the admin state overrides the label.
    /// </summary>
    private string OperText => Oper switch
    {
        InterfaceOperStatus.Up => "up",
        InterfaceOperStatus.Down => "down",
        InterfaceOperStatus.Testing => "testing",
        InterfaceOperStatus.Dormant => "dormant",
        InterfaceOperStatus.NotPresent => "not present",
        InterfaceOperStatus.LowerLayerDown => "lower layer down",
        InterfaceOperStatus.NotApplicable => "not applicable",
        _ => "unknown"
    };

    /// <summary>
    /// An admin Down is shown as "shut" here, next to the operational text.
    /// </summary>
    private string AdminText => Admin switch
    {
        InterfaceAdminStatus.Up => "up",
        InterfaceAdminStatus.Down => "shut",
        InterfaceAdminStatus.Testing => "testing",
        _ => "unknown"
    };
}
