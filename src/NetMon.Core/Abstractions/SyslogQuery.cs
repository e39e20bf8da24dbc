/*
 * Bundles the criteria for listing syslog entries with paging inherited from PagedRequest.
 */
using NetMon.Core.Common;
using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

public sealed class SyslogQuery : PagedRequest
{
    public int? InstanceId { get; set; }
    public int? DeviceId { get; set; }
    public string? SourceIp { get; set; }
    /// <summary>
    /// Severity is capped by a maximum here, the reverse of AlertQuery's MinSeverity.
    /// </summary>
    public SyslogSeverity? MaxSeverity { get; set; }
    public SyslogFacility? Facility { get; set; }
    public DateTime? FromUtc { get; set; }
    public DateTime? ToUtc { get; set; }
    public string? Mnemonic { get; set; }
    public string? Category { get; set; }
    /// <summary>
    /// This plain bool defaults to false, while every other property here is nullable.
    /// </summary>
    public bool UseRegex { get; set; }
}
