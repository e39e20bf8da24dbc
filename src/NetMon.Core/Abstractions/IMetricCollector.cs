namespace NetMon.Core.Abstractions;

/// <summary>
/// Extracts a slice of telemetry from a device and emits MetricSamples into a CollectorContext.
/// </summary>
public interface IMetricCollector
{
    string Name { get; }
    int Order { get; }

    /// <summary>
    /// Gate checked per context. CollectAsync takes no CancellationToken of its own.
    /// </summary>
    bool AppliesTo(CollectorContext context);
    Task CollectAsync(CollectorContext context);
}
