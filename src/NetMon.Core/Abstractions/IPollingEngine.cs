using NetMon.Core.Domain.ValueObjects;

namespace NetMon.Core.Abstractions;

public interface IPollingEngine
{
    /// <summary>
    /// Runs the collector pipeline for a device right now, independent of the
    /// background schedule. <paramref name="fullInventory"/> also refreshes the interface table.
    /// </summary>
    Task<DeviceCollectionResult> PollNowAsync(int deviceId, bool fullInventory = false, CancellationToken ct = default);

    /// <summary>Re-reads device and interface settings.</summary>
    Task RefreshScheduleAsync(CancellationToken ct = default);

    /// <summary>
    /// Synchronous snapshot, with nothing to await.
    /// </summary>
    PollingEngineStatus GetStatus();
}
