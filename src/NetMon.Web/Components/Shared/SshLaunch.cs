using System.Globalization;
using System.Net;
using System.Net.Sockets;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Components.Shared;

/// <summary>
/// One device's SSH session as the operator's own client takes it: the address, the port, the
/// account when NetMon may name it, and the ssh:// link and command lines built from them.
/// </summary>
public sealed record SshTarget(string Host, int Port, string? Username)
{
    private bool IsIpv6 => Host.Contains(':');

    private string UserAt => string.IsNullOrEmpty(Username) ? Host : Username + "@" + Host;

    private string PortText => Port.ToString(CultureInfo.InvariantCulture);

    /// <summary>ssh://[user@]host:port, with an IPv6 address in brackets.</summary>
    public string Url =>
        "ssh://" + (string.IsNullOrEmpty(Username) ? "" : Uri.EscapeDataString(Username) + "@")
        + (IsIpv6 ? "[" + Host + "]" : Host) + ":" + PortText;

    public string OpenSshCommand => $"ssh -p {PortText} {UserAt}";

    public string PuttyCommand => $"putty -ssh -P {PortText} {UserAt}";
}

/// <summary>
/// Builds the <see cref="SshTarget"/> for a device. Everything it puts in a command line is checked
/// first, because the operator pastes that line into a shell.
/// </summary>
public static class SshLaunch
{
    /// <summary>
    /// The device's address (its IP address, else its host name) and SSH port, and the CLI
    /// credential's username when the operator may see credentials, the credential is an SSH one
    /// and the username is set. Null when the address is missing or not a plain IP address or host
    /// name, or the port is outside 1-65535.
    /// </summary>
    public static SshTarget? For(Device device, DeviceCredential? credential, bool maySeeCredentials)
    {
        var host = !string.IsNullOrWhiteSpace(device.IpAddress) ? device.IpAddress.Trim() : device.Hostname?.Trim();
        if (string.IsNullOrEmpty(host) || !IsSafeHost(host) || device.SshPort is < 1 or > 65535)
        {
            return null;
        }

        string? username = null;
        if (maySeeCredentials && credential != null && IsSshCredential(credential)
            && !string.IsNullOrWhiteSpace(credential.Username) && IsSafeUsername(credential.Username.Trim()))
        {
            username = credential.Username.Trim();
        }

        return new SshTarget(host, device.SshPort, username);
    }

    public static bool IsSshCredential(DeviceCredential credential) =>
        credential.Type is CredentialType.SshPassword or CredentialType.SshPrivateKey;

    private static bool IsSafeHost(string host)
    {
        if (IPAddress.TryParse(host, out var address))
        {
            return address.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6
                && !host.Contains('%');
        }

        return host.Length <= 253 && !host.StartsWith('-')
            && host.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-');
    }

    private static bool IsSafeUsername(string username) =>
        username.Length <= 64 && !username.StartsWith('-')
        && username.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '-');
}
