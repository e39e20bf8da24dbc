using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Services.Terminal;

/// <summary>
/// Decides whether a person may open a terminal on a device, where it connects, and whether
/// NetMon's stored login may be used. Pure, so the popup and <see cref="SshTerminalService"/>
/// reach the same answer without opening a connection.
/// </summary>
public static class SshTerminalAccess
{
    /// <summary>The page's account field takes at most this many characters.</summary>
    private const int MaxUsernameLength = 64;

    // The states of an offer that cannot be opened; SshTerminalDevice.Ready is the one that can.
    private const string Denied = "Denied";
    private const string NoAddress = "NoAddress";
    private const string NoPort = "NoPort";

    /// <summary>
    /// Checked in this order: the role (ToolsRun, which the terminal page also requires, or super
    /// admin), then an address to dial, then the SSH port. The stored login is offered only to a
    /// role that may view credentials (CredentialView or super admin), and only when the device's
    /// CLI credential is an SSH one with an account in it; the same rule fills the account in.
    /// </summary>
    public static SshTerminalOffer For(Device device, DeviceCredential? credential, bool isSuperAdmin,
                                       IReadOnlySet<Permission> permissions)
    {
        if (!isSuperAdmin && !permissions.Contains(Permission.ToolsRun))
            return new SshTerminalOffer(Denied, "Your role does not allow running tools on devices, which a terminal needs.");

        // The same address SshTerminalService.OpenAsync dials.
        if (TunnelSession.DialHost(device.IpAddress ?? device.Hostname) is not { } host)
            return new SshTerminalOffer(NoAddress, "This device has no address NetMon can connect to.");

        if (device.SshPort is < 1 or > 65535)
            return new SshTerminalOffer(NoPort, $"This device's SSH port ({device.SshPort}) is not between 1 and 65535.");

        var stored = credential is { Type: CredentialType.SshPassword or CredentialType.SshPrivateKey }
                     && !string.IsNullOrWhiteSpace(credential.Username)
                     && (isSuperAdmin || permissions.Contains(Permission.CredentialView));

        return new SshTerminalOffer(SshTerminalDevice.Ready, null)
        {
            Target = (host, device.SshPort),
            MayUseStoredCredential = stored,
            StoredCredentialName = stored ? credential!.Name : null,
            SuggestedUsername = stored ? credential!.Username : null,
        };
    }

    /// <summary>
    /// A typed account: not blank, at most 64 characters, no control characters. The caller trims
    /// it first.
    /// </summary>
    public static bool IsAcceptableUsername(string? username)
        => !string.IsNullOrWhiteSpace(username)
           && username.Length <= MaxUsernameLength
           && !username.Any(char.IsControl);
}

/// <summary>
/// What <see cref="SshTerminalAccess.For"/> decided for one device and one person. Reason says why
/// a device cannot be opened; Target is where it would connect.
/// </summary>
public sealed record SshTerminalOffer(string State, string? Reason)
{
    public bool MayOpen => State == SshTerminalDevice.Ready;

    /// <summary>Set only when the device may be opened.</summary>
    public (string Host, int Port)? Target { get; init; }

    public bool MayUseStoredCredential { get; init; }

    /// <summary>The stored credential's name, set only when it may be used.</summary>
    public string? StoredCredentialName { get; init; }

    /// <summary>The stored credential's account, set only when it may be used.</summary>
    public string? SuggestedUsername { get; init; }
}
