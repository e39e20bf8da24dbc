using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using NetMon.Core.Domain.Entities;
using System.Globalization;
using System.Text;

namespace NetMon.Web.Components.Charts;

/// <summary>
/// A compact inline SVG trend line - no chart library, no JavaScript, safe in Blazor Server.
/// </summary>
public class Sparkline : ComponentBase
{
    // Logical drawing size, clamped and used for both the viewBox and the inline size.
    [Parameter] public int Width { get; set; } = 90;
    [Parameter] public int Height { get; set; } = 26;
    [Parameter] public IReadOnlyList<MetricPoint>? Points { get; set; }
    [Parameter] public string? Color { get; set; }
    [Parameter] public bool Fill { get; set; }

    // Computed in OnParametersSet so BuildRenderTree only reads strings, path collections, and integers.
    private readonly List<string> _segments = new();
    private readonly List<string> _areas = new();
    private string _viewBox = "0 0 90 26";
    private string _style = "width:90px;height:26px";
    private string _color = ChartPalette.For(0);
    private int _pointCount;
    private double? _lastX, _lastY;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Null, empty or all-non-finite points render nothing at all, not even an empty svg.
        if (_segments.Count == 0)
        {
            return;
        }

        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "class", "nm-sparkline");
        builder.AddAttribute(2, "viewBox", _viewBox);
        builder.AddAttribute(3, "style", _style);
        // If CSS resizes the svg, the line stretches to fill it; non-scaling-stroke keeps the
        // stroke at 1.5.
        builder.AddAttribute(4, "preserveAspectRatio", "none");
        builder.AddAttribute(5, "role", "img");
        // The count includes non-finite samples, so it can exceed the number of drawn points.
        builder.AddAttribute(6, "aria-label", "Trend of the last " + _pointCount + " samples");

        if (Fill)
        {
            foreach (var area in _areas)
            {
                builder.OpenElement(7, "path");
                builder.AddAttribute(8, "d", area);
                builder.AddAttribute(9, "fill", _color);
                builder.AddAttribute(10, "opacity", "0.16");
                builder.AddAttribute(11, "stroke", "none");
                builder.CloseElement();
            }
        }

        foreach (var segment in _segments)
        {
            builder.OpenElement(12, "path");
            builder.AddAttribute(13, "d", segment);
            builder.AddAttribute(14, "fill", "none");
            builder.AddAttribute(15, "stroke", _color);
            builder.AddAttribute(16, "stroke-width", "1.5");
            builder.AddAttribute(17, "stroke-linejoin", "round");
            builder.AddAttribute(18, "stroke-linecap", "round");
            builder.AddAttribute(19, "vector-effect", "non-scaling-stroke");
            builder.CloseElement();
        }

        // Endpoint marker on the last drawn sample.
        if (_lastX is { } lastX && _lastY is { } lastY)
        {
            builder.OpenElement(20, "circle");
            builder.AddAttribute(21, "cx", Format(lastX));
            builder.AddAttribute(22, "cy", Format(lastY));
            builder.AddAttribute(23, "r", "1.8");
            builder.AddAttribute(24, "fill", _color);
            builder.AddAttribute(25, "vector-effect", "non-scaling-stroke");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // The lists live across parameter sets and must be emptied, or old paths would stay drawn
        // beside the new ones.
        _segments.Clear();
        _areas.Clear();
        _lastX = null;
        _lastY = null;

        var width = Math.Clamp(Width, 20, 600);
        var height = Math.Clamp(Height, 10, 300);
        _viewBox = string.Create(CultureInfo.InvariantCulture, $"0 0 {width} {height}");
        _style = string.Create(CultureInfo.InvariantCulture, $"width:{width}px;height:{height}px");
        _color = ChartPalette.Resolve(Color, 0);
        _pointCount = Points?.Count ?? 0;

        if (Points is not { Count: > 0 } points)
        {
            return;
        }

        // Min/max are finite-only: one NaN sample must not poison the whole chart.
        var min = double.MaxValue;
        var max = double.MinValue;
        var minTicks = long.MaxValue;
        var maxTicks = long.MinValue;
        var finite = 0;

        foreach (var point in points)
        {
            if (!double.IsFinite(point.Value))
            {
                continue;
            }

            finite++;
            min = Math.Min(min, point.Value);
            max = Math.Max(max, point.Value);
            // Only finite samples set the time span, so failed samples at either end do not widen
            // the x axis.
            minTicks = Math.Min(minTicks, point.TimestampUtc.Ticks);
            maxTicks = Math.Max(maxTicks, point.TimestampUtc.Ticks);
        }

        if (finite == 0)
        {
            return;
        }

        // A flat series (no range) is centred rather than dividing by zero.
        var valueRange = max - min;
        // Example: all samples at 5 give range 5 and min 2.5, placing the line at mid-height; all
        // zeros give range 1 and min -0.5.
        if (valueRange <= 0)
        {
            valueRange = Math.Abs(max) > 0 ? Math.Abs(max) : 1;
            min -= valueRange / 2;
        }

        var tickRange = maxTicks - minTicks;
        const double pad = 2;
        var y0 = pad;
        // y1 is the drawable height, not a coordinate. With Height 26 it is 22, so the maximum
        // maps to y=2 and the minimum to y=24.
        var y1 = height - pad * 2;

        // Unbroken finite points form one SVG path. A non-finite observation
        // splits the path, so a failed sample leaves a visible hole instead of pretending
        // the previous sample continued to be true.
        var run = new List<(double X, double Y)>();
        // Points are joined in list order, so they are expected sorted by timestamp.
        foreach (var point in points)
        {
            if (!double.IsFinite(point.Value))
            {
                Flush(run, height);
                continue;
            }

            // When every sample shares one timestamp, all of them collapse to the horizontal
            // centre.
            var x = tickRange > 0
                ? (double)(point.TimestampUtc.Ticks - minTicks) / tickRange * width
                : width / 2.0;
            var y = y0 + y1 - (point.Value - min) / valueRange * y1;
            run.Add((x, y));
        }
        // Emits the trailing run, which no failed sample closed.
        Flush(run, height);
    }

    // Consumes one unbroken run: emits its stroke/area paths and records its
    // final point (which carries the endpoint marker). A single-point run
    // still becomes a path and sets the endpoint marker, so a live counter that has
    // collected one sample shows something rather than nothing.
    private void Flush(List<(double X, double Y)> run, double height)
    {
        // Consecutive failures add nothing, because an empty run is skipped here.
        if (run.Count == 0)
        {
            return;
        }

        var sb = new StringBuilder(run.Count * 12);
        for (var i = 0; i < run.Count; i++)
        {
            sb.Append(i == 0 ? 'M' : 'L').Append(Format(run[i].X)).Append(' ').Append(Format(run[i].Y));
            if (i < run.Count - 1)
            {
                sb.Append(' ');
            }
        }
        var line = sb.ToString();
        _segments.Add(line);

        // Area paths close to the bottom edge so failed observations show as real gaps, not flat zero-filled lows.
        if (Fill)
        {
            // Each run closes down to the full height rather than the padded bottom, so the fill
            // meets the edge and spans only that run's x range.
            _areas.Add(line + " L" + Format(run[^1].X) + " " + Format(height) + " L" + Format(run[0].X) + " " + Format(height) + " Z");
        }

        // Each flush overwrites the marker, so it ends on the last finite sample; a trailing
        // failed sample does not move it.
        _lastX = run[^1].X;
        _lastY = run[^1].Y;
        run.Clear();
    }

    private static string Format(double value)
        => value.ToString("0.##", CultureInfo.InvariantCulture);
}
