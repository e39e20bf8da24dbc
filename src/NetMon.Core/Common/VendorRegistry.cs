/*
 * Maps an SNMP sysObjectID to a vendor row by enterprise-OID prefix. BuildTable produces the fixed
 * list of rows once, and All exposes it in declared order. A second array holds the same rows
 * sorted by prefix depth, deepest first. Find normalizes the input through OidHelper, walks that
 * sorted array and returns the first row whose prefix IsUnder accepts, so a product-line row is
 * tried before its vendor root. All state is static, built during type initialization, and this
 * class only reads it afterwards.
 */
using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Common;

/// <summary>
/// In-memory vendor lookup keyed by enterprise-OID prefix (IANA PEN).
/// </summary>
public static class VendorRegistry
{
    /// <summary>
    /// This property is declared above ByLengthDescending because static initializers run in
    /// textual order and the sorted array is built by reading All. If the sorted field were moved
    /// above this property, All would still be null when that sort runs, and type initialization
    /// would fail. The list keeps exactly the row order written in BuildTable.
    /// </summary>
    public static IReadOnlyList<VendorEntry> All { get; } = BuildTable();

    /// <summary>
    /// Returns the first matching row, or null when nothing matches. The nullable result lets a
    /// caller tell an unrecognized device from a match whose DefaultCategory is Unknown, such as
    /// the Cisco Systems root row or the Huawei row. A caller that needs a category for an
    /// unmatched device must supply its own fallback.
    /// </summary>
    public static VendorEntry? Find(string? sysObjectId)
    {
        // The input is normalized once per call, so every prefix test in the loop compares against
        // the same form of it. Null input is passed straight to OidHelper, and the value that call
        // returns decides whether the early exit below is taken.
        string c = OidHelper.Normalize(sysObjectId);
        // An empty normalized value ends the lookup with null before any prefix is tested.
        if (c.Length == 0) return null;
        // Depth is the number of dots in the prefix, not its character length. For example, with
        // 1.3.6.1.4.1.9.1.818.5, the wireless-controller prefix 1.3.6.1.4.1.9.1.818 (8 dots) is
        // tried before 1.3.6.1.4.1.9 (6 dots). When IsUnder accepts both, the WirelessController
        // row is returned and the Unknown-category root is never reached. OrderByDescending is
        // stable, so prefixes with equal dot counts are tried in their BuildTable order. The first
        // acceptance returns immediately, and later rows are not examined.
        foreach (VendorEntry vendor in ByLengthDescending)
            if (OidHelper.IsUnder(c, vendor.Prefix)) return vendor;
        // Reached only after every row has been tested and none was accepted, for example an OID
        // outside all listed enterprise subtrees.
        return null;
    }

    // Most-specific prefix first, so an overlapping parent never shadows a child.
    private static readonly VendorEntry[] ByLengthDescending = All
        .OrderByDescending(e => e.Prefix.Count(c => c == '.')).ToArray();

