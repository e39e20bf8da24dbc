using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Domain.ValueObjects;

/// <summary>
/// A capture-capable network interface as reported by the data source.
/// </summary>
/// <remarks>
/// The daemon returns a JSON array of these from
/// <c>GET /api/Capture/interfaces</c>. Each element is serialised with
/// Newtonsoft.Json, so the property names must match exactly what the
/// DLL's per-capture-instance <c>GET /api/Capture/interfaces</c>
/// endpoint serialises (Newtonsoft default: PascalCase).
/// </remarks>
public sealed record CaptureInterface
{
    /// <summary>
    /// The interface's Npcap device name, e.g.
    /// <c>\Device\NPF_{GUID-8-4-4-4-12}</c>. Pass this in
    /// <see cref="CaptureRequest.InterfaceId"/> (or the equivalent
    /// <c>interfaceid</c> query param on the trigger endpoints) when
    /// starting a capture.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// Short Windows FriendlyName for the adapter, e.g.
    /// <c>Ethernet</c>, <c>Wi-Fi</c>, <c>Local Area Connection</c>.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Optional human-readable description (vendor + driver-supplied
    /// device description). May be <c>null</c> on adapters where the
    /// driver doesn't supply one.
    /// </summary>
    public string? Description { get; init; }

    /// <summary>
    /// IP addresses currently bound to the interface. May be empty when
    /// the adapter is up but has no address assigned (typical right
    /// after a link event before DHCP completes).
    /// </summary>
    public IReadOnlyList<string> Addresses { get; init; } = Array.Empty<string>();

    /// <summary>True when the interface is the per-machine loopback adapter (<c>lo</c>).</summary>
    public bool IsLoopback { get; init; }

    /// <summary>True when the interface is currently up. False on link-down adapters and on those whose drivers haven't reported state.</summary>
    public bool IsUp { get; init; }

    /// <summary>
    /// Raw link-type hint reported by the data source.
    /// </summary>
    public string? LinkType { get; init; }

    /// <summary>
    /// Convenience display string that combines <see cref="Name"/> and
    /// <see cref="Description"/> for downstream UI pickers.
    /// </summary>
    public string DisplayName =>
        string.IsNullOrWhiteSpace(Description) ? Name : $"{Name} — {Description}";
}

/// <summary>
/// Request body for <c>POST /api/Capture/start</c> on the DLL's
/// per-capture-instance REST API. Mirrors the shape of the DLL's
/// <c>StartCaptureRequest</c> (see DLL <c>Api/CaptureApiModels.cs</c>);
/// keep these in lock-step for camelCase serialisation to round-trip.
/// </summary>
public sealed record CaptureRequest
{
    /// <summary>
    /// Required Npcap device GUID for the interface to capture on.
    /// Sourced from the daemon's <c>discovery/capture.interface</c>
    /// event or a prior <c>GET /api/Capture/interfaces</c> call.
    /// </summary>
    public required string InterfaceId { get; init; }

    /// <summary>Optional friendly name of the interface to capture on.</summary>
    public string? InterfaceName { get; init; }

    /// <summary>
    /// Optional friendly name the daemon stamps on the session. When
    /// <c>null</c>, the daemon derives one from the timestamp at start
    /// time (e.g. <c>autocap-2024-10-15-20-48</c>).
    /// </summary>
    public string? Name { get; init; }

    /// <summary>Free-text note attached to the session the daemon emits.</summary>
    public string? Description { get; init; }

    /// <summary>
    /// Optional pre-assigned instance id. The DLL chooses one if
    /// omitted; in the current design the daemon always supplies its
    /// own id to keep URLs stable across restarts.
    /// </summary>
    public int? InstanceId { get; init; }

    /// <summary>
    /// Optional back-pointer to a daemon device id. Used by the operator
    /// for traceability; the daemon supplies its device id when
    /// triggering an auto-capture from an incident.
    /// </summary>
    public int? DeviceId { get; init; }

    /// <summary>
    /// Wireshark-syntax pcap filter applied at the kernel level. Empty
    /// or <c>null</c> means capture every packet on the interface.
    /// </summary>
    public string? CaptureFilter { get; init; }

    /// <summary>Packet snapshot length in bytes.</summary>
    public int SnapshotLength { get; init; }

    /// <summary>
    /// When <c>true</c> (default), the adapter receives every packet on
    /// the segment, not just packets addressed to it. Set to
    /// <c>false</c> for targeted captures (e.g. host-specific traffic
    /// captures triggered by an incident on one host).
    /// </summary>
    public bool Promiscuous { get; init; } = true;

    /// <summary>Max capture duration in seconds. 0 = no limit.</summary>
    public int DurationLimitSeconds { get; init; }

    /// <summary>Max packet count. 0 = no limit.</summary>
    public int PacketLimit { get; init; }

    /// <summary>Max file size in KiB. 0 = no limit. When reached, the DLL rotates to a new file if ring-buffer mode is on, otherwise stops.</summary>
    public int FileSizeLimitKb { get; init; }

    /// <summary>
    /// Number of rotating pcap files to keep (ring-buffer mode). 0 =
    /// single file with no rotation. Set non-zero together with
    /// <see cref="FileSizeLimitKb"/> for unbounded capture windows.
    /// </summary>
    public int RingBufferFiles { get; init; }

    /// <summary>Output file format.</summary>
    public CaptureFileFormat Format { get; init; }

    /// <summary>
    /// Why this capture was started. Drives the daemon's dual-output
    /// support: human captures land in the operator's presigned-upload
    /// queue; alert captures emit a NATS event the SIEM consumes.
    /// </summary>
    public CaptureTrigger Trigger { get; init; }

    /// <summary>Original daemon incident id when <see cref="Trigger"/> is <see cref="CaptureTrigger.Alert"/>. Used by the daemon to correlate the resulting pcap with the SIEM ticket.</summary>
    public long? TriggerAlertId { get; init; }

    /// <summary>Optional username shown on <c>GET /capture/info</c> while the session is running.</summary>
    public string? StartedByUsername { get; init; }

    /// <summary>Optional user id for the same attribution purpose as <see cref="StartedByUsername"/>.</summary>
    public int? CreatedByUserId { get; init; }
}

/// <summary>
/// Live progress snapshot published by <c>ICaptureClient.GetCaptureProgressAsync</c>.
/// The <paramref name="Status"/> field is the user-friendly enum that
/// callers should branch on; the raw string surfaced by the DLL is
/// preserved in <see cref="Message"/> for diagnostic logging.
/// </summary>
public sealed record CaptureProgress(
    int CaptureId,
    CaptureStatus Status,
    long PacketCount,
    long DroppedCount,
    long FileSizeBytes,
    TimeSpan Elapsed,
    string? Message);
