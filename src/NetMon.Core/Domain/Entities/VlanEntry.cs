namespace NetMon.Core.Domain.Entities;

/// <summary>One 802.1Q VLAN a device reports, via Q-BRIDGE-MIB's dot1qVlanStaticTable walk.</summary>
public class VlanEntry
{
    /// <summary>
    /// A long key, matching the other inventory tables.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Owning device; VlanId is unique only within a single device.
    /// </summary>
    public int DeviceId { get; set; }
    public Device Device { get; set; } = null!;

    /// <summary>The 12-bit 802.1Q VLAN ID itself (dot1qVlanIndex, RFC 4363).</summary>
    public int VlanId { get; set; }

    /// <summary>dot1qVlanStaticName - a device's own optionally-set human name for this VLAN, left null when the
    /// device reports none (rather than defaulting to the numeric ID).</summary>
    public string? Name { get; set; }

    /// <summary>dot1qVlanStaticRowStatus (RFC 4363) - 1=active, 2=notInService, 3=notReady, 4=createAndGo, 5=createAndWait, 6=destroy.</summary>
    public int Status { get; set; } = 1;

    /// <summary>Port numbers off dot1qVlanStaticTable's own dot1qVlanStaticEgressPorts column (ports statically configured to transmit
    /// this VLAN's traffic).</summary>
    public string? TaggedPorts { get; set; }

    /// <summary>dot1qVlanStaticUntaggedPorts (RFC 4363) - same port-number form as <see cref="TaggedPorts"/> - ports that strip the
    /// VLAN tag when forwarding (a typical access port).</summary>
    public string? UntaggedPorts { get; set; }

    /// <summary>
    /// Refreshed on every poll that still reports this VLAN.
    /// </summary>
    public System.DateTime LastSeenUtc { get; set; } = System.DateTime.UtcNow;

    /// <summary>False once a device stops reporting this VLAN, rather than the row disappearing outright.</summary>
    public bool IsActive { get; set; } = true;
}
