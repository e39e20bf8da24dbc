using System.Text;
using System.Threading.Channels;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;

namespace NetMon.Services.Terminal;

/// <summary>
/// One open interactive shell.
///
/// The service owns it once authorised: it outlives the page that opened it and is closed
/// when its limits are reached or the page stops taking its output.
/// </summary>
public sealed class SshTerminalSession
{
    /// <summary>
    /// What reaches an output sink in one call. Chunked so the browser applies text as it
    /// arrives rather than receiving a whole screen in one frame, and small enough that a
    /// dropped call costs little.
    /// </summary>
    public const int MaxBatch = 16 * 1024;

    /// <summary>The most a single keystroke call may carry.</summary>
    public const int MaxInput = 64 * 1024;

    /// <summary>
    /// Owned by this session and disposed only in CloseAsync.
    /// </summary>
    private readonly ISshTerminal _terminal;
    private readonly IClock _clock;
    private readonly Func<SshTerminalSession, string, Task> _onClosed;

    /// <summary>
    /// 0 while open, 1 once CloseAsync has started; the Interlocked exchange lets only the first
    /// caller run the close steps.
    /// </summary>
    private int _closing;
    /// <summary>
    /// Stored as ticks so it can be read and written atomically from the output loop, Send and the
    /// watchdog.
    /// </summary>
    private long _lastActivityTicks;
    /// <summary>
    /// The single reader is InputLoopAsync, which keeps keystrokes in the order Send queued them.
    /// </summary>
    private readonly Channel<string> _input = Channel.CreateUnbounded<string>(
        new UnboundedChannelOptions { SingleReader = true });

    private readonly Task _inputLoop;

    public Guid Id { get; } = Guid.NewGuid();
    public SshTerminalActor Actor { get; }
    public int DeviceId { get; }
    public string DeviceName { get; }

    /// <summary>The address actually connected to, and the port it answered on.</summary>
    public string Host { get; }
    public int Port { get; }
    public string Username { get; }
    public SshTerminalLogin Login { get; }

    public TimeSpan IdleTimeout { get; }
    public TimeSpan MaxDuration { get; }
    public DateTime OpenedUtc { get; }
    public DateTime LastActivityUtc => new(Interlocked.Read(ref _lastActivityTicks), DateTimeKind.Utc);

    public string ServerVersion => _terminal.ServerVersion;
    public string HostKeyAlgorithm => _terminal.HostKeyAlgorithm;
    public string HostKeyFingerprint => _terminal.HostKeyFingerprint;

    public bool IsClosed => Volatile.Read(ref _closing) != 0;
    public string? CloseReason { get; private set; }

    public event Action<string>? Closed;

    internal SshTerminalSession(
        ISshTerminal terminal,
        SshTerminalActor actor,
        int deviceId,
        string deviceName,
        string host,
        int port,
        string username,
        SshTerminalLogin login,
        TimeSpan idleTimeout,
        TimeSpan maxDuration,
        IClock clock,
        Func<SshTerminalSession, string, Task> onClosed)
    {
        _terminal = terminal;
        _clock = clock;
        _onClosed = onClosed;

        Actor = actor;
        DeviceId = deviceId;
        DeviceName = deviceName;
        Host = host;
        Port = port;
        Username = username;
        Login = login;
        IdleTimeout = idleTimeout;
        MaxDuration = maxDuration;

        OpenedUtc = clock.UtcNow;
        Touch();

        // Started in the constructor so input queued before RunAsync is called is still written.
        _inputLoop = Task.Run(InputLoopAsync);
    }

    /// <summary>
    /// Sends everything the device has produced to <paramref name="sink"/>, in order, until the
    /// shell closes, the sink fails or <paramref name="ct"/> is cancelled.
    /// </summary>
    public async Task RunAsync(Func<string, Task> sink, CancellationToken ct = default)
    {
        // Linked to ct so the finally block can stop the watchdog without cancelling the caller's
        // token.
        using var limits = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var watchdog = WatchLimitsAsync(limits.Token);

        try
        {
            var reader = _terminal.Output;
            var batch = new StringBuilder();

            // Everything already produced is coalesced into one call; a verbose command is
            // thousands of characters in a few hundred channel reads.
            while (await reader.WaitToReadAsync(ct))
            {
                // Stops pulling once the batch reaches MaxBatch; a single chunk can push it past,
                // which Split below then divides.
                while (batch.Length < MaxBatch && reader.TryRead(out var chunk))
                    batch.Append(chunk);

                if (batch.Length > 0)
                {
                    var text = batch.ToString();
                    batch.Clear();
                    // Output from the device counts as activity, so a long-running command keeps
                    // the session from idling out.
                    Touch();

                    foreach (var part in Split(text, MaxBatch))
                    {
                        try { await sink(part); }
                        catch (Exception) when (!IsClosed && !ct.IsCancellationRequested)
                        {
                            // The browser is gone or stopped taking text; a shell it can no
                            // longer see is closed rather than kept open.
                            await CloseAsync("The browser stopped responding.");
                            return;
                        }
                    }
                }
            }

            // The output channel completed without error, which is taken to mean the device ended
            // the shell.
            await CloseAsync("The device closed the session.");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            await CloseAsync("The page was closed.");
        }
        catch (Exception) when (IsClosed)
        {
            // CloseAsync ran first and recorded the reason; nothing more to say.
        }
        catch (Exception)
        {
            await CloseAsync("The connection to the device was lost.");
        }
        finally
        {
            // Stops the watchdog and waits for it, so no limit check runs after RunAsync returns.
            await limits.CancelAsync();
            await watchdog;
        }
    }

