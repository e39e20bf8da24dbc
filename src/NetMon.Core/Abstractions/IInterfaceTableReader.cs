using NetMon.Core.Domain.ValueObjects;

namespace NetMon.Core.Abstractions;

/// <summary>
/// Reads the interface table from a device.
/// </summary>
public interface IInterfaceTableReader
{
    /// <summary>
    /// fullInventory carries the same meaning as in IPollingEngine.PollNowAsync.
    /// </summary>
    Task<IReadOnlyList<InterfaceSnapshot>> ReadAsync(SnmpTarget target, bool preferHighCapacity,
        bool fullInventory, CancellationToken ct);
}
