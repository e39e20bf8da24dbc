namespace NetMon.Web.Components.Shared;

/// <summary>
/// A transient success / error / info message shown in a corner of the screen — what "the button worked" or
/// "that screenshot didn't download" should look like instead of making the operator go find a line of text
/// that fills in next to the button. One instance per circuit (the UI is Blazor Server), registered scoped.
/// </summary>
public sealed record ToastMessage(Guid Id, string Message, string Level, DateTime RaisedUtc);

/// <summary>
/// All list and timer changes happen under _gate. Changed is always raised after the lock is
/// released, so handlers never run while holding it.
/// </summary>
public sealed class ToastService : IDisposable
{
    public const string LevelInfo = "info";
    public const string LevelSuccess = "success";
    public const string LevelWarning = "warning";
    public const string LevelDanger = "danger";

    /// Long enough to read; short enough that a corner doesn't fill with stale news.
    public static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(5);

    private readonly object _gate = new();
    private readonly List<ToastMessage> _messages = new();
    private readonly Dictionary<Guid, Timer> _timers = new();
    private bool _disposed;

    /// Raised whenever the message list changes; the auto-dismiss raises it from a timer thread.
    public event Action? Changed;

    public IReadOnlyList<ToastMessage> Messages
    {
        // Callers get a copy, so they can enumerate it while a timer thread removes entries.
        get { lock (_gate) { return _messages.ToArray(); } }
    }

    /// Queue a message. Safe to call from any thread: the auto-dismiss fires on a timer thread, never the
    /// circuit's synchronisation context.
    public void Show(string message, string level = LevelInfo)
    {
        // Null, empty or whitespace-only messages are dropped without raising Changed.
        if (string.IsNullOrWhiteSpace(message)) return;

        var toast = new ToastMessage(Guid.NewGuid(), message.Trim(), Normalise(level), DateTime.UtcNow);
        lock (_gate)
        {
            // After Dispose, Show does nothing, so no timer is ever created for a disposed
            // service.
            if (_disposed) return;
            _messages.Add(toast);
            // This is a one-shot timer: it is due after Lifetime and its period is infinite. It is
            // keyed by toast id so Dismiss and Clear can cancel it.
            _timers[toast.Id] = new Timer(RemoveExpired, toast.Id, Lifetime, Timeout.InfiniteTimeSpan);
        }

        Changed?.Invoke();
    }

    public void Success(string message) => Show(message, LevelSuccess);
    public void Warning(string message) => Show(message, LevelWarning);
    public void Error(string message) => Show(message, LevelDanger);

    public void Dismiss(Guid id)
    {
        // Changed is raised only if something was actually removed, so dismissing an
        // already-expired id causes no re-render.
        if (Remove(id))
            Changed?.Invoke();
    }

    public void Clear()
    {
        bool raise;
        lock (_gate)
        {
            // This is decided before clearing, so clearing an empty list stays silent.
            raise = _messages.Count > 0;
            _messages.Clear();
            foreach (var timer in _timers.Values) timer.Dispose();
            _timers.Clear();
        }

        if (raise)
            Changed?.Invoke();
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // A second Dispose returns here and does nothing.
            if (_disposed) return;
            _disposed = true;
            _messages.Clear();
            foreach (var timer in _timers.Values) timer.Dispose();
            _timers.Clear();
        }

        // Drop every subscriber so nothing pins a dead circuit the next time something calls Show.
        Changed = null;
    }

    private void RemoveExpired(object? state)
    {
        // The timer's state is the toast id. If the toast was already dismissed, Remove returns
        // false and nothing is raised.
        if (state is Guid id && Remove(id))
            Changed?.Invoke();
    }

    private bool Remove(Guid id)
    {
        lock (_gate)
        {
            if (_timers.Remove(id, out var t))
                t.Dispose();
            return _messages.RemoveAll(m => m.Id == id) > 0;
        }
    }

    /// <summary>
    /// Matching is trimmed and case-insensitive, and "error" is an alias for danger. For example, "
    /// Error " gives "danger", while null or any unknown level gives "info".
    /// </summary>
    private static string Normalise(string? level) => level?.Trim().ToLowerInvariant() switch
    {
        LevelSuccess => LevelSuccess,
        LevelWarning => LevelWarning,
        LevelDanger => LevelDanger,
        "error" => LevelDanger,
        _ => LevelInfo,
    };
}
