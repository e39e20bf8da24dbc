namespace NetMon.Web.Components.Charts;

/// <summary>
/// Deterministic colour palette for chart series. Each series gets a stable
/// entry from a fixed table, wrapping around for series past the table end.
/// The table itself is a small, fixed set of Tailwind-style hex values.
/// </summary>
public static class ChartPalette
{
    // Twelve distinct, readable hex colours. Indexed deterministically — any
    // series index past the end cascades modulo the palette length so a long
    // ping-target list still renders with stable (just repeating) colours.
    private static readonly string[] Palette =
    {
        "#2563eb", // blue-600
        "#16a34a", // green-600
        "#d97706", // amber-600
        "#dc2626", // red-600
        "#7c3aed", // violet-600
        "#0891b2", // cyan-600
        "#db2777", // pink-600
        "#65a30d", // lime-600
        "#ea580c", // orange-600
        "#4f46e5", // indigo-600
        "#0d9488", // teal-600
        "#a16207", // yellow-700
    };

    /// <summary>The ordered palette, for callers that want to enumerate it.</summary>
    public static IReadOnlyList<string> Colors { get; } = Palette;

    /// <summary>
    /// Deterministic colour for a series index — index 0 is the first palette
    /// entry, index 11 the last, index 12 wraps back to the first, etc.
    /// </summary>
    public static string For(int index)
    {
        var len = Palette.Length;
        // Wraps past the table end, e.g. index 25 gives 25 % 12 = 1, the second entry.
        var mod = index % len;
        // C# % keeps the dividend's sign, so -1 % 12 is -1; adding the length maps it to 11,
        // keeping negative indices in range instead of throwing.
        if (mod < 0) mod += len;
        return Palette[mod];
    }

    /// <summary>
    /// Resolves a concrete chart colour: an explicit, well-formed hex triplet
    /// (e.g "<c>#FF8800</c>" or "<c>FF8800</c>") wins; anything missing or malformed
    /// falls back to <see cref="For(int)"/> by series index.
    /// </summary>
    public static string Resolve(string? explicitColor, int index)
    {
        if (string.IsNullOrWhiteSpace(explicitColor)) return For(index);
        var text = explicitColor.Trim();
        // Whitespace was rejected above, so the trimmed text has at least one character and
        // text[0] cannot throw. A bare "FF8800" becomes "#FF8800" before validation.
        if (text[0] != '#') text = "#" + text;
        if (!IsHexTriplet(text)) return For(index);
        // The trimmed input is returned with its original letter case, not normalised.
        return text;
    }

    // A standalone "#RGB" / "#RRGGBB" / "#RRGGBBAA" hex value —
    // deliberately no broader CSS-color grammar (rgb()/hsl()/named).
    private static bool IsHexTriplet(string value)
    {
        // Lengths include the leading '#': 4, 7 and 9 are three, six and eight hex digits.
        if (value.Length != 4 && value.Length != 7 && value.Length != 9) return false;
        // "#" + hex digits of the remaining 3, 6 or 8 characters.
        for (var i = 1; i < value.Length; i++)
            if (!Uri.IsHexDigit(value[i])) return false;
        return true;
    }
}
