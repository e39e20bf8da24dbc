/*
 * Gathers optional criteria for flow records, such as addresses, port, protocol and time range, on
 * top of PagedRequest paging.
 */
using NetMon.Core.Common;

namespace NetMon.Core.Abstractions;

public sealed class FlowQuery : PagedRequest
{
    public int? InstanceId { get; set; }
    public int? DeviceId { get; set; }
    /// <summary>
    /// Addresses are kept here as strings, not parsed IP values.
    /// </summary>
    public string? ExporterIp { get; set; }
    public DateTime? FromUtc { get; set; }
    public DateTime? ToUtc { get; set; }
    public string? SourceIp { get; set; }
    public string? DestinationIp { get; set; }
    public int? Port { get; set; }
    public int? IpProtocol { get; set; }
    public int? IfIndex { get; set; }
}
