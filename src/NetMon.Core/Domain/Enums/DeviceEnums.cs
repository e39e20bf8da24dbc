namespace NetMon.Core.Domain.Enums;

/// <summary>Operational state of a device - overlaid on top of what is actually running.</summary>
public enum DeviceStatus
{
    /// <summary>
    /// Unknown is zero, so a new device starts as Unknown until its first poll.
    /// </summary>
    Unknown,
    Up,
    /// <summary>Up, but a tracked value is past its warning threshold.</summary>
    Warning,
    Critical,
    Down,
    Maintenance,
    /// <summary>Present but excluded from polling and alerting.</summary>
    Disabled,
    /// <summary>Down because a device it depends on is down, so alerting is suppressed.</summary>
    DependencyDown,

    /// <summary>Alternating between up and down too quickly to report a stable state.</summary>
    Flapping
}

/// <summary>Manufacturer, with subtypes folded into the parent vendor.</summary>
public enum DeviceVendor
{
    /// <summary>
    /// Unknown is zero, the default for a device whose vendor is not yet identified.
    /// </summary>
    Unknown,
    Cisco,
    MikroTik,
    Juniper,
    Hpe,
    Aruba,
    Huawei,
    Dell,
    Ubiquiti,
    Fortinet,
    Netgear,
    TpLink,
    Extreme,
    Zyxel,
    Brocade,
    Alcatel,
    Linux,
    Windows,
    VMware,
    PaloAlto,
    Arista,
    CheckPoint,
    SonicWall,
    F5,
    H3c,
    Synology,
    Qnap,
    NetApp,
    Apc,
    Eaton,
    Lenovo,
    Meraki,
    /// <summary>
    /// Fixed at 99 so vendors added later in the 33 to 98 range never collide with it.
    /// </summary>
    Generic = 99
}

/// <summary>What kind of hardware a device is, used to pick the device icon and default metric set.</summary>
public enum DeviceCategory
{
    /// <summary>
    /// Unknown is zero, so an unclassified device gets this by default.
    /// </summary>
    Unknown,
    Router,
    Switch,
    L3Switch,
    Firewall,
    WirelessController,
    AccessPoint,
    Server,
    Ups,
    Printer,
    IpCamera,
    LoadBalancer,
    Modem,
    Storage,
    Hypervisor,
    Pdu,
    EnvironmentSensor,
    VoiceGateway,
    /// <summary>
    /// Fixed at 99, leaving room for new categories below it without renumbering.
    /// </summary>
    Other = 99
}

/// <summary>Origin of a device record.</summary>
public enum DeviceSource
{
    /// <summary>Added by an operator.</summary>
    Manual,
    /// <summary>Created by the discovery engine.</summary>
    Discovery,
    /// <summary>Created by a bulk import.</summary>
    Import,
    /// <summary>Created through the REST API.</summary>
    Api
}

/// <summary>How a device is monitored, so we never run the full set of probes against something that cannot answer them.</summary>
public enum DeviceMonitoringMode
{
    /// <summary>ICMP + SNMP + syslog trap reception.</summary>
    Full,
    /// <summary>ICMP only, e.g. a camera or a printer with no SNMP.</summary>
    PingOnly,
    /// <summary>SNMP only, e.g. a PDU that drops ping.</summary>
    SnmpOnly,
    /// <summary>Inventory only; never polled.</summary>
    InventoryOnly
}

/// <summary>How the identity of a device was established during discovery.</summary>
public enum DeviceIdentitySource
{
    /// <summary>
    /// None is zero, meaning discovery has not established an identity.
    /// </summary>
    None,
    Snmp,
    Ssh,
    PortFingerprint,
    ReverseDns
}
