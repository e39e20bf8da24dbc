using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Domain.Entities;

/// <summary>One capture session against a network interface: the reusable definition of WHAT to capture (engine,
/// interface, BPF filter, file-rotation limits) plus its working state (status, resulting capture file, auto-analysis output).</summary>
public class PacketCapture : EntityBase, IAuditableEntity
{
    /// <summary>
    /// Display name only.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }

    /// <summary>The MonitoringInstance this capture definition is pinned to.</summary>
    public int? InstanceId { get; set; }
    /// <summary>
    /// Optional navigation; null when the capture isn't pinned to an instance.
    /// </summary>
    public MonitoringInstance? Instance { get; set; }

    /// <summary>Optional device this capture's findings relate to.</summary>
    public int? DeviceId { get; set; }
    /// <summary>
    /// Optional navigation, used for context only.
    /// </summary>
    public Device? Device { get; set; }

    /// <summary>The local NIC name/GUID handed to the capture engine's interface flag (&quot;eth0&quot;, a device GUID on Windows).</summary>
    public string InterfaceId { get; set; } = string.Empty;

    /// <summary>User-facing interface label (e.g. "[1] Ethernet0 (eth0)") captured at session
    /// creation. <see cref="InterfaceId"/> stays the literal NIC handle.</summary>
    public string? InterfaceName { get; set; }

    /// <summary>Promiscuous mode on (default) - seeing traffic the host isn't itself the endpoint of.</summary>
    public bool Promiscuous { get; set; } = true;

    /// <summary>BPF filter expression, verbatim. Empty = capture everything on the chosen interface.</summary>
    public string? CaptureFilter { get; set; }

    /// <summary>Optional display filter (Wireshark display-filter syntax) - applied when reading back/analyzing the capture rather
    /// than at capture time.</summary>
    public string? DisplayFilter { get; set; }

    /// <summary>Bytes to capture per packet (snaplen); 0 means "entire packet".</summary>
    public int SnapshotLength { get; set; }

    /// <summary>Resolve IP/port to DNS names in analysis output.</summary>
    public bool ResolveNames { get; set; }

    /// <summary>Stop capturing after this many seconds regardless of <see cref="PacketLimit"/>.</summary>
    public int DurationLimitSeconds { get; set; }

    /// <summary>Stop capturing after this many packets regardless of duration, 0 = no packet-count limit.</summary>
    public int PacketLimit { get; set; }

    /// <summary>Rotate to a new capture file once the current one reaches this size in KB.</summary>
    public int FileSizeLimitKb { get; set; }

    /// <summary>Keep at most this many rotated capture files before overwriting the oldest (ring buffer).
    /// 0 = unlimited rotation.</summary>
    public int RingBufferFiles { get; set; }

    /// <summary>Which engine this capture runs under.</summary>
    public CaptureEngine Engine { get; set; }

    /// <summary>
    /// File format of the capture output, chosen from the CaptureFileFormat values for this Engine.
    /// </summary>
    public CaptureFileFormat Format { get; set; }

    /// <summary>How this capture started - a manual request vs. an alert rule firing.</summary>
    public CaptureTrigger Trigger { get; set; }

    /// <summary>
    /// Starts out Pending. IsActive covers Pending and Running, and HasFile is false in both
    /// Pending and Purged.
    /// </summary>
    public CaptureStatus Status { get; set; } = CaptureStatus.Pending;

    /// <summary>
    /// Set when capture begins. Duration is null until this is set, then keeps growing off UtcNow
    /// until StoppedUtc is set.
    /// </summary>
    public DateTime? StartedUtc { get; set; }
    public DateTime? StoppedUtc { get; set; }

    /// <summary>OS process id of the capture child this session spawned while <see cref="Status"/> is <see cref="CaptureStatus.Running"/>.
    /// null = not running/never started.</summary>
    public int? ProcessId { get; set; }

    /// <summary>Absolute path to the capture file this session produced. Null while <see cref="Status"/> is
    /// Pending/Running - set once capture stops; stays set after <see cref="CaptureStatus.Purged"/> (a record that a file existed at all matters more
    /// for an audit trail than whether the bytes are still on disk).</summary>
    public string? FilePath { get; set; }
    /// <summary>
    /// Totals from the finished capture; they stay 0 while the capture is Pending.
    /// </summary>
    public long FileSizeBytes { get; set; }
    public long PacketCount { get; set; }

    /// <summary>Packets dropped by the OS/driver before they could be captured (kernel buffer overflow on a busy link).</summary>
    public long DroppedCount { get; set; }

    /// <summary>
    /// Text of the last failure; null when the capture ran without one.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>The literal command line this session ran (engine binary + flags + interface + filter + <see cref="FilePath"/>), so a run can be
    /// reproduced exactly.</summary>
    public string? CommandLine { get; set; }

    /// <summary>The capture engine's version string - null if the version probe itself failed (never fatal; the capture still ran either way).</summary>
    public string? EngineVersion { get; set; }

    // ================================================================================================================
    // RESULT ARTIFACTS - the analysis output, stored alongside the capture file.
    // ================================================================================================================

    /// <summary>Per-host/transport/protocol rollup off the capture, as opaque JSON.</summary>
    public string? AnalysisJson { get; set; }
    /// <summary>
    /// Null until analysis has run; AnalysisJson is set at the same time.
    /// </summary>
    public DateTime? AnalyzedUtc { get; set; }

    /// <summary>The alert (if any) that triggered this capture. No real FK - alerts are purged on a different schedule than capture rows.</summary>
    public long? TriggerAlertId { get; set; }
    /// <summary>
    /// Pinned captures are marked to keep; this class only stores the flag.
    /// </summary>
    public bool IsPinned { get; set; }

    /// <summary>
    /// Audit ids, which may become dangling once a user is deleted; StartedByUsername is what keeps
    /// the name.
    /// </summary>
    public int? CreatedByUserId { get; set; }
    public int? UpdatedByUserId { get; set; }

    /// <summary>Login username captured at session START - survives User deletion so a later "who ran this capture" audit makes sense.
    /// Null on rows that predate this column.</summary>
    public string? StartedByUsername { get; set; }

    /// <summary>
    /// True for Pending as well as Running, so a queued session already counts as active.
    /// </summary>
    public bool IsActive => Status is CaptureStatus.Pending or CaptureStatus.Running;
    /// <summary>
    /// Requires a path and excludes Purged, because a purged capture keeps FilePath as its audit
    /// record while the file itself is gone.
    /// </summary>
    public bool HasFile => !string.IsNullOrWhiteSpace(FilePath) && Status != CaptureStatus.Purged && Status != CaptureStatus.Pending;
    /// <summary>
    /// Elapsed time measured against the current clock while StoppedUtc is still null, so reading
    /// it twice on a running capture gives different values.
    /// </summary>
    public TimeSpan? Duration => StartedUtc is not null ? (StoppedUtc ?? DateTime.UtcNow) - StartedUtc.Value : null;
}
