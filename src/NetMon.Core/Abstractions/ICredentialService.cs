/*
 * Contract for managing stored device credentials: read them, create, update or delete them by id,
 * and test one against a host address.
 */
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;

namespace NetMon.Core.Abstractions;

public interface ICredentialService
{
    /// <summary>
    /// includeDisabled defaults to true, so a call with no arguments also returns disabled
    /// credentials.
    /// </summary>
    Task<IReadOnlyList<DeviceCredential>> ListAsync(bool includeDisabled = true, CancellationToken ct = default);
    Task<DeviceCredential?> GetAsync(int credentialId, CancellationToken ct = default);

    Task<Result<DeviceCredential>> CreateAsync(CredentialInput input, CancellationToken ct = default);
    /// <summary>
    /// Update takes the same CredentialInput as create, with the target id passed separately.
    /// </summary>
    Task<Result<DeviceCredential>> UpdateAsync(int credentialId, CredentialInput input, CancellationToken ct = default);
    Task<Result> DeleteAsync(int credentialId, CancellationToken ct = default);

    /// <summary>Probes a single credential against a host using its declared protocol.</summary>
    Task<Result<string>> TestAsync(int credentialId, string ipAddress, CancellationToken ct = default);
}
