using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace NetMon.Infrastructure.Listeners;

/// <summary>The socket side the UDP listeners share.</summary>
internal static class UdpListening
{
    /// <summary>
    /// Binds <c>BindAddress</c> (default all IPv4 addresses; an IPv6 address binds dual-mode) and
    /// the port under <paramref name="portKey"/>. Null, after logging why, when the port is 0 or
    /// cannot be bound (in use, or below 1024 without the privilege).
    /// </summary>
    public static UdpClient? Bind(IConfigurationSection section, string portKey, int defaultPort, string name, ILogger logger)
    {
        var port = section.GetValue(portKey, defaultPort);
        if (port <= 0)
        {
            return null;
        }
        var address = IPAddress.Parse(section["BindAddress"] is { Length: > 0 } text ? text : "0.0.0.0");
        try
        {
            var udp = new UdpClient(address.AddressFamily);
            if (address.AddressFamily == AddressFamily.InterNetworkV6) udp.Client.DualMode = true;
            udp.Client.Bind(new IPEndPoint(address, port));
            logger.LogInformation("The {Listener} listener receives on UDP {Address}:{Port}.", name, address, port);
            return udp;
        }
        catch (SocketException ex)
        {
            logger.LogError(ex, "The {Listener} listener cannot bind UDP {Address}:{Port}; it stays off.", name, address, port);
            return null;
        }
    }

    /// <summary>Hands each datagram to <paramref name="received"/> until the token is cancelled.</summary>
    public static async Task ReceiveAsync(UdpClient udp, Action<UdpReceiveResult> received, string name, ILogger logger,
        CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                received(await udp.ReceiveAsync(ct));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException ex)
            {
                // An ICMP error for an earlier datagram can surface here; the socket stays usable.
                logger.LogDebug(ex, "The {Listener} listener's receive failed.", name);
            }
        }
    }

    /// <summary>The sender's address, IPv4-mapped IPv6 addresses as plain IPv4.</summary>
    public static string SourceIp(UdpReceiveResult result)
    {
        var address = result.RemoteEndPoint.Address;
        return (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString();
    }
}
