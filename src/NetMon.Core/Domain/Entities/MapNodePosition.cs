namespace NetMon.Core.Domain.Entities;

/// <summary>Where a device sits on a named topology map layout; keyed by (Layout, DeviceId).</summary>
public class MapNodePosition
{
    public string Layout { get; set; } = "main";
    public int DeviceId { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public bool IsPinned { get; set; }
}
