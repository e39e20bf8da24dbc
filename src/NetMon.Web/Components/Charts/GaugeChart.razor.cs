using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Globalization;

namespace NetMon.Web.Components.Charts;

/// <summary>
/// An SVG radial gauge — a value arc on a 270° sweep — with optional
/// warning and critical tick marks and a large central readout. Pure SVG,
/// no chart library, no JavaScript: safe to call from Blazor Server.
/// </summary>
public class GaugeChart : ComponentBase
{
    // Geometry. The viewBox is 200x175, with the sweep centred at
    // (CentreX, CentreY) and Radius the fixed arc distance. Angles are
    // measured clockwise from three o'clock (the y axis points down): the
    // sweep starts at the lower left and ends at the lower right, so the
    // gap faces down and nothing clips against the card.
    private const double CentreX = 100;
    private const double CentreY = 98;
    private const double Radius = 66;
    private const double StartAngle = 135; // lower left
    private const double Sweep = 270;

    [Parameter] public double? Value { get; set; }
    [Parameter] public double Min { get; set; }
    [Parameter] public double Max { get; set; } = 100;
    [Parameter] public string? Label { get; set; }
    [Parameter] public double? WarningAt { get; set; }
    [Parameter] public double? CriticalAt { get; set; }

    // Precomputed in OnParametersSet so the render tree holds plain
    // strings — the interpolation culture is decided once, here.
    private string _trackPath = string.Empty;
    private string? _valuePath;
    private string _arcColor = "var(--nm-up)", _valueColor = "var(--nm-text)";
    private string _display = "-";
    private string _minLabel = "0", _maxLabel = "100";
    private string _ariaLabel = "Gauge";
    private Tick? _warningTick, _criticalTick;

    // Track end and min/max label positions are fixed chart geometry:
    // computed once here, stated in the markup.
    private (double X, double Y) _startPoint;
    private (double X, double Y) _endPoint;

    /// <summary>
    /// Sequence numbers are fixed per element, even inside conditional blocks, so Blazor's diff can
    /// match elements between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "class", "nm-chart");
        builder.AddAttribute(2, "viewBox", "0 0 200 175");
        builder.AddAttribute(3, "preserveAspectRatio", "xMidYMid meet");
        builder.AddAttribute(4, "role", "img");
        builder.AddAttribute(5, "aria-label", _ariaLabel);

        // Background track.
        builder.OpenElement(6, "path");
        builder.AddAttribute(7, "d", _trackPath);
        builder.AddAttribute(8, "fill", "none");
        builder.AddAttribute(9, "stroke", "var(--nm-border)");
        builder.AddAttribute(10, "stroke-width", "16");
        builder.AddAttribute(11, "stroke-linecap", "round");
        builder.CloseElement();

        // Value arc.
        if (_valuePath is not null)
        {
            builder.OpenElement(12, "path");
            builder.AddAttribute(13, "d", _valuePath);
            builder.AddAttribute(14, "fill", "none");
            builder.AddAttribute(15, "stroke", _arcColor);
            builder.AddAttribute(16, "stroke-width", "16");
            builder.AddAttribute(17, "stroke-linecap", "round");
            builder.CloseElement();
        }

        if (_warningTick is { } warning)
        {
            builder.OpenElement(18, "line");
            builder.AddAttribute(19, "x1", F(warning.X1));
            builder.AddAttribute(20, "y1", F(warning.Y1));
            builder.AddAttribute(21, "x2", F(warning.X2));
            builder.AddAttribute(22, "y2", F(warning.Y2));
            builder.AddAttribute(23, "stroke", "var(--nm-warn)");
            builder.AddAttribute(24, "stroke-width", "2");
            builder.CloseElement();
        }

        if (_criticalTick is { } critical)
        {
            builder.OpenElement(25, "line");
            builder.AddAttribute(26, "x1", F(critical.X1));
            builder.AddAttribute(27, "y1", F(critical.Y1));
            builder.AddAttribute(28, "x2", F(critical.X2));
            builder.AddAttribute(29, "y2", F(critical.Y2));
            builder.AddAttribute(30, "stroke", "var(--nm-down)");
            builder.AddAttribute(31, "stroke-width", "2");
            builder.CloseElement();
        }

