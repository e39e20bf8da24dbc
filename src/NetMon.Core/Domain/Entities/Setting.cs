namespace NetMon.Core.Domain.Entities;

/// <summary>
/// One row of the settings table, keyed by its dot-separated name ("Polling.DefaultIntervalSeconds").
/// Secret values are stored protected.
/// </summary>
public class Setting
{
    public string Key { get; set; } = string.Empty;
    public string? Value { get; set; }
    public string Category { get; set; } = string.Empty;
    public string? Description { get; set; }

    /// <summary>"string", "int", "bool" and the like; the Settings page picks its editor by it.</summary>
    public string DataType { get; set; } = "string";

    public bool IsSecret { get; set; }
    public bool RequiresRestart { get; set; }
}
