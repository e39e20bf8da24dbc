using NetMon.Core.Common;

namespace NetMon.Services.Terminal;

/// <summary>A registered device resolved for an SSH terminal request.</summary>
public sealed record SshTerminalDevice(int DeviceId, string DeviceName, SshTerminalOffer Offer);
