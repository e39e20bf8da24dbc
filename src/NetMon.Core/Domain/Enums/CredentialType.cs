namespace NetMon.Core.Domain.Enums;

/// <summary>Kind of secret a stored credential holds.</summary>
public enum CredentialType
{
    /// <summary>
    /// SNMP v1 and v2c share one type because both use a community string.
    /// </summary>
    SnmpV1V2c,
    SnmpV3,
    SshPassword,
    SshPrivateKey,
    RouterOsApi,
    Telnet,
    HttpBasic,
    ApiToken
}
