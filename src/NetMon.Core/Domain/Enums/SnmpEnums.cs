namespace NetMon.Core.Domain.Enums;

public enum SnmpAuthProtocol
{
    /// <summary>
    /// None is zero, the default for a v3 user with no authentication.
    /// </summary>
    None,
    Md5,
    Sha1,
    Sha256,
    Sha384,
    Sha512,
    /// <summary>Pick the strongest protocol both sides negotiate.</summary>
    Auto
}

public enum SnmpDataType
{
    /// <summary>
    /// Describes the value type of a varbind; NoSuchObject, NoSuchInstance and EndOfMibView are
    /// exception markers, not data.
    /// </summary>
    Null,
    Integer,
    OctetString,
    ObjectIdentifier,
    IpAddress,
    Counter32,
    Gauge32,
    TimeTicks,
    Opaque,
    Counter64,
    NoSuchObject,
    NoSuchInstance,
    EndOfMibView
}

public enum SnmpPrivacyProtocol
{
    /// <summary>
    /// None is zero, the default for a user without privacy.
    /// </summary>
    None,
    Des,
    TripleDes,
    Aes128,
    Aes192,
    Aes256,
    Auto
}

/// <summary>How far a device's SNMP probe got. Drives what we may throw a wider credential set at.</summary>
public enum SnmpProbeOutcome
{
    /// <summary>
    /// NotTried is zero, so a device that has not been probed reads as not tried.
    /// </summary>
    NotTried,
    /// <summary>No credential could possibly work (no v1/v2c chain and no v3 entry).</summary>
    NoCredentials,
    /// <summary>Every credential that could apply was tried and the device did not answer.</summary>
    NoAnswer,
    /// <summary>At least one v3 user was matched by engine id and rejected the key.</summary>
    AuthenticationFailed,
    /// <summary>Something answered.</summary>
    Answered
}

public enum SnmpSecurityLevel
{
    /// <summary>
    /// Ordered weakest to strongest; AuthPriv needs both an auth and a privacy protocol.
    /// </summary>
    NoAuthNoPriv,
    AuthNoPriv,
    AuthPriv
}

/// <summary>User-selectable SNMP version. The numbers match the value SNMPv3 puts in its common header.</summary>
public enum SnmpVersion
{
    /// <summary>
    /// V1 is 0 and V2c is 1, so there is no 2; never assume consecutive values.
    /// </summary>
    V1 = 0,
    V2c = 1,
    V3 = 3
}
