using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using NetMon.Core.Abstractions;
using Renci.SshNet;

namespace NetMon.Infrastructure.Ssh;

/// <summary>
/// Runs commands on a device over SSH.NET, in one of two ways.
///
/// <para>Shell mode (the default) logs into the interactive CLI as a person would: it waits for
/// the prompt (<see cref="SshRunOptions.PromptPattern"/>), enters enable mode if asked, sends the
/// preamble, then each command, answering pager prompts with a space. Output is the screen text
/// between the echoed command and the next prompt. A shell gives no exit status, so ExitCode is 0
/// when the prompt came back and -1 when it did not within CommandTimeoutMs or the device closed
/// the shell; commands after such a one are not sent and come back with -1 too.</para>
///
/// <para>Exec mode (UseShell false) runs each command on its own exec channel; Output and Error
/// are its stdout and stderr and ExitCode its exit status (-1 without one or on a timeout).</para>
///
/// <para>Failures before the first command are thrown, not returned:
/// <see cref="AuthenticationException"/> when the device refuses the login or the enable
/// password, <see cref="TimeoutException"/> when the login or the first prompt takes longer than
/// TimeoutMs (enable and preamble: CommandTimeoutMs), <see cref="SocketException"/> when nothing
/// listens, <see cref="IOException"/> when the device closes the shell first, and
/// <see cref="ArgumentException"/> for a private key that cannot be read.</para>
/// </summary>
public sealed class SshCommandRunner : ISshCommandRunner
{
    /// <summary>The pty a shell-mode run asks for: wide, so devices do not wrap long lines.</summary>
    private const uint Columns = 512;
    private const uint Rows = 48;

    private static readonly Regex PasswordPrompt = new(@"password:\s*$", RegexOptions.IgnoreCase);

    public async Task<IReadOnlyList<SshCommandResult>> RunAsync(
        SshConnection connection, IReadOnlyList<string> commands,
        SshRunOptions? options = null, CancellationToken ct = default)
    {
        options ??= new SshRunOptions();
        var client = SshClients.Create(connection, new SshHandshake());
        try
        {
            await SshClients.ConnectAsync(client, connection, ct);
            return options.UseShell
                ? await RunInShellAsync(client, connection, commands, options, ct)
                : await RunAsExecAsync(client, commands, options, ct);
        }
        finally
        {
            SshClients.Close(client);
        }
    }

    public async Task<(bool IsReachable, string? ServerVersion, string Message)> TestAsync(
        SshConnection connection, CancellationToken ct = default)
    {
        var handshake = new SshHandshake();
        SshClient? client = null;
        try
        {
            client = SshClients.Create(connection, handshake);
            await SshClients.ConnectAsync(client, connection, ct);
            return (true, handshake.ServerVersion, $"Logged in to {connection.Host}:{connection.Port} as '{connection.Username}'.");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception e)
        {
            // The server answered when it sent its version, even if it then refused the login.
            var message = e is SocketException ? $"Could not reach {connection.Host}:{connection.Port}: {e.Message}" : e.Message;
            return (handshake.ServerVersion is not null, handshake.ServerVersion, message);
        }
        finally
        {
            if (client is not null) SshClients.Close(client);
        }
    }

    private static async Task<IReadOnlyList<SshCommandResult>> RunAsExecAsync(
        SshClient client, IReadOnlyList<string> commands, SshRunOptions options, CancellationToken ct)
    {
        var results = new List<SshCommandResult>(commands.Count);
        foreach (var command in commands)
        {
            var watch = Stopwatch.StartNew();
            using var run = client.CreateCommand(command);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(options.CommandTimeoutMs);
            try
            {
                await run.ExecuteAsync(timeout.Token);
                results.Add(new SshCommandResult(command, run.Result, NullIfEmpty(run.Error),
                    run.ExitStatus ?? -1, watch.Elapsed));
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                results.Add(new SshCommandResult(command, null,
                    $"No end of output within {options.CommandTimeoutMs} ms.", -1, watch.Elapsed));
            }
        }
        return results;
    }