        // Central readout.
        builder.OpenElement(32, "text");
        builder.AddAttribute(33, "x", "100");
        builder.AddAttribute(34, "y", "102");
        builder.AddAttribute(35, "text-anchor", "middle");
        builder.AddAttribute(36, "font-size", "34");
        builder.AddAttribute(37, "font-weight", "600");
        builder.AddAttribute(38, "fill", _valueColor);
        builder.AddContent(39, _display);
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(Label))
        {
            builder.OpenElement(40, "g");
            builder.OpenElement(41, "text");
            builder.AddAttribute(42, "x", "100");
            builder.AddAttribute(43, "y", "126");
            builder.AddAttribute(44, "text-anchor", "middle");
            builder.AddAttribute(45, "font-size", "12");
            builder.AddAttribute(46, "fill", "var(--nm-text-muted)");
            builder.AddContent(47, Label);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Range labels under the ends of the track.
        builder.OpenElement(48, "text");
        builder.AddAttribute(49, "x", F(_startPoint.X));
        builder.AddAttribute(50, "y", "166");
        builder.AddAttribute(51, "text-anchor", "middle");
        builder.AddAttribute(52, "font-size", "9");
        builder.AddAttribute(53, "fill", "var(--nm-text-faint)");
        builder.AddContent(54, _minLabel);
        builder.CloseElement();
        builder.AddMarkupContent(55, "\n    ");
        builder.OpenElement(56, "text");
        builder.AddAttribute(57, "x", F(_endPoint.X));
        builder.AddAttribute(58, "y", "166");
        builder.AddAttribute(59, "text-anchor", "middle");
        builder.AddAttribute(60, "font-size", "9");
        builder.AddAttribute(61, "fill", "var(--nm-text-faint)");
        builder.AddContent(62, _maxLabel);
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Resolve the range first: numbers, ticks and aria all read it.
        var min = Min;
        var max = Max;
        // An empty, inverted or non-finite range falls back to 0-100. This keeps the divisions
        // below from dividing by zero, and it also turns on the percentage suffix.
        if (!double.IsFinite(min) || !double.IsFinite(max) || max <= min)
        {
            min = 0;
            max = 100;
        }

        // The track is the full 270-degree sweep, from 135 to 405 degrees.
        _startPoint = Polar(StartAngle);
        // 405° points the same way as 45°. With Radius 66 the start is (53.33, 144.67) and the end
        // is (146.67, 144.67), and these x values also place the min and max labels.
        _endPoint = Polar(StartAngle + Sweep);
        _trackPath = Arc(StartAngle, StartAngle + Sweep);
        _minLabel = Number(min);
        _maxLabel = Number(max);

        // A 0-100 range is read as a percentage.
        var isPercentScale = min == 0 && max == 100;

        // Ticks are placed before the reading check, so they still draw when there is no value.
        _warningTick = TickAt(WarningAt, min, max);
        _criticalTick = TickAt(CriticalAt, min, max);

        // Null, NaN or infinite readings show "n/a" with no value arc; the track and ticks stay.
        if (Value is not { } v || !double.IsFinite(v))
        {
            _valuePath = null;
            _arcColor = "var(--nm-unknown)";
            _valueColor = "var(--nm-text-faint)";
            _display = "n/a";
            _ariaLabel = (Label ?? "Gauge") + ", no reading";
            return;
        }

        // Readings outside the range pin the arc to an end, while the readout still shows the raw
        // value. Example: a 0-200 range and a reading of 50 give 0.25, an arc from 135° to 202.5°.
        var clamped = Math.Clamp((v - min) / (max - min), 0, 1);

        // No value arc at zero.
        _valuePath = clamped > 0 ? Arc(StartAngle, StartAngle + Sweep * clamped) : null;

        // The arc's colour says whether the reading is healthy.
        _arcColor = ColorFor(v);
        // A healthy reading keeps the normal text colour; warning and critical tint the readout to
        // match the arc.
        _valueColor = _arcColor == "var(--nm-up)" ? "var(--nm-text)" : _arcColor;

        _display = Number(v) + (isPercentScale ? "%" : string.Empty);
        _ariaLabel = (Label ?? "Gauge") + ", " + _display;
    }

    // Thresholds may be inverted (critical below warning): "below" is
    // then the danger direction.
    private string ColorFor(double value)
    {
        // Inversion needs both thresholds set with critical below warning; with only one
        // threshold, higher is worse. Critical is tested first, so a reading past both is
        // critical. A reading equal to a threshold counts as crossing it.
        var lowIsBad = WarningAt is { } w && CriticalAt is { } c && c < w;
        if (CriticalAt is { } critical && (lowIsBad ? value <= critical : value >= critical))
        {
            return "var(--nm-down)";
        }

        if (WarningAt is { } warning && (lowIsBad ? value <= warning : value >= warning))
        {
            return "var(--nm-warn)";
        }

        return "var(--nm-up)";
    }

    private Tick? TickAt(double? threshold, double min, double max)
    {
        // A threshold outside the range gets no tick rather than one pinned to an end.
        if (threshold is not { } t || !double.IsFinite(t) || t < min || t > max)
        {
            return null;
        }

        // Example: WarningAt 80 on 0-100 lands at 135 + 216 = 351°. The tick runs from radius 57
        // to 75, one unit past each edge of the 16-wide stroke centred on radius 66.
        var angle = StartAngle + Sweep * ((t - min) / (max - min));
        var (x1, y1) = Polar(angle, 57);
        var (x2, y2) = Polar(angle, 75);
        return new Tick(x1, y1, x2, y2);
    }

    private sealed record Tick(double X1, double Y1, double X2, double Y2);

    private static (double X, double Y) Polar(double degrees, double radius = Radius)
    {
        var radians = degrees * Math.PI / 180;
        return (CentreX + radius * Math.Cos(radians), CentreY + radius * Math.Sin(radians));
    }

    // SVG arc, angles measured clockwise (y axis points down).
    private static string Arc(double fromDegrees, double toDegrees)
    {
        var (x1, y1) = Polar(fromDegrees, Radius);
        var (x2, y2) = Polar(toDegrees, Radius);
        // The large-arc flag is needed past 180°: the full 270° track sets it, and a half-full
        // value arc (135°) does not. Spans here never reach 360°, where start and end would
        // coincide and the arc would vanish. Sweep flag 1 draws in the direction of increasing
        // angle.
        var largeArc = Math.Abs(toDegrees - fromDegrees) > 180 ? 1 : 0;
        return "M " + F(x1) + " " + F(y1) + " A " + F(Radius) + " " + F(Radius) + " 0 " + largeArc + " 1 " + F(x2) + " " + F(y2);
    }

    /// <summary>
    /// Readings of 100 or more are rounded to whole numbers with thousands separators (1234.6 gives
    /// "1,235"); smaller ones keep one decimal (3.14 gives "3.1").
    /// </summary>
    private static string Number(double value)
        => Math.Abs(value) >= 100
            ? value.ToString("#,##0", CultureInfo.InvariantCulture)
            : value.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>
    /// Invariant culture keeps "." as the decimal mark whatever the server culture, as SVG
    /// requires. Two decimals at most, e.g. 53.33.
    /// </summary>
    private static string F(double value)
        => value.ToString("0.##", CultureInfo.InvariantCulture);
}
