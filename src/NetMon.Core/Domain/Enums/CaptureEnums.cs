namespace NetMon.Core.Domain.Enums;

/// <summary>On-disk capture format.</summary>
public enum CaptureFileFormat
{
    /// <summary>
    /// PcapNg is zero and therefore the default format.
    /// </summary>
    PcapNg,
    Pcap
}

/// <summary>Engine used to produce the capture file.</summary>
public enum CaptureEngine
{
    /// <summary>
    /// Dumpcap is zero and therefore the default engine.
    /// </summary>
    Dumpcap,
    Tshark
}

public enum CaptureStatus
{
    /// <summary>Row exists but process not started yet.</summary>
    Pending,
    /// <summary>
    /// Completed means the capture ended on its own, as opposed to Stopped by an operator or
    /// Failed.
    /// </summary>
    Running,
    Completed,
    /// <summary>Operator-initiated stop.</summary>
    Stopped,
    /// <summary>Process ended with error or was killed unexpectedly.</summary>
    Failed,
    /// <summary>File removed from disk, row retained for audit/history.</summary>
    Purged,

    /// <summary>Loaded from a capture file rather than captured by NetMon.</summary>
    Imported
}

public enum CaptureToolingState
{
    /// <summary>
    /// Ready is zero, so an unset value reads as ready; Unknown is last.
    /// </summary>
    Ready,
    /// <summary>Wireshark / TShark not installed or not on PATH.</summary>
    WiresharkMissing,
    /// <summary>Npcap / libpcap driver not installed (required for live capture).</summary>
    CaptureDriverMissing,
    /// <summary>Service lacks permission to start the capture process.</summary>
    PermissionDenied,
    Unknown
}

public enum CaptureTrigger
{
    /// <summary>
    /// Records what started the capture.
    /// </summary>
    Manual,
    Alert,
    Scheduled,
    Api
}
