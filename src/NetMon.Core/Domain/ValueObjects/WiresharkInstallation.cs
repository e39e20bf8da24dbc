using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Domain.ValueObjects;

/// <summary>
/// What NetMon learned about any Wireshark already present on the machine during the scan
/// phase of setup. Produced by <c>IWiresharkManager.DetectExistingInstallationAsync</c> and
/// consumed both by the first-run wizard (to decide whether to enter adoption mode) and by
/// the runtime state machine (to decide whether capture is possible).
/// </summary>
public sealed record WiresharkInstallation
{
    /// <summary>False when none of the tools could be located.</summary>
    public bool IsInstalled { get; init; }

    /// <summary>Wireshark version string, e.g. "4.6.3". Null when not installed.</summary>
    public string? Version { get; init; }

    /// <summary>Root Wireshark install directory (useful display only).</summary>
    public string? InstallDirectory { get; init; }

    /// <summary>Absolute paths to each executable when found; null if missing.</summary>
    public string? WiresharkPath { get; init; }
    /// <summary>
    /// A whitespace-only path counts as missing: TsharkPath gates CanAnalyze and DumpcapPath gates
    /// CanCapture.
    /// </summary>
    public string? TsharkPath { get; init; }
    public string? DumpcapPath { get; init; }
    public string? CapinfosPath { get; init; }
    public string? EditcapPath { get; init; }

    /// <summary>True when the Wireshark Npcap driver reports a running capture engine.</summary>
    public bool CaptureDriverInstalled { get; init; }

    /// <summary>The bundled driver name, e.g. "npcap" or "npf".</summary>
    public string? CaptureDriverName { get; init; }

    /// <summary>The bundled driver version, e.g. "1.87".</summary>
    public string? CaptureDriverVersion { get; init; }

    /// <summary>
    /// Stays Unknown unless set. CanCapture and CanAnalyze never read it, so it can disagree with
    /// them.
    /// </summary>
    public CaptureToolingState State { get; init; } = CaptureToolingState.Unknown;

    /// <summary>Human-readable one-liner for the UI ("Wireshark 4.6.3 is installed and ready").</summary>
    public string? StatusMessage { get; init; }

    /// <summary>
    /// Defaults to the moment this instance is created; a copy made with a with-expression keeps
    /// the original time rather than taking a new one.
    /// </summary>
    public DateTime DetectedUtc { get; init; } = DateTime.UtcNow;

    /// <summary>True only when dumpcap is reachable AND the driver reports installed.</summary>
    public bool CanCapture => IsInstalled && CaptureDriverInstalled && !string.IsNullOrWhiteSpace(DumpcapPath);

    /// <summary>True when at least tshark is usable for analysis (no live capture driver needed).</summary>
    public bool CanAnalyze => IsInstalled && !string.IsNullOrWhiteSpace(TsharkPath);

    /// <summary>
    /// Leaves every path null and CaptureDriverInstalled false, so CanCapture and CanAnalyze are
    /// both false; DetectedUtc still gets the current time.
    /// </summary>
    public static WiresharkInstallation NotFound(string message) => new()
    {
        IsInstalled = false,
        State = CaptureToolingState.WiresharkMissing,
        StatusMessage = message
    };
}

/// <summary>
/// What NetMon learned when it checked the pinned upstream release manifest for a
/// newer Wireshark. Produced by <c>IWiresharkUpdateService.CheckForUpdateAsync</c>.
/// </summary>
public sealed record WiresharkUpdateInfo
{
    /// <summary>True when <see cref="LatestVersion"/> is newer than the installed version.</summary>
    public bool UpdateAvailable { get; init; }

    /// <summary>The version currently installed/adopted, or null when Wireshark is missing.</summary>
    public string? InstalledVersion { get; init; }

    /// <summary>The latest pinned Wireshark release, e.g. "4.6.4".</summary>
    public string? LatestVersion { get; init; }

    /// <summary>Official download URL for <see cref="LatestVersion"/> on the user's architecture (when known).</summary>
    public string? DownloadUrl { get; init; }

    /// <summary>The upstream release notes page.</summary>
    public string? ReleaseNotesUrl { get; init; }

    /// <summary>Reason we could not reach the release API (offline, timeout, rate-limited); null on success.</summary>
    public string? Error { get; init; }

    /// <summary>
    /// Set at construction. UpdateAvailable is stored as given and is never recomputed here from
    /// the two version strings.
    /// </summary>
    public DateTime CheckedUtc { get; init; } = DateTime.UtcNow;
}
