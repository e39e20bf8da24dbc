using System.Diagnostics;
using System.Globalization;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using NetMon.Core.Abstractions;

namespace NetMon.Infrastructure.RouterOs;

/// <summary>
/// One signed-in RouterOS API session, for one caller at a time. Every command carries a tag and
/// its replies are matched by it, so replies left over from a command whose caller gave up (a
/// cancelled print) are skipped by the next one. <see cref="RouterOsConnection.TimeoutMs"/> bounds
/// the connect, the TLS handshake and each wait for a reply sentence; a wait that runs out leaves
/// the session unusable, and the timeout surfaces as <see cref="TimeoutException"/>, never as a
/// cancellation.
/// </summary>
public sealed class RouterOsClient : IRouterOsClient
{
    private readonly Stream _stream;
    private readonly RouterOsWireReader _reader;
    private readonly TimeSpan _timeout;

    /// <summary>The read in progress; a wait that is cancelled leaves it running for the next wait.</summary>
    private Task<Reply>? _pendingRead;

    private int _lastTag;
    private bool _broken;

    private RouterOsClient(Stream stream, TimeSpan timeout)
    {
        _stream = stream;
        _reader = new RouterOsWireReader(stream);
        _timeout = timeout;
    }

    /// <summary>
    /// Connects, wraps the stream in TLS when asked (an untrusted certificate is accepted when
    /// <see cref="RouterOsConnection.AllowUntrustedCertificate"/> is set) and signs in. A refused
    /// sign-in throws <see cref="RouterOsException"/>.
    /// </summary>
    public static async Task<RouterOsClient> ConnectAsync(RouterOsConnection connection, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        var timeout = TimeSpan.FromMilliseconds(connection.TimeoutMs > 0 ? connection.TimeoutMs : 5000);

        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        Stream? stream = null;
        try
        {
            using (var limit = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                limit.CancelAfter(timeout);
                try
                {
                    await socket.ConnectAsync(connection.Host, connection.Port, limit.Token).ConfigureAwait(false);
                    stream = new NetworkStream(socket, ownsSocket: true);
                    if (connection.UseTls)
                    {
                        var tls = new SslStream(stream, leaveInnerStreamOpen: false,
                            (_, _, _, errors) => errors == SslPolicyErrors.None || connection.AllowUntrustedCertificate);
                        stream = tls;
                        await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = connection.Host }, limit.Token)
                            .ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    throw new TimeoutException(
                        $"The RouterOS API at {connection.Host}:{connection.Port} did not answer within {timeout.TotalMilliseconds} ms.");
                }
            }

            var client = new RouterOsClient(stream, timeout);
            await client.LoginAsync(connection.Username, connection.Password, ct).ConfigureAwait(false);
            return client;
        }
        catch
        {
            if (stream is not null) await stream.DisposeAsync().ConfigureAwait(false);
            socket.Dispose();
            throw;
        }
    }

    public async Task<IReadOnlyList<RouterOsSentence>> PrintAsync(string path, string? proplist = null, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var command = "/" + path.Trim().Trim('/') + "/print";
        List<string> words = proplist is null ? [command] : [command, "=.proplist=" + proplist];
        var (rows, _) = await RunAsync(words, ct).ConfigureAwait(false);
        return rows;
    }

    /// <summary>
    /// Runs <c>/tool/torch</c>. Each grouping option asks the router to split rows by that column
    /// (its "any" value: <c>0.0.0.0/0</c> and <c>::/0</c> for addresses); a filter names the one
    /// value to keep and implies its grouping. Rows are yielded as the router sends them. When the
    /// enumeration ends early (cancellation, or the caller stopping), <c>/cancel</c> is sent with
    /// the run's tag and its remaining replies are read off, so the session stays usable.
    /// </summary>
    public async IAsyncEnumerable<TorchEntry> TorchAsync(TorchOptions options, [EnumeratorCancellation] CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.Interface);

        var tag = NextTag();
        await WriteAsync([.. TorchWords(options), ".tag=" + tag], ct).ConfigureAwait(false);

        // With a duration the router ends the run itself; without one only the caller does, so
        // there is no limit on the wait for the next row.
        var limit = options.DurationSeconds > 0 ? TimeSpan.FromSeconds(options.DurationSeconds) + _timeout : Timeout.InfiniteTimeSpan;
        var clock = Stopwatch.StartNew();
        var finished = false;
        RouterOsSentence? trap = null;
        try
        {
            while (true)
            {
                var wait = limit == Timeout.InfiniteTimeSpan ? limit : TimeSpan.FromTicks(Math.Max(0, (limit - clock.Elapsed).Ticks));
                var sentence = await ReadReplyAsync(tag, wait, ct).ConfigureAwait(false);
                if (sentence.IsDone)
                {
                    finished = true;
                    if (trap is not null) throw ToException(trap);
                    yield break;
                }
                if (sentence.IsError)
                {
                    trap ??= sentence;
                }
                else if (sentence.IsData)
                {
                    yield return ToTorchEntry(sentence);
                }
            }
        }
        finally
        {
            if (!finished && !_broken)
            {
                await CancelAsync(tag).ConfigureAwait(false);
            }
        }
    }

    public ValueTask DisposeAsync()
    {
        _broken = true;
        return _stream.DisposeAsync();
    }

    /// <summary>
    /// The sign-in of RouterOS 6.43 and later: name and password in the clear. An older router
    /// answers it with a challenge (<c>=ret=</c>), and the second <c>/login</c> then carries
    /// "00" and the MD5 of a zero byte, the password and the challenge.
    /// </summary>
    private async Task LoginAsync(string username, string password, CancellationToken ct)
    {
        var (_, done) = await RunAsync(["/login", "=name=" + username, "=password=" + password], ct).ConfigureAwait(false);
        if (done["ret"] is not { Length: > 0 } challenge)
        {
            return;
        }

        var input = new List<byte> { 0 };
        input.AddRange(Encoding.UTF8.GetBytes(password));
        input.AddRange(Convert.FromHexString(challenge));
        var response = "00" + Convert.ToHexStringLower(MD5.HashData(input.ToArray()));
        await RunAsync(["/login", "=name=" + username, "=response=" + response], ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends one command and collects its data rows up to <c>!done</c>. A <c>!trap</c> is kept
    /// until <c>!done</c> (which the router still sends) and then thrown, the first one winning.
    /// </summary>
    private async Task<(List<RouterOsSentence> Rows, RouterOsSentence Done)> RunAsync(List<string> words, CancellationToken ct)
    {
        var tag = NextTag();
        words.Add(".tag=" + tag);
        await WriteAsync(words, ct).ConfigureAwait(false);

        var rows = new List<RouterOsSentence>();
        RouterOsSentence? trap = null;
        while (true)
        {
            var sentence = await ReadReplyAsync(tag, _timeout, ct).ConfigureAwait(false);
            if (sentence.IsDone)
            {
                return trap is null ? (rows, sentence) : throw ToException(trap);
            }
            if (sentence.IsError)
            {
                trap ??= sentence;
            }
            else if (sentence.IsData)
            {
                rows.Add(sentence);
            }
            // Anything else (RouterOS 7's "!empty") carries nothing.
        }
    }

    /// <summary>
    /// Stops a running command and reads until both it and the <c>/cancel</c> have answered
    /// <c>!done</c> (the command's "interrupted" trap is dropped). Runs while an exception may
    /// already be on its way, so a failure here only leaves the session unusable.
    /// </summary>
    private async Task CancelAsync(string tag)
    {
        var cancelTag = NextTag();
        try
        {
            using var limit = new CancellationTokenSource(_timeout);
            await WriteAsync(["/cancel", "=tag=" + tag, ".tag=" + cancelTag], limit.Token).ConfigureAwait(false);
            bool commandDone = false, cancelDone = false;
            while (!commandDone || !cancelDone)
            {
                var reply = await NextReplyAsync(_timeout, CancellationToken.None).ConfigureAwait(false);
                if (!reply.Sentence.IsDone) continue;
                commandDone |= reply.Tag == tag;
                cancelDone |= reply.Tag == cancelTag;
            }
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or RouterOsException or ObjectDisposedException)
        {
            _broken = true;
        }
    }

    private string NextTag() => (++_lastTag).ToString(CultureInfo.InvariantCulture);

    private async Task WriteAsync(IEnumerable<string> words, CancellationToken ct)
    {
        ThrowIfBroken();
        await _stream.WriteAsync(RouterOsWire.EncodeSentence(words), ct).ConfigureAwait(false);
        await _stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>The next reply to <paramref name="tag"/>; replies to other (abandoned) commands are skipped.</summary>
    private async Task<RouterOsSentence> ReadReplyAsync(string tag, TimeSpan timeout, CancellationToken ct)
    {
        while (true)
        {
            var reply = await NextReplyAsync(timeout, ct).ConfigureAwait(false);
            if (reply.Tag == tag) return reply.Sentence;
        }
    }

    /// <summary>
    /// Waits for the next sentence. <c>!fatal</c> (the router closing the session) throws
    /// <see cref="RouterOsException"/>; a timeout or a broken stream leaves the session unusable.
    /// </summary>
    private async Task<Reply> NextReplyAsync(TimeSpan timeout, CancellationToken ct)
    {
        ThrowIfBroken();
        _pendingRead ??= ReadReplyCoreAsync();
        Reply reply;
        try
        {
            reply = await _pendingRead.WaitAsync(timeout, ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            _broken = true;
            throw new TimeoutException($"The router sent no RouterOS API reply within {timeout.TotalMilliseconds} ms.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _broken = true;
            throw;
        }

        _pendingRead = null;
        if (reply.Sentence.Reply == "!fatal")
        {
            _broken = true;
            throw ToException(reply.Sentence);
        }
        return reply;
    }

    private async Task<Reply> ReadReplyCoreAsync()
    {
        var words = await _reader.ReadSentenceAsync().ConfigureAwait(false);
        if (words.Count == 0)
        {
            throw new IOException("The RouterOS API sent an empty sentence.");
        }

        var sentence = new RouterOsSentence { Reply = words[0] };
        string? tag = null;
        foreach (var word in words.Skip(1))
        {
            if (word.StartsWith('='))
            {
                var split = word.IndexOf('=', 1);
                if (split < 0) sentence.Set(word[1..], string.Empty);
                else sentence.Set(word[1..split], word[(split + 1)..]);
            }
            else if (word.StartsWith(".tag=", StringComparison.Ordinal))
            {
                tag = word[5..];
            }
            else if (sentence.Reply == "!fatal")
            {
                // !fatal gives its reason as a bare word.
                sentence.Set("message", word);
            }
        }
        return new Reply(sentence, tag);
    }

    private void ThrowIfBroken()
    {
        if (_broken) throw new IOException("The RouterOS API session is closed or no longer usable.");
    }

    private static RouterOsException ToException(RouterOsSentence sentence) =>
        new(sentence.Message ?? $"The router answered {sentence.Reply}.", sentence["category"]);

    private static List<string> TorchWords(TorchOptions options)
    {
        var words = new List<string> { "/tool/torch", "=interface=" + options.Interface };

        void Add(string name, string? value)
        {
            if (value is not null) words.Add($"={name}={value}");
        }

        AddAddress("src-address", options.SourceAddressFilter, options.BySourceAddress);
        AddAddress("dst-address", options.DestinationAddressFilter, options.ByDestinationAddress);
        Add("ip-protocol", options.ProtocolFilter ?? (options.ByIpProtocol ? "any" : null));
        Add("port", options.PortFilter?.ToString(CultureInfo.InvariantCulture) ?? (options.ByPort ? "any" : null));
        Add("mac-protocol", options.ByMacProtocol ? "any" : null);
        Add("vlan-id", options.ByVlan ? "any" : null);
        Add("dscp", options.ByDscp ? "any" : null);
        if (options.DurationSeconds > 0)
        {
            Add("duration", options.DurationSeconds.ToString(CultureInfo.InvariantCulture) + "s");
        }
        return words;

        // IPv4 and IPv6 are separate torch parameters (src-address, src-address6).
        void AddAddress(string name, string? filter, bool group)
        {
            if (filter is not null)
            {
                Add(filter.Contains(':') ? name + "6" : name, filter);
            }
            else if (group)
            {
                Add(name, "0.0.0.0/0");
                Add(name + "6", "::/0");
            }
        }
    }

    /// <summary>
    /// Torch sends its rates as <c>tx</c>, <c>rx</c>, <c>tx-packets</c> and <c>rx-packets</c>; the
    /// longer <c>*-bits-per-second</c> spellings are read when those are missing. A port may come
    /// with its service name ("443 (https)"): only the number is kept.
    /// </summary>
    private static TorchEntry ToTorchEntry(RouterOsSentence row) => new(
        row["src-address"] ?? row["src-address6"] ?? string.Empty,
        row["dst-address"] ?? row["dst-address6"] ?? string.Empty,
        row["ip-protocol"] ?? string.Empty,
        Port(row["src-port"]),
        Port(row["dst-port"]),
        row["mac-protocol"] ?? string.Empty,
        Number(row["tx"] ?? row["tx-bits-per-second"]),
        Number(row["rx"] ?? row["rx-bits-per-second"]),
        Number(row["tx-packets"] ?? row["tx-packets-per-second"]),
        Number(row["rx-packets"] ?? row["rx-packets-per-second"]),
        row["dscp"],
        row["vlan-id"] ?? row["vlan"]);

    private static long Number(string? text) =>
        long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;

    private static int? Port(string? text)
    {
        var digits = text?.TakeWhile(char.IsAsciiDigit).ToArray();
        return digits is { Length: > 0 } && int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var port) ? port : null;
    }

    private sealed record Reply(RouterOsSentence Sentence, string? Tag);
}
