namespace NetMon.Core.Domain.Entities;

/// <summary>One observed IP->MAC binding off a Device's neighbor table - what its own ARP cache last said an IP address resolves to.</summary>
public class ArpEntry
{
    /// <summary>
    /// A long key, because ARP tables churn.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// The device whose ARP cache reported this binding; the same IP can appear under several
    /// devices.
    /// </summary>
    public int DeviceId { get; set; }
    public Device Device { get; set; } = null!;

    /// <summary>The ipNetToMediaIfIndex the device reported this binding under (the ifIndex of the layer-3 interface the neighbor was reached through) -
    /// <c>null</c> for a source with none.</summary>
    public int? IfIndex { get; set; }

    /// <summary>The matching <c>NetworkInterface.Id</c>, resolved separately from <see cref="IfIndex"/> - <c>null</c> until resolved or when the
    /// reported IfIndex doesn't match any interface row.</summary>
    public int? InterfaceId { get; set; }

    /// <summary>
    /// The neighbour's IP address as text; the same IP can map to different MACs over time, and
    /// each shows up as its own row.
    /// </summary>
    public string IpAddress { get; set; } = string.Empty;

    /// <summary>The remote neighbour's MAC address.</summary>
    public string MacAddress { get; set; } = string.Empty;

    /// <summary>ipNetToMediaType: 1 = other, 2 = invalid, 3 = dynamic (learned), 4 = static (operator-configured) - passed through as-is.</summary>
    public int EntryType { get; set; }

    /// <summary>OUI-derived vendor name (e.g. "Cisco Systems").</summary>
    public string? Vendor { get; set; }

    /// <summary>
    /// Set once, when the binding is first seen.
    /// </summary>
    public System.DateTime FirstSeenUtc { get; set; } = System.DateTime.UtcNow;

    /// <summary>Refreshed every poll cycle an entry still appears in the device's reported table.</summary>
    public System.DateTime LastSeenUtc { get; set; } = System.DateTime.UtcNow;

    /// <summary>True while the owning device's last successful poll still reported this entry - kept rather than deleted so history survives.</summary>
    public bool IsActive { get; set; } = true;
}
