using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

/// <summary>
/// SSH-read device identification — the fallback/complement to SNMP. Connects via
/// SSH (<see cref="NetMon.Core.Abstractions.ISshCommandRunner"/>) using the device's SSH
/// credential, runs a vendor-neutral identification command sequence, and parses hostname /
/// model / version / serial / MAC / vendor / category out of a banner plus command output —
/// covering hosts that are SSH-reachable but not SNMP-reachable (e.g. MikroTik in bridge mode). Host keys are auto-trusted for this by design
/// (see <see cref="NetMon.Core.Abstractions.ISshCommandRunner"/>).
/// </summary>
public interface ISshIdentityProbe
{
    /// <summary>Identifies a device by connecting via its own management IP and SSH settings.</summary>
    Task<SshIdentity> IdentifyAsync(Device device, DeviceCredential credential, CancellationToken ct = default);

    /// <summary>Identifies a device from an already-assembled connection target, for callers
    /// that don't have a full <see cref="Device"/> record (e.g. ad-hoc/diagnostic probing).</summary>
    Task<SshIdentity> IdentifyAsync(SshConnection connection, CancellationToken ct = default);
}
