namespace NetMon.Web.Api;

/// <summary>
/// Device status summary – count of devices with each
/// <see cref="NetMon.Core.Domain.Enums.DeviceStatus"/> value, keyed by the status name,
/// plus the overall total.
/// </summary>
public sealed record DeviceStatusSummaryResponse(
    IReadOnlyDictionary<string, int> ByStatus,
    int Total);
