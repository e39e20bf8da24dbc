using NetMon.Core.Common;

namespace NetMon.Services.Terminal;

/// <summary>A registered device resolved for an SSH terminal request.</summary>
public sealed record SshTerminalDevice(int DeviceId, string DeviceName, SshTerminalOffer Offer)
{
    /// <summary>The <see cref="SshTerminalOffer.State"/> of a device that may be opened now.</summary>
    public const string Ready = "Ready";
}