    private static async Task<IReadOnlyList<SshCommandResult>> RunInShellAsync(
        SshClient client, SshConnection connection, IReadOnlyList<string> commands,
        SshRunOptions options, CancellationToken ct)
    {
        using var stream = client.CreateShellStream("vt100", Columns, Rows, 0, 0, 64 * 1024);
        var shell = new Shell(stream, ShellReader.Start(stream).Reader, options);

        var login = await shell.ReadAsync(null, connection.TimeoutMs, ct);
        RequirePrompt(login, $"{connection.Host}:{connection.Port} showed no prompt matching '{options.PromptPattern}' within {connection.TimeoutMs} ms",
            "the login");

        if (options.EnterEnableMode)
            await EnterEnableModeAsync(shell, connection, options, ct);

        foreach (var line in options.Preamble)
        {
            shell.Discard();
            shell.Send(line + "\r");
            var reply = await shell.ReadAsync(null, options.CommandTimeoutMs, ct);
            RequirePrompt(reply, $"The device did not come back to its prompt after '{line}' within {options.CommandTimeoutMs} ms", $"'{line}'");
        }

        var results = new List<SshCommandResult>(commands.Count);
        string? stopped = null;
        foreach (var command in commands)
        {
            if (stopped is not null)
            {
                results.Add(new SshCommandResult(command, null, $"Not sent: {stopped}", -1, TimeSpan.Zero));
                continue;
            }

            var watch = Stopwatch.StartNew();
            shell.Discard();
            shell.Send(command + "\r");
            var reply = await shell.ReadAsync(null, options.CommandTimeoutMs, ct);
            var output = Screen(reply.Raw, command, shell.Prompt, options, dropLastLine: reply.Outcome == ShellOutcome.Prompt);
            if (reply.Outcome == ShellOutcome.Prompt)
            {
                results.Add(new SshCommandResult(command, output, null, 0, watch.Elapsed));
                continue;
            }

            stopped = reply.Outcome == ShellOutcome.Closed
                ? $"the device closed the shell during '{command}'."
                : $"'{command}' did not return to the prompt within {options.CommandTimeoutMs} ms.";
            results.Add(new SshCommandResult(command, output, char.ToUpperInvariant(stopped[0]) + stopped[1..], -1, watch.Elapsed));
        }
        return results;
    }

    /// <summary>
    /// Sends "enable", then the enable password when asked for one, and requires a privileged
    /// ("#") prompt afterwards. A device that is already privileged just shows its prompt again.
    /// </summary>
    private static async Task EnterEnableModeAsync(Shell shell, SshConnection connection, SshRunOptions options, CancellationToken ct)
    {
        shell.Send("enable\r");
        var reply = await shell.ReadAsync(PasswordPrompt, options.CommandTimeoutMs, ct);
        if (reply.Outcome == ShellOutcome.Other)
        {
            if (string.IsNullOrEmpty(connection.EnablePassword))
                throw new AuthenticationException("The device asked for an enable password and none is configured.");
            shell.Send(connection.EnablePassword + "\r");
            reply = await shell.ReadAsync(PasswordPrompt, options.CommandTimeoutMs, ct);
        }

        var prompt = TerminalText.LastLine(reply.Raw);
        if (reply.Outcome == ShellOutcome.Other || (reply.Outcome == ShellOutcome.Prompt && !prompt.EndsWith('#')))
            throw new AuthenticationException($"The device refused the enable password (prompt '{prompt}').");
        RequirePrompt(reply, $"The device did not come back to its prompt after 'enable' within {options.CommandTimeoutMs} ms", "'enable'");
    }

