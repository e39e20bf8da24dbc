/*
 * Links one device to an upstream device it depends on, optionally through an interface id; rows
 * can be flagged auto-discovered or disabled, and start enabled.
 */
namespace NetMon.Core.Domain.Entities;

/// <summary>A device that depends on another (upstream) device.</summary>
public class DeviceDependency : EntityBase
{
    public int DeviceId { get; set; }
    public Device? Device { get; set; }

    public int DependsOnDeviceId { get; set; }
    public Device? DependsOnDevice { get; set; }

    public int? ViaInterfaceId { get; set; }
    public bool IsAutoDiscovered { get; set; }
    public string? Notes { get; set; }
    public bool IsEnabled { get; set; } = true;
}
