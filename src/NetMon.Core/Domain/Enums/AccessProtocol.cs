namespace NetMon.Core.Domain.Enums;

/// <summary>Transport protocol through which a device is reachable.</summary>
public enum AccessProtocol
{
    /// <summary>
    /// Members have no explicit values, so reordering or inserting changes the stored number of
    /// every later member.
    /// </summary>
    Icmp,
    Snmp,
    Ssh,
    Telnet,
    RouterOsApi,
    Http,
    Https,
    WinRm
}
