using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.ValueObjects;

namespace NetMon.Core.Abstractions;

/// <summary>
/// Per-run input for one device collection; built fresh per run, with init-only properties so
/// collectors can read but not reassign them.
/// </summary>
public sealed class CollectorContext
{
    public required Device Device { get; init; }
    public required DeviceTemplate Template { get; init; }
    /// <summary>
    /// Null when the device has no SNMP target; SNMP collectors need it, other channels may leave
    /// it unset.
    /// </summary>
    public SnmpTarget? SnmpTarget { get; init; }
    /// <summary>
    /// CLI and API credentials are optional and independent; either may be null for a given device.
    /// </summary>
    public DecryptedCredential? CliCredential { get; init; }
    public DecryptedCredential? ApiCredential { get; init; }
    /// <summary>
    /// Separate from CollectTables: this flag asks for the interface inventory to be refreshed.
    /// </summary>
    public bool RefreshInterfaceInventory { get; init; }

    /// <summary>
    /// When <c>false</c>, SNMP collectors skip table walks listed in <c>template_tables_json</c>.
    /// Used for scheduled metric-only cycles; forced full collect runs set this to <c>true</c>.
    /// </summary>
    public bool CollectTables { get; init; }

    /// <summary>
    /// SNMP collector populates <see cref="SnmpInterfaces"/> via table walks; other channels may set this directly.
    /// </summary>
    public DeviceCollectionResult Result { get; init; } = null!;

    /// <summary>
    /// Defaults to CancellationToken.None when not set, so the run cannot be cancelled.
    /// </summary>
    public CancellationToken CancellationToken { get; init; }

    /// <summary>
    /// Administrator-defined OIDs to collect in addition to the template OIDs.
    /// String channel providers read these via SNMP GET and record them as metrics.
    /// </summary>
    public IReadOnlyList<CustomOid> CustomOids { get; init; } = Array.Empty<CustomOid>();

    /// <summary>
    /// Interfaces keyed by persisted DB id (<c>NetworkInterface.Id</c>), supplied by the
    /// scheduler before calling <see cref="IDeviceCollectionProvider.CollectAsync"/>. The
    /// SNMP collector walks the vendor inventory table, resolves each row to one of these
    /// rows (preferring <c>NetworkInterface.Identifier</c> match, falling back to
    /// <c>InterfaceName</c> match), and seeds <c>ExternalId</c> from the persisted row id
    /// instead of reusing <c>ifIndex</c> — so re-discovery after an <c>ifIndex</c>
    /// renumbering matches the existing rows rather than creating duplicates.
    ///
    /// Always populated by the scheduler's pre-pass (even for non-SNMP providers).
    /// Empty when the device has no persisted interfaces yet (first discovery).
    /// </summary>
    public IReadOnlyDictionary<int, NetworkInterface> KnownInterfaces { get; init; }
        = new Dictionary<int, NetworkInterface>();
}
