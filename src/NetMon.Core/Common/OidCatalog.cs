namespace NetMon.Core.Common;

/// <summary>Standard MIB columns that more than one collector walks (no leading dot).</summary>
public static class OidCatalog
{
    // LLDP-MIB lldpRemTable and lldpRemManAddrTable
    public const string LldpRemChassisId = "1.0.8802.1.1.2.1.4.1.1.5";
    public const string LldpRemPortId = "1.0.8802.1.1.2.1.4.1.1.7";
    public const string LldpRemPortDesc = "1.0.8802.1.1.2.1.4.1.1.8";
    public const string LldpRemSysName = "1.0.8802.1.1.2.1.4.1.1.9";
    public const string LldpRemSysDesc = "1.0.8802.1.1.2.1.4.1.1.10";
    public const string LldpRemManAddrIfId = "1.0.8802.1.1.2.1.4.2.1.4";

    // IP-MIB ipNetToMediaTable
    public const string IpNetToMediaPhysAddress = "1.3.6.1.2.1.4.22.1.2";
    public const string IpNetToMediaType = "1.3.6.1.2.1.4.22.1.4";

    // IP-FORWARD-MIB ipCidrRouteTable
    public const string IpCidrRouteProto = "1.3.6.1.2.1.4.24.4.1.7";

    // OSPF-MIB ospfNbrTable
    public const string OspfNbrState = "1.3.6.1.2.1.14.10.1.6";

    // BGP4-MIB bgpPeerTable
    public const string BgpPeerState = "1.3.6.1.2.1.15.3.1.2";
    public const string BgpPeerRemoteAs = "1.3.6.1.2.1.15.3.1.9";

    // BRIDGE-MIB dot1dBasePortTable
    public const string Dot1dBasePortIfIndex = "1.3.6.1.2.1.17.1.4.1.2";
}
