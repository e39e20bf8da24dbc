using NetMon.Core.Common;
using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

/// <summary>
/// Paged capture history filter.
/// </summary>
public sealed class CaptureQuery : PagedRequest
{
    /// <summary>Gets or sets an optional instance filter.</summary>
    public int? InstanceId { get; set; }

    /// <summary>Gets or sets an optional device filter.</summary>
    public int? DeviceId { get; set; }

    /// <summary>Gets or sets an optional lifecycle state filter.</summary>
    public CaptureStatus? Status { get; set; }

    /// <summary>Gets or sets an optional capture-start lower bound.</summary>
    public DateTime? FromUtc { get; set; }

    /// <summary>Gets or sets an optional capture-start upper bound.</summary>
    public DateTime? ToUtc { get; set; }

    /// <summary>Gets or sets whether only active captures are returned.</summary>
    public bool ActiveOnly { get; set; }
}
