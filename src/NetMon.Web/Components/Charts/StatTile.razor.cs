/*
 * Renders a KPI tile with a label, a large value, an optional sub-line and, when the trend has
 * finite samples, a filled Sparkline. OnParametersSet does all the work up front. It maps Status
 * to CSS classes and a sparkline colour, scans Trend for its first and last finite samples, and
 * builds the sub-line text. BuildRenderTree then only reads those precomputed fields.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using NetMon.Core.Domain.Entities;
using System.Globalization;

namespace NetMon.Web.Components.Charts;

/// <summary>
/// A compact KPI tile with an optional trailing sparkline - no chart library or JavaScript.
/// </summary>
public class StatTile : ComponentBase
{
    [Parameter] public string Label { get; set; } = string.Empty;
    [Parameter] public string Value { get; set; } = string.Empty;
    [Parameter] public string? Sub { get; set; }
    [Parameter] public string? Status { get; set; }
    [Parameter] public IReadOnlyList<MetricPoint>? Trend { get; set; }

    // Computed in OnParametersSet so BuildRenderTree only reads strings/booleans.
    private string _tileClass = string.Empty;
    private string _valueClass = string.Empty;
    /// <summary>
    /// A null here is passed straight to Sparkline.Color, which leaves the colour choice to
    /// Sparkline.
    /// </summary>
    private string? _trendColor;
    private string? _subText;
    private bool _hasTrend;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nm-stat " + _tileClass);

        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "nm-stat-label");
        builder.AddContent(4, Label);
        builder.CloseElement();
        builder.AddMarkupContent(5, "\n    ");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "nm-row");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "nm-stat-value " + _valueClass);
        builder.AddContent(10, Value);
        builder.CloseElement();
        // Sparkline gets the whole Trend, non-finite samples included. It draws nothing without a
        // finite sample, so this guard keeps an empty sparkline and its spacer out of the tile.
        if (_hasTrend)
        {
            builder.AddMarkupContent(11, "<span class=\"nm-spacer\"></span>\n            ");
            builder.OpenComponent<Sparkline>(12);
            builder.AddComponentParameter(13, nameof(Sparkline.Points), Trend);
            builder.AddComponentParameter(14, nameof(Sparkline.Color), _trendColor);
            builder.AddComponentParameter(15, nameof(Sparkline.Fill), true);
            builder.CloseComponent();
        }
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(_subText))
        {
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "nm-stat-sub");
            builder.AddContent(18, _subText);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Status is trimmed and lowercased, so " Up " matches "up". Only up, warn and down colour
        // the value and trend; "accent" and "unknown" style the tile alone.
        var normalized = Status?.Trim().ToLowerInvariant();

        _tileClass = normalized switch
        {
            "up" => "is-up",
            "warn" => "is-warn",
            "down" => "is-down",
            "unknown" => "is-unknown",
            "accent" => "is-accent",
            _ => string.Empty
        };

        _valueClass = normalized switch
        {
            "up" => "is-up",
            "warn" => "is-warn",
            "down" => "is-down",
            _ => string.Empty
        };

        _trendColor = normalized switch
        {
            "up" => ChartPalette.For(1),
            "warn" => ChartPalette.For(2),
            "down" => ChartPalette.For(3),
            _ => null
        };

        _hasTrend = false;

        // Trend text uses the first/last finite sample so a failed latest probe doesn't hide a valid movement summary.
        var trendFirst = double.NaN;
        var trendLast = double.NaN;
        var trendFiniteCount = 0;
        if (Trend is not null)
        {
            foreach (var point in Trend)
            {
                if (double.IsFinite(point.Value))
                {
                    // The first finite sample is captured once, and the last is overwritten on
                    // each finite sample. For [NaN, 10, NaN, 15, NaN] this gives first 10, last 15
                    // and a count of 2.
                    if (trendFiniteCount == 0)
                    {
                        trendFirst = point.Value;
                    }
                    trendLast = point.Value;
                    trendFiniteCount++;
                }
            }
        }

        _hasTrend = trendFiniteCount > 0;

        // A whitespace-only Sub becomes null, so the sub span is skipped unless a movement is
        // added.
        _subText = string.IsNullOrWhiteSpace(Sub)
            ? null
            : Sub.Trim();

        // Only describe a movement once there are at least two samples to compare.
        if (trendFiniteCount < 2)
        {
            return;
        }

        var movement = Describe(trendFirst, trendLast);
        // With Sub "avg 12" and movement "+25%", this shows "avg 12 · +25%".
        _subText = _subText is null ? movement : _subText + " · " + movement;
    }

    // First-to-last movement, spelled out: a percentage when the series
    // starts from a real value, an absolute change when it starts at zero
    // (where a percentage would be undefined).
    private static string Describe(double first, double last)
    {
        var delta = last - first;
        // double.Epsilon is the smallest positive double, so "no change" appears only when first
        // and last are exactly equal.
        if (Math.Abs(delta) < double.Epsilon)
        {
            return "no change";
        }

        var sign = delta > 0 ? "+" : "-";
        var magnitude = Math.Abs(delta);

        // A percentage is relative to the first value's magnitude. For first 200 and last 50, the
        // delta is -150, giving "-75%". For first 10 and last 135, it gives "+1,250%", since 100
        // and above uses grouping with no decimals.
        if (Math.Abs(first) > double.Epsilon)
        {
            var percent = magnitude / Math.Abs(first) * 100;
            return sign + percent.ToString(percent >= 100 ? "#,##0" : "0.#", CultureInfo.InvariantCulture) + "%";
        }

        // A series starting at 0 shows the absolute change instead: 0 to 150 gives "+150", and 0
        // to -0.5 gives "-0.5".
        return sign + magnitude.ToString(magnitude >= 100 ? "#,##0" : "0.##", CultureInfo.InvariantCulture);
    }
}