    /// <summary>
    /// Each row pairs a prefix with a display name, a DeviceVendor and a default DeviceCategory.
    /// Many vendors share DeviceVendor.Generic and differ only in name and category. Position in
    /// this list matters only between rows of equal depth, because Find searches the depth-sorted
    /// copy. A child row such as 1.3.6.1.4.1.11.2.3.7 (HPE ProCurve Switch) therefore outranks its
    /// parent 1.3.6.1.4.1.11 wherever either one is placed. The same holds for 1.3.6.1.4.1.2.3.51
    /// under 1.3.6.1.4.1.2. Display names are not unique: two different prefixes both carry F5
    /// Networks. Only Prefix drives matching; the other fields are returned as they are written
    /// here.
    /// </summary>
    private static VendorEntry[] BuildTable() => new[]
    {
        new VendorEntry("1.3.6.1.4.1.9.6.1", "Cisco Small Business", DeviceVendor.Cisco, DeviceCategory.Switch),
        new VendorEntry("1.3.6.1.4.1.9.1.818", "Cisco Wireless LAN Controller", DeviceVendor.Cisco, DeviceCategory.WirelessController),
        new VendorEntry("1.3.6.1.4.1.9", "Cisco Systems", DeviceVendor.Cisco, DeviceCategory.Unknown),
        new VendorEntry("1.3.6.1.4.1.14179", "Cisco (Airespace) Wireless", DeviceVendor.Cisco, DeviceCategory.WirelessController),
        new VendorEntry("1.3.6.1.4.1.29671", "Cisco Meraki", DeviceVendor.Meraki, DeviceCategory.Unknown),
        new VendorEntry("1.3.6.1.4.1.14988", "MikroTik", DeviceVendor.MikroTik, DeviceCategory.Router),
        new VendorEntry("1.3.6.1.4.1.2636", "Juniper Networks", DeviceVendor.Juniper, DeviceCategory.Router),
        new VendorEntry("1.3.6.1.4.1.4874", "Juniper Networks (Unisphere)", DeviceVendor.Juniper, DeviceCategory.Router),
        new VendorEntry("1.3.6.1.4.1.30065", "Arista Networks", DeviceVendor.Arista, DeviceCategory.L3Switch),
        new VendorEntry("1.3.6.1.4.1.2011", "Huawei", DeviceVendor.Huawei, DeviceCategory.Unknown),
        new VendorEntry("1.3.6.1.4.1.25506", "H3C", DeviceVendor.H3c, DeviceCategory.Switch),
        new VendorEntry("1.3.6.1.4.1.4881", "Ruijie Networks", DeviceVendor.Generic, DeviceCategory.Switch),
        new VendorEntry("1.3.6.1.4.1.1916", "Extreme Networks", DeviceVendor.Extreme, DeviceCategory.Switch),
        new VendorEntry("1.3.6.1.4.1.52", "Enterasys Networks", DeviceVendor.Extreme, DeviceCategory.Switch),
        new VendorEntry("1.3.6.1.4.1.1991", "Brocade (Foundry)", DeviceVendor.Brocade, DeviceCategory.Switch),
        new VendorEntry("1.3.6.1.4.1.1588", "Brocade Communications", DeviceVendor.Brocade, DeviceCategory.Switch),
        new VendorEntry("1.3.6.1.4.1.6027", "Dell Force10", DeviceVendor.Dell, DeviceCategory.L3Switch),
        new VendorEntry("1.3.6.1.4.1.6486", "Alcatel-Lucent Enterprise", DeviceVendor.Alcatel, DeviceCategory.Switch),
        new VendorEntry("1.3.6.1.4.1.6527", "Nokia (Alcatel-Lucent)", DeviceVendor.Generic, DeviceCategory.Router),
        new VendorEntry("1.3.6.1.4.1.171", "D-Link", DeviceVendor.Generic, DeviceCategory.Switch),
        new VendorEntry("1.3.6.1.4.1.207", "Allied Telesis", DeviceVendor.Generic, DeviceCategory.Switch),
        new VendorEntry("1.3.6.1.4.1.4526", "Netgear", DeviceVendor.Netgear, DeviceCategory.Switch),
        new VendorEntry("1.3.6.1.4.1.11863", "TP-Link", DeviceVendor.TpLink, DeviceCategory.Switch),
        new VendorEntry("1.3.6.1.4.1.890", "Zyxel", DeviceVendor.Zyxel, DeviceCategory.Switch),
        new VendorEntry("1.3.6.1.4.1.40310", "NVIDIA Cumulus Linux", DeviceVendor.Generic, DeviceCategory.L3Switch),
        new VendorEntry("1.3.6.1.4.1.33049", "NVIDIA Mellanox", DeviceVendor.Generic, DeviceCategory.L3Switch),
        new VendorEntry("1.3.6.1.4.1.30803", "VyOS (Vyatta)", DeviceVendor.Linux, DeviceCategory.Router),
        new VendorEntry("1.3.6.1.4.1.2272", "Avaya (Rapid City)", DeviceVendor.Generic, DeviceCategory.Switch),
        new VendorEntry("1.3.6.1.4.1.11.2.3.7", "HPE ProCurve Switch", DeviceVendor.Hpe, DeviceCategory.Switch),
        new VendorEntry("1.3.6.1.4.1.11", "Hewlett-Packard", DeviceVendor.Hpe, DeviceCategory.Unknown),
        new VendorEntry("1.3.6.1.4.1.232", "HPE ProLiant (Compaq arc)", DeviceVendor.Hpe, DeviceCategory.Server),
        new VendorEntry("1.3.6.1.4.1.47196", "Aruba CX Switch", DeviceVendor.Aruba, DeviceCategory.Switch),
        new VendorEntry("1.3.6.1.4.1.14823", "Aruba Networks", DeviceVendor.Aruba, DeviceCategory.WirelessController),
        new VendorEntry("1.3.6.1.4.1.12356", "Fortinet", DeviceVendor.Fortinet, DeviceCategory.Firewall),
        new VendorEntry("1.3.6.1.4.1.25461", "Palo Alto Networks", DeviceVendor.PaloAlto, DeviceCategory.Firewall),
        new VendorEntry("1.3.6.1.4.1.2620", "Check Point", DeviceVendor.CheckPoint, DeviceCategory.Firewall),
        new VendorEntry("1.3.6.1.4.1.8741", "SonicWall", DeviceVendor.SonicWall, DeviceCategory.Firewall),
        new VendorEntry("1.3.6.1.4.1.2604", "Sophos", DeviceVendor.Generic, DeviceCategory.Firewall),
        new VendorEntry("1.3.6.1.4.1.3097", "WatchGuard", DeviceVendor.Generic, DeviceCategory.Firewall),
        new VendorEntry("1.3.6.1.4.1.20632", "Barracuda Networks", DeviceVendor.Generic, DeviceCategory.Firewall),
        new VendorEntry("1.3.6.1.4.1.10704", "Barracuda (phion)", DeviceVendor.Generic, DeviceCategory.Firewall),
        new VendorEntry("1.3.6.1.4.1.12325", "pfSense / OPNsense (bsnmpd)", DeviceVendor.Linux, DeviceCategory.Firewall),
        new VendorEntry("1.3.6.1.4.1.3375", "F5 Networks", DeviceVendor.F5, DeviceCategory.LoadBalancer),
        new VendorEntry("1.3.6.1.4.1.12276", "F5 Networks", DeviceVendor.F5, DeviceCategory.LoadBalancer),
        new VendorEntry("1.3.6.1.4.1.5951", "Citrix NetScaler", DeviceVendor.Generic, DeviceCategory.LoadBalancer),
        new VendorEntry("1.3.6.1.4.1.3845", "Citrix Systems", DeviceVendor.Generic, DeviceCategory.LoadBalancer),
        new VendorEntry("1.3.6.1.4.1.22610", "A10 Networks", DeviceVendor.Generic, DeviceCategory.LoadBalancer),
        new VendorEntry("1.3.6.1.4.1.89", "Radware (RND)", DeviceVendor.Generic, DeviceCategory.LoadBalancer),
        new VendorEntry("1.3.6.1.4.1.41112", "Ubiquiti Networks", DeviceVendor.Ubiquiti, DeviceCategory.AccessPoint),
        new VendorEntry("1.3.6.1.4.1.25053", "Ruckus Wireless", DeviceVendor.Generic, DeviceCategory.AccessPoint),
        new VendorEntry("1.3.6.1.4.1.17713", "Cambium Networks", DeviceVendor.Generic, DeviceCategory.AccessPoint),
        new VendorEntry("1.3.6.1.4.1.44194", "EnGenius Networks", DeviceVendor.Generic, DeviceCategory.AccessPoint),
        new VendorEntry("1.3.6.1.4.1.7367", "DrayTek", DeviceVendor.Generic, DeviceCategory.Router),
        new VendorEntry("1.3.6.1.4.1.23695", "Peplink", DeviceVendor.Generic, DeviceCategory.Router),
        new VendorEntry("1.3.6.1.4.1.48690", "Teltonika", DeviceVendor.Generic, DeviceCategory.Router),
        new VendorEntry("1.3.6.1.4.1.4413", "Broadcom FASTPATH (Ubiquiti EdgeSwitch)", DeviceVendor.Ubiquiti, DeviceCategory.Switch),
        new VendorEntry("1.3.6.1.4.1.674", "Dell", DeviceVendor.Dell, DeviceCategory.Server),
        new VendorEntry("1.3.6.1.4.1.6876", "VMware", DeviceVendor.VMware, DeviceCategory.Hypervisor),
        new VendorEntry("1.3.6.1.4.1.41263", "Nutanix", DeviceVendor.Generic, DeviceCategory.Hypervisor),
        new VendorEntry("1.3.6.1.4.1.10876", "Supermicro", DeviceVendor.Generic, DeviceCategory.Server),
        new VendorEntry("1.3.6.1.4.1.2.3.51", "Lenovo / IBM server (IMM, XCC)", DeviceVendor.Lenovo, DeviceCategory.Server),
        new VendorEntry("1.3.6.1.4.1.2", "IBM", DeviceVendor.Generic, DeviceCategory.Server),
        new VendorEntry("1.3.6.1.4.1.19046", "Lenovo", DeviceVendor.Lenovo, DeviceCategory.Server),
        new VendorEntry("1.3.6.1.4.1.343", "Intel", DeviceVendor.Generic, DeviceCategory.Unknown),
        new VendorEntry("1.3.6.1.4.1.211", "Fujitsu", DeviceVendor.Generic, DeviceCategory.Server),
        new VendorEntry("1.3.6.1.4.1.119", "NEC", DeviceVendor.Generic, DeviceCategory.Server),
        new VendorEntry("1.3.6.1.4.1.116", "Hitachi", DeviceVendor.Generic, DeviceCategory.Server),
        new VendorEntry("1.3.6.1.4.1.42", "Sun Microsystems", DeviceVendor.Generic, DeviceCategory.Server),
        new VendorEntry("1.3.6.1.4.1.8072", "Net-SNMP", DeviceVendor.Linux, DeviceCategory.Server),
        new VendorEntry("1.3.6.1.4.1.2021", "UCD-SNMP", DeviceVendor.Linux, DeviceCategory.Server),
        new VendorEntry("1.3.6.1.4.1.311", "Microsoft", DeviceVendor.Windows, DeviceCategory.Server),
        new VendorEntry("1.3.6.1.4.1.6574", "Synology", DeviceVendor.Synology, DeviceCategory.Storage),
        new VendorEntry("1.3.6.1.4.1.24681", "QNAP", DeviceVendor.Qnap, DeviceCategory.Storage),
        new VendorEntry("1.3.6.1.4.1.789", "NetApp", DeviceVendor.NetApp, DeviceCategory.Storage),
        new VendorEntry("1.3.6.1.4.1.1139", "Dell EMC", DeviceVendor.Dell, DeviceCategory.Storage),
        new VendorEntry("1.3.6.1.4.1.318", "APC by Schneider Electric", DeviceVendor.Apc, DeviceCategory.Ups),
        new VendorEntry("1.3.6.1.4.1.534", "Eaton", DeviceVendor.Eaton, DeviceCategory.Ups),
        new VendorEntry("1.3.6.1.4.1.476", "Vertiv (Liebert)", DeviceVendor.Generic, DeviceCategory.Ups),
        new VendorEntry("1.3.6.1.4.1.850", "Tripp Lite", DeviceVendor.Generic, DeviceCategory.Ups),
        new VendorEntry("1.3.6.1.4.1.15446", "CyberPower", DeviceVendor.Generic, DeviceCategory.Ups),
        new VendorEntry("1.3.6.1.4.1.7783", "Riello", DeviceVendor.Generic, DeviceCategory.Ups),
        new VendorEntry("1.3.6.1.4.1.4555", "Socomec", DeviceVendor.Generic, DeviceCategory.Ups),
        new VendorEntry("1.3.6.1.4.1.3833", "Schneider Electric", DeviceVendor.Generic, DeviceCategory.Ups),
        new VendorEntry("1.3.6.1.4.1.13742", "Raritan", DeviceVendor.Generic, DeviceCategory.Pdu),
        new VendorEntry("1.3.6.1.4.1.1718", "Server Technology", DeviceVendor.Generic, DeviceCategory.Pdu),
        new VendorEntry("1.3.6.1.4.1.1347", "Kyocera", DeviceVendor.Generic, DeviceCategory.Printer),
        new VendorEntry("1.3.6.1.4.1.641", "Lexmark", DeviceVendor.Generic, DeviceCategory.Printer),
        new VendorEntry("1.3.6.1.4.1.253", "Xerox", DeviceVendor.Generic, DeviceCategory.Printer),
        new VendorEntry("1.3.6.1.4.1.367", "Ricoh", DeviceVendor.Generic, DeviceCategory.Printer),
        new VendorEntry("1.3.6.1.4.1.1602", "Canon", DeviceVendor.Generic, DeviceCategory.Printer),
        new VendorEntry("1.3.6.1.4.1.1248", "Epson", DeviceVendor.Generic, DeviceCategory.Printer),
        new VendorEntry("1.3.6.1.4.1.2435", "Brother", DeviceVendor.Generic, DeviceCategory.Printer),
        new VendorEntry("1.3.6.1.4.1.18334", "Konica Minolta", DeviceVendor.Generic, DeviceCategory.Printer),
        new VendorEntry("1.3.6.1.4.1.2364", "Konica", DeviceVendor.Generic, DeviceCategory.Printer),
        new VendorEntry("1.3.6.1.4.1.666", "OKI", DeviceVendor.Generic, DeviceCategory.Printer),
        new VendorEntry("1.3.6.1.4.1.10642", "Zebra Technologies", DeviceVendor.Generic, DeviceCategory.Printer),
        new VendorEntry("1.3.6.1.4.1.368", "Axis Communications", DeviceVendor.Generic, DeviceCategory.IpCamera),
        new VendorEntry("1.3.6.1.4.1.39165", "Hikvision", DeviceVendor.Generic, DeviceCategory.IpCamera),
        new VendorEntry("1.3.6.1.4.1.8691", "Moxa", DeviceVendor.Generic, DeviceCategory.Switch),
        new VendorEntry("1.3.6.1.4.1.248", "Hirschmann (Belden)", DeviceVendor.Generic, DeviceCategory.Switch),
        new VendorEntry("1.3.6.1.4.1.4346", "Phoenix Contact", DeviceVendor.Generic, DeviceCategory.Switch),
        new VendorEntry("1.3.6.1.4.1.4329", "Siemens", DeviceVendor.Generic, DeviceCategory.Switch),
        new VendorEntry("1.3.6.1.4.1.10297", "Advantech", DeviceVendor.Generic, DeviceCategory.Switch),
        new VendorEntry("1.3.6.1.4.1.332", "Digi International", DeviceVendor.Generic, DeviceCategory.Unknown),
        new VendorEntry("1.3.6.1.4.1.13732", "iDirect", DeviceVendor.Generic, DeviceCategory.Modem),
        new VendorEntry("1.3.6.1.4.1.18468", "Hughes Network Systems", DeviceVendor.Generic, DeviceCategory.Modem),
        new VendorEntry("1.3.6.1.4.1.7352", "Gilat Satellite Networks", DeviceVendor.Generic, DeviceCategory.Modem),
        new VendorEntry("1.3.6.1.4.1.6247", "Comtech EF Data", DeviceVendor.Generic, DeviceCategory.Modem),
        new VendorEntry("1.3.6.1.4.1.42397", "Grandstream Networks", DeviceVendor.Generic, DeviceCategory.VoiceGateway),
    };
}
