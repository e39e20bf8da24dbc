using System.Collections.Concurrent;
using System.ComponentModel;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Primitives;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Infrastructure.Metrics;

namespace NetMon.Web.Api;

public sealed record MetricSampleResponse(
    int DeviceId,
    MetricKind Kind,
    int? InterfaceId,
    string Key,
    double Value,
    DateTime TimestampUtc,
    RollupInterval Rollup,
    double? MinValue,
    double? MaxValue,
    int SampleCount)
{
    public static MetricSampleResponse From(MetricSample sample) => new(
        sample.DeviceId,
        sample.Kind,
        sample.InterfaceId,
        sample.Key,
        sample.Value,
        sample.TimestampUtc,
        sample.Rollup,
        sample.MinValue,
        sample.MaxValue,
        sample.SampleCount);
}

public sealed record MetricTopEntryResponse(
    int DeviceId,
    int? InterfaceId,
    string Key,
    double Value);

public sealed record MetricSeriesResponse(
    int DeviceId,
    MetricKind Kind,
    int? InterfaceId,
    string Key,
    RollupInterval? Rollup,
    DateTime FromUtc,
    DateTime ToUtc,
    int Count,
    IReadOnlyList<MetricPoint> Points);

/// <summary>
/// Query-string model binder for minimal-API endpoints. Walks the
/// properties of the model type, looks each one up in the request's
/// query string by name, and converts the raw value to the property's
/// declared type.
///
/// Property binding rules:
///   - Reads / writes only <c>public</c> properties with a public setter.
///     The model needs a parameterless constructor.
///   - The property name is the query-string lookup key.
///   - Empty / missing query keys leave the property at its CLR
///     default. Unparseable values also leave the property at its
///     CLR default.
///   - Supported types: <see langword="string"/>, <see langword="bool"/>,
///     <see cref="DateTime"/>, <see cref="Guid"/>, and any
///     <see langword="enum"/>. Anything else falls back to
///     <see cref="TypeConverter"/> with the invariant culture.
/// </summary>
public static class QueryModelBinding
{
    // Bindable properties, cached per model type.
    private static readonly ConcurrentDictionary<Type, PropertyInfo[]> Properties = new();

    /// <summary>
    /// Bind <typeparamref name="T"/> from the current request's
    /// query string. Always returns a non-null instance — empty
    /// query string ⇒ paramless default-state instance.
    /// </summary>
    public static T Bind<T>(HttpContext context) where T : class, new()
    {
        T result = new();
        IQueryCollection q = context.Request.Query;
        // Without query values nothing can bind, so the reflection walk is skipped.
        if (q.Count == 0) { return result; }

        foreach (PropertyInfo prop in BindableProperties(typeof(T)))
        {
            // The property name is the lookup key. Missing keys and keys with no values leave the
            // property untouched.
            if (!q.TryGetValue(prop.Name, out StringValues values) || values.Count == 0) { continue; }
            // When a key repeats, the last value wins, so "?Limit=5&Limit=9" binds 9.
            string? raw = values[^1]; // last value wins
            // Empty values are skipped before conversion, so "?Flag=" leaves a bool property at
            // its default instead of reaching the bool branch.
            if (string.IsNullOrEmpty(raw))                              { continue; }

            if (TryConvert(raw, prop.PropertyType, out object? converted))
            {
                prop.SetValue(result, converted);
            }
        }
        return result;
    }

    /// <summary>
    /// Attaches a <see cref="QueryModelAttribute"/> naming
    /// <typeparamref name="T"/> to the endpoint's metadata.
    /// </summary>
    public static RouteHandlerBuilder WithQueryModel<T>(this RouteHandlerBuilder builder) where T : class, new()
        => builder.WithMetadata(new QueryModelAttribute(typeof(T)));

    /// <summary>
    /// The reflection result is cached per type. Under concurrent first calls the factory may run
    /// more than once, but it always yields the same array.
    /// </summary>
    internal static PropertyInfo[] BindableProperties(Type type)
        => Properties.GetOrAdd(type, static t =>
            t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
             .Where(p => p.CanRead
                      && p.CanWrite
                      && p.GetSetMethod()?.IsPublic == true)
             .ToArray());

    private static bool TryConvert(string raw, Type target, out object? value)
    {
        value = null;
        // Nullable types are unwrapped, so int? converts like int. A failed conversion leaves the
        // property null.
        Type effective = Nullable.GetUnderlyingType(target) ?? target;
        try
        {
            if (effective == typeof(string))                                   { value = raw; return true; }
            // Enum.TryParse also accepts numeric strings, including ones that match no named
            // member.
            if (effective.IsEnum)                                              { return Enum.TryParse(effective, raw, ignoreCase: true, out value); }
            if (effective == typeof(bool))
            {
                // An empty value or "on" counts as true.
                if (raw.Length == 0 || string.Equals(raw, "on", StringComparison.OrdinalIgnoreCase))
                    { value = true; return true; }
                // The tuple assigns the parsed value and yields true in one expression.
                return bool.TryParse(raw, out var b) ? (value = b, true).Item2 : false;
            }
            // Values without an offset are taken as UTC, and values with one are shifted to UTC.
            // For example, 02:00 at +02:00 binds as 00:00 with Kind Utc.
            if (effective == typeof(DateTime))                                 { return DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var dt) ? (value = dt, true).Item2 : false; }
            if (effective == typeof(Guid))                                     { return Guid.TryParse(raw, out var g) ? (value = g, true).Item2 : false; }

            // Numeric, char, sized primitives etc. all route through
            // the type's TypeConverter with the invariant culture.
            TypeConverter converter = TypeDescriptor.GetConverter(effective);
            // Types with no string converter are never bound and keep their default.
            if (!converter.CanConvertFrom(typeof(string))) { return false; }
            value = converter.ConvertFromInvariantString(raw);
            // A converter returning null counts as a failure.
            return value is not null;
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or NotSupportedException or OverflowException)
        {
            // Specific conversion failure ⇒ leave the property
            // at its CLR default, same as missing-key path.
            return false;
        }
    }
}

/// <summary>
/// Endpoint metadata that
/// <see cref="QueryModelBinding.WithQueryModel{T}"/> attaches,
/// naming the model type bound from the query string.
/// </summary>
[AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
public sealed class QueryModelAttribute : Attribute
{
    public QueryModelAttribute(Type modelType) => ModelType = modelType;
    public Type ModelType { get; }
}