    /// <summary>
    /// Before the commands proper, a missing prompt ends the run: <see cref="TimeoutException"/>
    /// (with the last line seen) or, when the device closed the shell, <see cref="IOException"/>.
    /// </summary>
    private static void RequirePrompt((ShellOutcome Outcome, string Raw) reply, string timedOut, string during)
    {
        if (reply.Outcome == ShellOutcome.Closed)
            throw new IOException($"The device closed the shell during {during}.");
        if (reply.Outcome != ShellOutcome.Prompt)
            throw new TimeoutException($"{timedOut}; last line: '{TerminalText.LastLine(reply.Raw)}'.");
    }

    /// <summary>
    /// The screen text of one command: without the echoed command line (and any blank or prompt
    /// lines before it), the closing prompt and any pager prompt the device left standing.
    /// </summary>
    private static string Screen(string raw, string command, Regex prompt, SshRunOptions options, bool dropLastLine)
    {
        var lines = TerminalText.Lines(raw);
        if (dropLastLine) lines.RemoveAt(lines.Count - 1);
        else if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);

        var echo = 0;
        while (echo < lines.Count && (lines[echo].Length == 0 || prompt.IsMatch(lines[echo]))) echo++;
        if (echo < lines.Count && command.Trim().Length > 0 && lines[echo].EndsWith(command.Trim(), StringComparison.Ordinal))
            lines.RemoveRange(0, echo + 1);

        var kept = new List<string>(lines.Count);
        foreach (var line in lines)
        {
            var text = line;
            foreach (var pager in options.PagerPrompts)
                text = text.Replace(pager, string.Empty, StringComparison.Ordinal);
            if (text.Length != line.Length && text.Trim().Length == 0) continue;
            kept.Add(text.Length == line.Length ? line : text.TrimEnd());
        }
        return string.Join("\n", kept);
    }

    private static string? NullIfEmpty(string? text) => string.IsNullOrEmpty(text) ? null : text;

    private enum ShellOutcome { Prompt, Other, Closed, TimedOut }

    /// <summary>One interactive shell and what it has printed since the last command was sent.</summary>
    private sealed class Shell(ShellStream stream, ChannelReader<string> output, SshRunOptions options)
    {
        public Regex Prompt { get; } = new(options.PromptPattern);

        /// <summary>
        /// Drops what arrived after the last prompt was seen (a device that prints its prompt
        /// twice), so that it is not taken for the next command's prompt.
        /// </summary>
        public void Discard()
        {
            while (output.TryRead(out _)) { }
        }

        public void Send(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        /// <summary>
        /// Reads until the unfinished last line matches the prompt pattern (or
        /// <paramref name="other"/>), answering each pager prompt on the way with a space.
        /// Raw holds everything read, escape sequences and all.
        /// </summary>
        public async Task<(ShellOutcome Outcome, string Raw)> ReadAsync(Regex? other, int timeoutMs, CancellationToken ct)
        {
            var raw = new StringBuilder();
            // Text up to here has been looked at for pager prompts already; one answered prompt
            // stays on screen until the device erases it and must not be answered twice.
            var pagerChecked = 0;
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(timeoutMs);
            try
            {
                while (await output.WaitToReadAsync(timeout.Token))
                {
                    while (output.TryRead(out var chunk)) raw.Append(chunk);

                    var text = raw.ToString();
                    var lineStart = text.LastIndexOf('\n') + 1;
                    var fresh = TerminalText.LastLine(text[Math.Max(lineStart, pagerChecked)..]);
                    if (options.PagerPrompts.Any(p => fresh.Contains(p, StringComparison.Ordinal)))
                    {
                        pagerChecked = text.Length;
                        Send(" ");
                        continue;
                    }

                    var last = TerminalText.LastLine(text[lineStart..]);
                    if (Prompt.IsMatch(last)) return (ShellOutcome.Prompt, text);
                    if (other?.IsMatch(last) == true) return (ShellOutcome.Other, text);
                }
                return (ShellOutcome.Closed, raw.ToString());
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return (ShellOutcome.TimedOut, raw.ToString());
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // The reader completed the channel with the error that broke the connection.
                return (ShellOutcome.Closed, raw.ToString());
            }
        }
    }
}