    /// <summary>Sends keystrokes, paste or control characters to the device.</summary>
    public void Send(string input)
    {
        // Input that is empty, null, closed-over or longer than MaxInput is dropped silently
        // rather than rejected.
        if (IsClosed || string.IsNullOrEmpty(input) || input.Length > MaxInput) return;

        Touch();

        // Unbounded and queued rather than awaited on the caller's circuit: a slow device or an
        // idle one would otherwise hold the caller for as long as it waits.
        _input.Writer.TryWrite(input);
    }

    public void Resize(TerminalSize size)
    {
        if (IsClosed) return;
        _terminal.Resize(size.Clamp());
    }

    /// <summary>
    /// Whether the shell has been alive too long, or nobody has typed or received anything for
    /// too long. Pure, so the outcome is testable without a connection.
    /// </summary>
    public string? CheckLimits(DateTime nowUtc)
    {
        // Checked first, so a session that is both too old and idle reports the duration limit.
        if (nowUtc - OpenedUtc >= MaxDuration)
            return $"The session reached its limit of {Describe(MaxDuration)}.";

        if (nowUtc - LastActivityUtc >= IdleTimeout)
            return $"Nothing was typed or received for {Describe(IdleTimeout)}.";

        return null;
    }

    public async Task CloseAsync(string reason)
    {
        // Returns at once on every call after the first; those callers do not wait for the first
        // close to finish.
        if (Interlocked.Exchange(ref _closing, 1) != 0) return;

        CloseReason = reason;
        // Completing the writer ends InputLoopAsync once it has written whatever was already
        // queued.
        _input.Writer.TryComplete();

        try { await _terminal.DisposeAsync(); }
        catch (Exception) { /* the transport may already be gone; that is what closing means */ }

        // Gives pending input up to 2 seconds to drain, then carries on regardless.
        await Task.WhenAny(_inputLoop, Task.Delay(TimeSpan.FromSeconds(2)));

        // Runs before the Closed event so the slot is freed and the close audited before listeners
        // react.
        await _onClosed(this, reason);
        Closed?.Invoke(reason);
    }

    private async Task InputLoopAsync()
    {
        try
        {
            await foreach (var chunk in _input.Reader.ReadAllAsync())
                await _terminal.WriteAsync(chunk);
        }
        catch (Exception) when (IsClosed) { }
        catch (Exception) { _ = CloseAsync("The connection to the device was lost."); }
    }

    private async Task WatchLimitsAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Limits are checked every 15 seconds, so a session can outlive its limit by up to
                // that much.
                await Task.Delay(TimeSpan.FromSeconds(15), ct);

                if (CheckLimits(_clock.UtcNow) is { } reason)
                {
                    await CloseAsync(reason);
                    return;
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private void Touch() => Interlocked.Exchange(ref _lastActivityTicks, _clock.UtcNow.Ticks);

    internal static IEnumerable<string> Split(string text, int size)
    {
        for (var i = 0; i < text.Length;)
        {
            var length = Math.Min(size, text.Length - i);

            // A high surrogate at the end of a part would be split from its low surrogate; with
            // size 4 and the pair at index 3 and 4, the part shrinks to 3. The length > 1 test
            // keeps progress when size is 1.
            if (i + length < text.Length && length > 1 && char.IsHighSurrogate(text[i + length - 1]))
                length--; // never cut a character in half

            yield return text.Substring(i, length);
            i += length;
        }
    }

    /// <summary>
    /// Example: 480 minutes gives "8 hours"; 90 minutes gives "90 minutes" because it is not a
    /// whole hour.
    /// </summary>
    private static string Describe(TimeSpan span)
        => span.TotalHours >= 1 && span.Minutes == 0
            ? $"{(int)span.TotalHours} hour{((int)span.TotalHours == 1 ? string.Empty : "s")}"
            : $"{(int)span.TotalMinutes} minute{((int)span.TotalMinutes == 1 ? string.Empty : "s")}";
}
