/*
 * Publish/subscribe contract for INetMonEvent types.
 */
namespace NetMon.Core.Abstractions;

public interface IEventBus
{
    void Publish<TEvent>(TEvent evt) where TEvent : INetMonEvent;

    /// <summary>Subscribes to events of a type.</summary>
    IDisposable Subscribe<TEvent>(Action<TEvent> handler) where TEvent : INetMonEvent;
    /// <summary>
    /// Asynchronous counterpart of the handler overload above; it also returns an IDisposable for
    /// the subscription.
    /// </summary>
    IDisposable Subscribe<TEvent>(Func<TEvent, Task> handler) where TEvent : INetMonEvent;
}
