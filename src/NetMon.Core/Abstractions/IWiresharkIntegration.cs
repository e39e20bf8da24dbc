using NetMon.Core.Common;
using NetMon.Core.Domain.ValueObjects;

namespace NetMon.Core.Abstractions;

/// <summary>
/// The GUI-facing Wireshark integration API: detection, update checks, launching
/// Wireshark on a capture file and listing capture interfaces behind a single seam.
/// </summary>
public interface IWiresharkIntegration
{
    /// <summary>Current cached installation (does no I/O). Null until first resolution.</summary>
    WiresharkInstallation? Current { get; }

    /// <summary>
    /// Passing force re-detects even when an installation is already cached in Current.
    /// </summary>
    Task<WiresharkInstallation> DetectAsync(bool force = false, CancellationToken ct = default);

    /// <summary>Compares the installed version against the latest known release.</summary>
    Task<WiresharkUpdateInfo> CheckForUpdateAsync(CancellationToken ct = default);

    /// <summary>Launches an external Wireshark instance on a capture file, optionally
    /// pre-filtered.</summary>
    Task<Result> OpenInWiresharkAsync(string capturePath, string? displayFilter = null, CancellationToken ct = default);

    /// <summary>Starts installing or updating Wireshark.</summary>
    Task<Result<string>> StartUpdateAsync(CancellationToken ct = default);

    /// <summary>
    /// Lists available capture interfaces.
    /// </summary>
    Task<IReadOnlyList<CaptureInterface>> ListInterfacesAsync(CancellationToken ct = default);
}
