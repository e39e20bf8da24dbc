using System.Threading.Channels;
using NetMon.Core.Domain.Entities;

namespace NetMon.Core.Abstractions;

/// <summary>
/// Interactive SSH shell — "standard SSH access". Unlike
/// <see cref="ISshCommandRunner"/>'s one-shot request/response model, this keeps one
/// connection/channel alive across arbitrary user keystrokes: the GUI writes user input and
/// reads the live, continuous stream of raw terminal output (a <see cref="Channel{T}"/>)
/// as it renders into an embedded terminal emulator.
/// </summary>
public interface ISshTerminal : IAsyncDisposable
{
    /// <summary>The server's SSH version/identification banner,
    /// read once at handshake — may be <c>null</c> for a server that never sends one.</summary>
    string? ServerVersion { get; }

    /// <summary>Negotiated host key algorithm and SHA256 fingerprint — last-seen info, not a
    /// trust decision (host keys are auto-trusted, see <see cref="ISshCommandRunner"/>).</summary>
    string? HostKeyAlgorithm { get; }
    /// <summary>
    /// A fingerprint recorded for display only; a differing fingerprint never blocks the
    /// connection.
    /// </summary>
    string? HostKeyFingerprint { get; }

    /// <summary>Continuous, stream-oriented raw terminal output chunks for the session's
    /// whole lifetime (the shell's stdout+stderr merged, in arrival order). Closes when the
    /// remote shell exits or the local end <see cref="IAsyncDisposable.DisposeAsync">closes</see>.</summary>
    ChannelReader<string> Output { get; }

    /// <summary>Sends raw user input (keystrokes, including control characters) to the
    /// remote shell, exactly as typed — no implicit trailing newline or line buffering.</summary>
    Task WriteAsync(string input, CancellationToken ct = default);

    /// <summary>Informs the remote shell that the local terminal viewport was resized
    /// (<c>window-change</c>, RFC 4254 section 6.7), so full-screen programs (vim, top, less)
    /// reflow correctly.</summary>
    void Resize(TerminalSize size);
}

/// <summary>
/// Opens interactive SSH terminal sessions. Unlike
/// <see cref="ISshCommandRunner"/>'s one-shot model, the caller keeps the returned session
/// alive for the viewport's whole lifetime, writing keystrokes and streaming output.
/// </summary>
public interface ISshTerminalConnector
{
    /// <summary>
    /// The initial size is passed at open so full-screen programs start at the right viewport size.
    /// </summary>
    Task<ISshTerminal> OpenAsync(SshConnection connection, TerminalSize size, CancellationToken ct = default);
}
