using Microsoft.Extensions.Logging;
using NetMon.Core.Abstractions;

namespace NetMon.Infrastructure;

/// <summary>
/// In-process publish/subscribe, safe to use from any thread. An event reaches every handler
/// subscribed to its type or to a type it derives from or implements, in subscription order.
/// Synchronous handlers run on the publishing thread before <see cref="Publish{TEvent}"/> returns;
/// asynchronous handlers are started there and not awaited. A handler that throws (or whose task
/// faults) is logged and the remaining handlers still run.
/// </summary>
public sealed class EventBus(ILogger<EventBus> logger) : IEventBus
{
    private readonly Lock _gate = new();

    /// <summary>Replaced, never changed in place, so Publish can read it without the lock.</summary>
    private Subscription[] _subscriptions = [];

    public void Publish<TEvent>(TEvent evt) where TEvent : INetMonEvent
    {
        ArgumentNullException.ThrowIfNull(evt);
        var eventType = evt.GetType();

        foreach (var subscription in Volatile.Read(ref _subscriptions))
        {
            if (!subscription.EventType.IsAssignableFrom(eventType))
            {
                continue;
            }

            try
            {
                var task = subscription.Handler(evt);
                if (!task.IsCompletedSuccessfully)
                {
                    _ = ObserveAsync(task, eventType);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "An event handler for {EventType} failed.", eventType.Name);
            }
        }
    }

    public IDisposable Subscribe<TEvent>(Action<TEvent> handler) where TEvent : INetMonEvent
    {
        ArgumentNullException.ThrowIfNull(handler);
        return Add(typeof(TEvent), evt =>
        {
            handler((TEvent)evt);
            return Task.CompletedTask;
        });
    }

    public IDisposable Subscribe<TEvent>(Func<TEvent, Task> handler) where TEvent : INetMonEvent
    {
        ArgumentNullException.ThrowIfNull(handler);
        return Add(typeof(TEvent), evt => handler((TEvent)evt));
    }

    private Subscription Add(Type eventType, Func<object, Task> handler)
    {
        var subscription = new Subscription(this, eventType, handler);
        lock (_gate)
        {
            _subscriptions = [.. _subscriptions, subscription];
        }

        return subscription;
    }

    private void Remove(Subscription subscription)
    {
        lock (_gate)
        {
            _subscriptions = _subscriptions.Where(s => !ReferenceEquals(s, subscription)).ToArray();
        }
    }

    private async Task ObserveAsync(Task task, Type eventType)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "An asynchronous event handler for {EventType} failed.", eventType.Name);
        }
    }

    private sealed class Subscription(EventBus bus, Type eventType, Func<object, Task> handler) : IDisposable
    {
        public Type EventType { get; } = eventType;

        public Func<object, Task> Handler { get; } = handler;

        public void Dispose() => bus.Remove(this);
    }
}
