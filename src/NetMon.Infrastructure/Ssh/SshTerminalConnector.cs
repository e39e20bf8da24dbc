using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading.Channels;
using NetMon.Core.Abstractions;
using Renci.SshNet;

namespace NetMon.Infrastructure.Ssh;

/// <summary>
/// Opens interactive shells over SSH.NET: a pty of the requested size ("xterm-256color", which is
/// what the browser's xterm.js emulates) and a shell on it. Every failure to get there comes out
/// as <see cref="SshTerminalConnectException"/> with a message fit for the person who asked.
/// </summary>
public sealed class SshTerminalConnector : ISshTerminalConnector
{
    public async Task<ISshTerminal> OpenAsync(SshConnection connection, TerminalSize size, CancellationToken ct = default)
    {
        var handshake = new SshHandshake();
        SshClient? client = null;
        try
        {
            client = SshClients.Create(connection, handshake);
            await SshClients.ConnectAsync(client, connection, ct);
            var stream = client.CreateShellStream("xterm-256color", (uint)size.Columns, (uint)size.Rows, 0, 0, 64 * 1024);
            return new SshTerminal(client, stream, handshake);
        }
        catch (Exception e)
        {
            if (client is not null) SshClients.Close(client);
            if (e is OperationCanceledException && ct.IsCancellationRequested) throw;
            throw new SshTerminalConnectException(e switch
            {
                AuthenticationException => $"{connection.Host}:{connection.Port} did not accept the username or password for '{connection.Username}'.",
                TimeoutException => $"{connection.Host}:{connection.Port} did not answer within {connection.TimeoutMs / 1000.0:0.#} seconds.",
                SocketException s => $"Could not reach {connection.Host}:{connection.Port}: {s.Message}",
                _ => $"Could not open a shell on {connection.Host}:{connection.Port}: {e.Message}",
            }, e);
        }
    }

    /// <summary>One open shell; owns its client and closes it on dispose.</summary>
    private sealed class SshTerminal : ISshTerminal
    {
        private readonly SshClient _client;
        private readonly ShellStream _stream;
        private readonly Channel<string> _output;
        private int _disposed;

        public SshTerminal(SshClient client, ShellStream stream, SshHandshake handshake)
        {
            _client = client;
            _stream = stream;
            ServerVersion = handshake.ServerVersion;
            HostKeyAlgorithm = handshake.HostKeyAlgorithm;
            HostKeyFingerprint = handshake.HostKeyFingerprint;
            _output = ShellReader.Start(stream);
        }

        public string? ServerVersion { get; }
        public string? HostKeyAlgorithm { get; }
        public string? HostKeyFingerprint { get; }
        public ChannelReader<string> Output => _output.Reader;

        public async Task WriteAsync(string input, CancellationToken ct = default)
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            await _stream.WriteAsync(Encoding.UTF8.GetBytes(input), ct);
            _stream.Flush();
        }

        public void Resize(TerminalSize size)
        {
            if (Volatile.Read(ref _disposed) != 0) return;
            _stream.ChangeWindowSize((uint)size.Columns, (uint)size.Rows, 0, 0);
        }

        /// <summary>Closes the shell and the connection; Output completes. Safe to call twice.</summary>
        public ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return ValueTask.CompletedTask;
            try { _stream.Dispose(); }
            catch (Exception) { /* the channel may already be gone */ }
            SshClients.Close(_client);
            _output.Writer.TryComplete();
            return ValueTask.CompletedTask;
        }
    }
}
