namespace NetMon.Core.Abstractions;

/// <summary>Marker for events carried by the event bus.</summary>
public interface INetMonEvent
{
    /// <summary>
    /// Held in UTC, so compare it only with other UTC values.
    /// </summary>
    DateTime OccurredUtc { get; }
}
