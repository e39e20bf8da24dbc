/*
 * Stores one API reply as a reply word plus case-sensitive name/value attributes, with typed
 * getters that return null or false when a value is missing or unparsable; RouterOsException
 * carries an error message and optional category.
 */
using System.Globalization;

namespace NetMon.Core.Abstractions;

public sealed class RouterOsSentence
{
    /// <summary>
    /// Defaults to "!re", so an unset sentence counts as data.
    /// </summary>
    public string Reply { get; init; } = "!re";
    private readonly Dictionary<string, string> _attributes = new(StringComparer.Ordinal);

    public IReadOnlyDictionary<string, string> Attributes => _attributes;

    public string? this[string name] => _attributes.TryGetValue(name, out var value) ? value : null;

    public void Set(string name, string value) => _attributes[name] = value;
    public bool IsData => Reply == "!re";
    public bool IsDone => Reply == "!done";
    public bool IsError => Reply is "!trap" or "!fatal";
    public string? Message => this["message"];

    public long? GetInt64(string name)
    {
        return long.TryParse(this[name], out var value) ? value : null;
    }

    public double? GetDouble(string name)
    {
        // Invariant culture makes "1.5" parse under any locale.
        return double.TryParse(this[name], NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    /// <summary>
    /// "true" matches in any case, "yes" only lowercase; anything else, including missing, gives
    /// false.
    /// </summary>
    public bool GetBool(string name) => string.Equals(this[name], "true", StringComparison.OrdinalIgnoreCase) || this[name] == "yes";
}

public sealed class RouterOsException : Exception
{
    public RouterOsException(string message, string? category = null) : base(message)
    {
        Category = category;
    }

    public string? Category { get; }

}
