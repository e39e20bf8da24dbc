namespace NetMon.Core.Domain.Enums;

/// <summary>Flow export protocol version, carried as a type for now.</summary>
public enum FlowProtocol
{
    /// <summary>
    /// Numbers follow the export version, e.g. NetFlow v9 is 9 and IPFIX is 10; sFlow v5 uses 105
    /// so it cannot clash with a NetFlow or IPFIX version number.
    /// </summary>
    Unknown,
    NetFlowV5 = 5,
    NetFlowV9 = 9,
    IpfixV10 = 10,
    SFlowV5 = 105
}

public enum FlowDirection
{
    /// <summary>
    /// Unknown is zero for flows whose direction the exporter did not report.
    /// </summary>
    Unknown,
    Ingress,
    Egress
}
