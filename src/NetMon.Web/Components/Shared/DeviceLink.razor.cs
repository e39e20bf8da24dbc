#pragma warning disable 1591
namespace NetMon.Web.Components.Shared
{
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;
    using NetMon.Core.Domain.Enums;
    using System.Globalization;

    /// <summary>
    /// One consistent way to reference a device and take the operator to its detail page, in place of
    /// scattering bare anchors — a device's Name can be blank (discovery records a host before a name
    /// is resolved), in which case the link still has to say something and still has to go somewhere.
    ///
    /// That fallback chain lives here, once: Name, else "Device {id}". A device without a valid id
    /// renders as plain muted text instead of a link.
    ///
    /// When <see cref="ShowStatus"/> is set, a colored dot precedes the link, and the tooltip carries
    /// <see cref="Formatting.StatusLabel"/> for the given <see cref="Status"/>.
    /// </summary>
    public class DeviceLink : ComponentBase
    {
        [Parameter] public int DeviceId { get; set; }
        [Parameter] public string? Name { get; set; }
        [Parameter] public bool ShowStatus { get; set; }
        [Parameter] public DeviceStatus? Status { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // A zero or negative id renders muted text without a link. For example, DeviceId 0
            // with no Name shows "Device 0".
            if (DeviceId <= 0)
            {
                builder.OpenElement(0, "span");
                builder.AddAttribute(1, "class", "nm-muted");
                builder.AddContent(2, LinkText);
                builder.CloseElement();
                return;
            }

            // The dot and the link share one nm-status span, so they stay together.
            if (ShowStatus)
            {
                builder.OpenElement(3, "span");
                builder.AddAttribute(4, "class", "nm-status");
                builder.OpenElement(5, "span");
                builder.AddAttribute(6, "class", DotClass);
                builder.CloseElement();
                builder.OpenElement(8, "a");
                builder.AddAttribute(9, "href", Href);
                builder.AddAttribute(10, "title", TooltipText);
                builder.AddContent(11, LinkText);
                builder.CloseElement();
                builder.CloseElement();
                return;
            }

            builder.OpenElement(12, "a");
            builder.AddAttribute(13, "href", Href);
            builder.AddAttribute(14, "title", TooltipText);
            builder.AddContent(15, LinkText);
            builder.CloseElement();
        }

        private string Href => "/devices/" + DeviceId.ToString(CultureInfo.InvariantCulture);

        private string LinkText
        {
            get
            {
                // A non-blank Name is returned untrimmed. A whitespace-only Name falls back to
                // "Device {id}".
                if (!string.IsNullOrWhiteSpace(Name))
                    return Name!;
                return "Device " + DeviceId.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// A null Status becomes the enum's default value, so the dot and tooltip still render when
        /// ShowStatus is on without a Status.
        /// </summary>
        private DeviceStatus EffectiveStatus => Status.GetValueOrDefault();

        private string DotClass
        {
            get
            {
                var cls = "nm-dot " + Formatting.StatusCssClass(EffectiveStatus);
                // Only Down and Critical get the pulsing dot.
                if (EffectiveStatus is DeviceStatus.Down or DeviceStatus.Critical)
                    cls += " pulse";
                return cls;
            }
        }

        private string TooltipText
        {
            get
            {
                // The status label is added when ShowStatus is set or a Status is given, even
                // without the dot. With neither, the tooltip is just the link text.
                if (!ShowStatus && Status is null)
                    return LinkText;
                return $"{LinkText} — {Formatting.StatusLabel(EffectiveStatus)}";
            }
        }
    }
}
#pragma warning restore 1591
