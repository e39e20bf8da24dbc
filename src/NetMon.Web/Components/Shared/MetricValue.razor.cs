using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Components.Shared;

/// <summary>
/// Renders a stored metric value in a unit appropriate to the instrument it came from.
/// <para>
/// Everything the agents collect is stored as a raw number (<c>MetricSample.Average</c>
/// and friends) and the unit lives on the metric <i>definition</i>. This component keeps
/// a byte counter, a percentage and a bandwidth figure apart.
/// </para>
/// <para>
/// Byte-valued units and bit rates are scaled by the shared formatting helpers:
/// </para>
/// <list type="bullet">
/// <item><description><see cref="MetricUnit.Bytes"/> and <see cref="MetricUnit.BytesPerSecond"/> → <c>12.3 MB</c>, <c>4.5 MB/s</c></description></item>
/// <item><description><see cref="MetricUnit.BitsPerSecond"/> → <c>1.2 Gbps</c></description></item>
/// <item><description>Everything else keeps its plain number, with the unit folded into the string.</description></item>
/// </list>
/// <para>
/// An unrecognised <see cref="MetricUnit"/> value (a number a newer agent sends before the
/// server knows the name) still renders its reading, just without a unit suffix.
/// </para>
/// </summary>
public class MetricValue : ComponentBase
{
    /// <summary>The raw reading. Use <c>MetricSample.Average</c> for a current chart value.</summary>
    [Parameter] public double? Value { get; set; }

    /// <summary>The instrument's unit. Comes from <c>Metric.MetricDefinition.UnitOrDefault</c>.</summary>
    [Parameter] public MetricUnit Unit { get; set; }

    /// <summary>Decimal places. Counts are always shown as whole numbers.</summary>
    [Parameter] public int Decimals { get; set; } = 1;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "nm-num nm-nowrap");
        builder.AddAttribute(2, "title", TooltipText);
        builder.AddContent(3, Text);
        builder.CloseElement();
    }

    private string Text => Format(Value, Unit, Decimals);

    /// <summary>
    /// Uses the same validity test as Format, and the tooltip always shows 3 decimals with the unit
    /// spelled out. An unknown unit leaves a trailing space after the number.
    /// </summary>
    private string TooltipText => Value.HasValue && !double.IsNaN(Value.Value) && !double.IsInfinity(Value.Value)
        ? $"{Formatting.Number(Value.Value, 3)} {RawUnit}"
        : "Not collected";

    /// <summary>
    /// Formats a raw reading. Exposed so the trend row and device header can render the
    /// same value without staging it through a component.
    /// </summary>
    public static string Format(double? value, MetricUnit unit, int decimals = 1)
    {
        // Null, NaN and both infinities all render as an em dash, so a missing reading never shows
        // as "NaN" or "∞".
        if (value.HasValue is false || double.IsNaN(value!.Value) || double.IsInfinity(value.Value))
        {
            return "—";
        }

        var number = value.Value;

        // The count units (Packets, Errors, Items) and rpm ignore Decimals and always show whole
        // numbers. Any unit not listed falls back to a plain number with no suffix.
        return unit switch
        {
            MetricUnit.BitsPerSecond => Formatting.FormatBits(number),

            // Plain bit counts: memory registers and SNMP Counter64 interface counters.
            MetricUnit.Bits => Bits(number),

            MetricUnit.Bytes => Formatting.FormatBytes(ToBytes(number)),
            MetricUnit.BytesPerSecond => Formatting.FormatBytes(ToBytes(number)) + "/s",
            MetricUnit.Percent => Formatting.Number(number, decimals) + "%",
            MetricUnit.Milliseconds => Latency(number, decimals),
            MetricUnit.Seconds => Formatting.FormatDuration(TimeSpan.FromSeconds(number)),
            MetricUnit.Celsius => Formatting.Number(number, decimals) + " °C",
            MetricUnit.Watts => Formatting.Number(number, decimals) + " W",
            MetricUnit.Volts => Formatting.Number(number, decimals) + " V",
            MetricUnit.Rpm => Formatting.Number(number, 0) + " rpm",
            MetricUnit.Dbm => Formatting.Number(number, decimals) + " dBm",
            MetricUnit.Packets => Formatting.Number(number, 0),
            MetricUnit.PacketsPerSecond => Formatting.Number(number, decimals) + " pps",

            // Interface errors and discards (IF-MIB) are event counts, not rates.
            MetricUnit.Errors => Formatting.Number(number, 0),
            MetricUnit.ErrorsPerSecond => Formatting.Number(number, decimals) + "/s",
            MetricUnit.Count => Formatting.Number(number, 0),
            _ => Formatting.Number(number, decimals),
        };
    }

    /// <summary>The raw unit name, spelled out for the hover tooltip.</summary>
    private string RawUnit => Unit switch
    {
        MetricUnit.BitsPerSecond => "bits per second",
        MetricUnit.Bits => "bits",
        MetricUnit.Bytes => "bytes",
        MetricUnit.BytesPerSecond => "bytes per second",
        MetricUnit.Percent => "per cent",
        MetricUnit.Milliseconds => "milliseconds",
        MetricUnit.Seconds => "seconds",
        MetricUnit.Celsius => "degrees Celsius",
        MetricUnit.Watts => "watts",
        MetricUnit.Volts => "volts",
        MetricUnit.Rpm => "revolutions per minute",
        MetricUnit.Dbm => "dBm",
        MetricUnit.Packets => "packets",
        MetricUnit.PacketsPerSecond => "packets per second",
        MetricUnit.Errors => "errors",
        MetricUnit.ErrorsPerSecond => "errors per second",
        MetricUnit.Count => "items",
        _ => string.Empty,
    };

    /// <summary>
    /// A bit count in the multiples <see cref="Formatting.FormatBits"/> uses, without the
    /// <c>ps</c> rate suffix it would apply - a gauge of 384 bits is a size, not a bandwidth.
    /// </summary>
    private static string Bits(double raw)
    {
        var formatted = Formatting.FormatBits(raw);
        // Removes the last two characters of a rate result, for example "1.2 Kbps" becomes "1.2
        // Kb". Output without the "bps" ending passes through unchanged.
        return formatted.EndsWith("bps", StringComparison.Ordinal)
            ? formatted[..^2]
            : formatted;
    }

    /// <summary>
    /// Latency in its own scale. Milliseconds stay in milliseconds below a second; past
    /// that they read better in seconds.
    /// </summary>
    private static string Latency(double milliseconds, int decimals) =>
        Math.Abs(milliseconds) >= 1000d
            ? Formatting.Number(milliseconds / 1000d, decimals) + " s"
            : Formatting.Number(milliseconds, decimals) + " ms";

    /// <summary>
    /// Byte formatting needs a <c>long</c>; the rate and count units arrive as floats that
    /// can sit a hair off the whole number. A reading past the range of a signed 64-bit
    /// integer - an absurd Counter64, a buggy agent - is clamped rather than thrown.
    /// </summary>
    private static long ToBytes(double raw)
    {
        // Checked before the cast because casting a double outside the long range does not give a
        // meaningful value. For example, 1e20 clamps to long.MaxValue.
        if (raw >= long.MaxValue)
        {
            return long.MaxValue;
        }

        if (raw <= long.MinValue)
        {
            return long.MinValue;
        }

        // Math.Round uses banker's rounding: 1023.6 becomes 1024, while 2.5 becomes 2.
        return (long)Math.Round(raw);
    }
}
