namespace NetMon.Core.Domain.Enums;

/// <summary>Operational state of a port, per IF-MIB ifOperStatus.</summary>
public enum InterfaceOperStatus
{
    /// <summary>
    /// Numbering starts at zero with Unknown and does not match the IF-MIB codes, where up is 1; a
    /// raw value must be mapped, not cast.
    /// </summary>
    Unknown,
    Up,
    Down,
    Testing,
    NotApplicable,
    Dormant,
    NotPresent,
    LowerLayerDown
}

/// <summary>Administrative state of a port, per IF-MIB ifAdminStatus.</summary>
public enum InterfaceAdminStatus
{
    /// <summary>
    /// Up is 1 here and in IF-MIB, but Unknown is zero here and not an IF-MIB value, so map raw
    /// values rather than cast them.
    /// </summary>
    Unknown,
    Up,
    Down,
    Testing
}

/// <summary>The most useful IANA ifType values, so a port is classified without an OID lookup on every render.</summary>
public enum InterfaceType
{
    /// <summary>
    /// Values are the IANA ifType numbers, so a polled ifType casts directly; members are not in
    /// numeric order, so never rely on declaration order.
    /// </summary>
    Other = 1,
    EthernetCsmacd = 6,
    Ppp = 23,
    SoftwareLoopback = 24,
    Slip = 28,
    Atm = 37,
    PropVirtual = 53,
    Ieee8023adLag = 161,
    L2Vlan = 135,
    L3Ipvlan = 136,
    Tunnel = 131,
    /// <summary>WiFi radio interface.</summary>
    Ieee80211 = 71,
    /// <summary>Bridge / MikroTik bridge.</summary>
    Bridge = 209,
    Vdsl = 97
}

/// <summary>Duplex mode of an Ethernet port.</summary>
public enum DuplexMode
{
    /// <summary>
    /// Auto is a configured setting, not a negotiated result.
    /// </summary>
    Unknown,
    Half,
    Full,
    Auto
}

/// <summary>Power-over-Ethernet port status, per POWER-ETHERNET-MIB.</summary>
public enum PoeStatus
{
    /// <summary>
    /// Unknown is zero and does not follow the MIB numbering, so map raw values.
    /// </summary>
    Unknown,
    Disabled,
    Searching,
    DeliveringPower,
    Fault,
    Test,
    OtherFault
}
