namespace NetMon.Core.Abstractions;

/// <summary>
/// A signed-in RouterOS API session (the sentence protocol on TCP 8728, 8729 with TLS). Errors the
/// router answers with (<c>!trap</c>, <c>!fatal</c>) surface as <see cref="RouterOsException"/>.
/// </summary>
public interface IRouterOsClient : IAsyncDisposable
{
    /// <summary>
    /// Runs <c>{path}/print</c> and returns its data sentences. <paramref name="proplist"/> is a
    /// comma-separated list of the properties to return; null returns them all.
    /// </summary>
    Task<IReadOnlyList<RouterOsSentence>> PrintAsync(string path, string? proplist = null, CancellationToken ct = default);

    /// <summary>
    /// Streams torch samples for an interface until the duration ends or, with a duration of
    /// zero, until <paramref name="ct"/> is cancelled.
    /// </summary>
    IAsyncEnumerable<TorchEntry> TorchAsync(TorchOptions options, CancellationToken ct = default);
}
