using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

/// <summary>
/// Resolves a discovered device to its highest-priority matching <see cref="DeviceTemplate"/>,
/// falling back to the "Generic" template when nothing else matches.
/// Also exposes a pure vendor/category classifier (<see cref="Classify"/>).
/// </summary>
public interface ITemplateMatcher
{
    /// <summary>The matching template for this device, or null when no Generic template exists.</summary>
    Task<DeviceTemplate?> MatchAsync(string? sysObjectId, string? sysDescr, string? model, CancellationToken ct = default);
    /// <summary>
    /// The fallback template; may be null when no Generic template exists.
    /// </summary>
    Task<DeviceTemplate?> GetGenericAsync(CancellationToken ct = default);

    /// <summary>Force a re-query of the rule cache on the next call — for after any template/rule edit.</summary>
    Task InvalidateAsync(CancellationToken ct = default);

    (DeviceVendor Vendor, DeviceCategory Category, string Model) Classify(string? sysObjectId, string? sysDescr);
}
