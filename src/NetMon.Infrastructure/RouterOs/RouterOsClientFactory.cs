using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;

namespace NetMon.Infrastructure.RouterOs;

/// <summary>Opens <see cref="RouterOsClient"/> sessions; holds no state.</summary>
public sealed class RouterOsClientFactory : IRouterOsClientFactory
{
    /// <summary>
    /// Host, port and TLS follow the same rules as
    /// <see cref="Security.CredentialResolver.BuildRouterOsConnection"/> (which starts from the
    /// stored, still protected credential row): the device's IP address or else its hostname;
    /// <see cref="Device.ApiPort"/> as stored, or 8728 / 8729 with TLS when none is stored; TLS
    /// from <see cref="Device.UseApiTls"/>. The timeout is <see cref="RouterOsConnection"/>'s default.
    /// </summary>
    public Task<IRouterOsClient> ConnectAsync(Device device, DecryptedCredential credential, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(credential);
        var host = string.IsNullOrWhiteSpace(device.IpAddress) ? device.Hostname?.Trim() ?? string.Empty : device.IpAddress.Trim();
        var port = device.ApiPort > 0 ? device.ApiPort : device.UseApiTls ? 8729 : 8728;
        return ConnectAsync(
            new RouterOsConnection(host, port, credential.Username ?? string.Empty, credential.Password ?? string.Empty, UseTls: device.UseApiTls),
            ct);
    }

    public async Task<IRouterOsClient> ConnectAsync(RouterOsConnection connection, CancellationToken ct = default) =>
        await RouterOsClient.ConnectAsync(connection, ct).ConfigureAwait(false);
}
