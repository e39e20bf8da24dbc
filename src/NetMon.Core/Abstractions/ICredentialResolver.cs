using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.ValueObjects;

namespace NetMon.Core.Abstractions;

/// <summary>Maps device/credential entities to transport-ready settings, decrypting on demand.</summary>
public interface ICredentialResolver
{
    /// <summary>
    /// Builds one target; BuildSnmpCandidates returns every target to try, in order.
    /// </summary>
    SnmpTarget BuildSnmpTarget(Device device, DeviceCredential credential, int defaultTimeoutMs, int defaultRetries);

    /// <summary>
    /// All SNMP targets tried in order.
    /// </summary>
    IReadOnlyList<SnmpTarget> BuildSnmpCandidates(Device device, DeviceCredential credential, int defaultTimeoutMs, int defaultRetries);

    /// <summary>
    /// Decrypted usernames + secrets for one stored credential row, returned by value.
    /// </summary>
    DecryptedCredential Decrypt(DeviceCredential credential);

    /// <summary>Builds the SSH connection settings for a device.</summary>
    SshConnection BuildSshConnection(Device device, DeviceCredential credential, int timeoutMs);

    /// <summary>
    /// timeoutMs is in milliseconds, as in the SSH builder.
    /// </summary>
    RouterOsConnection BuildRouterOsConnection(Device device, DeviceCredential credential, int timeoutMs);
}
