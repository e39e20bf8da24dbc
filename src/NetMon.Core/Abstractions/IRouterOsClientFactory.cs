/*
 * Contract for opening RouterOS client sessions, either from a device plus its decrypted
 * credential or from a ready connection.
 */
using NetMon.Core.Domain.Entities;

namespace NetMon.Core.Abstractions;

/// <summary>Opens <see cref="IRouterOsClient"/> sessions.</summary>
public interface IRouterOsClientFactory
{
    Task<IRouterOsClient> ConnectAsync(Device device, DecryptedCredential credential, CancellationToken ct = default);
    Task<IRouterOsClient> ConnectAsync(RouterOsConnection connection, CancellationToken ct = default);
}
