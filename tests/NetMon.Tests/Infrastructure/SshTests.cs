/*
 * Tests SshCommandRunner and SshTerminalConnector against the ssh server that
 * StandIns.Start("ssh") runs on loopback port 2222, which answers as two device shells. SshStandIn
 * builds SshConnection values for password and key login. The runner tests cover exec mode with
 * exit codes, shell mode with enable, pager and prompt handling, authentication failures and a
 * per-command timeout that stops the run. The terminal tests keep reading the Output channel until
 * a prompt marker appears, type into the shell, resize it and check that Output completes on exit
 * or dispose.
 */
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;
using NetMon.Core.Abstractions;
using NetMon.Infrastructure.Ssh;

namespace NetMon.Tests.Infrastructure;

/// <summary>The stubs/ssh stand-in: its logins and what its device shell answers.</summary>
internal static class SshStandIn
{
    public const string Cisco = "netmon-cisco";
    public const string MikroTik = "netmon-mikrotik";
    public const string Password = "device-secret";
    public const string EnablePassword = "enable-secret";

    /// <summary>
    /// Starts the server on every call. EnablePassword defaults to null, so shell-mode enable only
    /// works when a test passes one.
    /// </summary>
    public static SshConnection Login(string user, string? password = Password, string? enablePassword = null)
    {
        StandIns.Start("ssh");
        return new SshConnection("127.0.0.1", 2222, user, password, EnablePassword: enablePassword, TimeoutMs: 10_000);
    }

    public static SshConnection KeyLogin(string user)
    {
        // StandIns.Start returns the server's folder, from which the encrypted private key is
        // read. The password is null, so only the key and its passphrase can authenticate.
        var folder = StandIns.Start("ssh");
        return new SshConnection("127.0.0.1", 2222, user, null,
            PrivateKeyPem: File.ReadAllText(Path.Combine(folder, "device_key")), PrivateKeyPassphrase: "key-secret",
            TimeoutMs: 10_000);
    }
}

public class SshCommandRunnerTests
{
    private readonly SshCommandRunner _runner = new();

    [Fact]
    public async Task Exec_commands_run_with_a_password_and_with_the_key_and_carry_their_exit_status()
    {
        // With UseShell false, each command runs on its own exec channel, so the server's exit
        // status becomes ExitCode.
        var exec = new SshRunOptions { UseShell = false };

        var cisco = await _runner.RunAsync(SshStandIn.Login(SshStandIn.Cisco), ["show version", "show bogus"], exec);
        Assert.Equal(2, cisco.Count);
        Assert.True(cisco[0].Success);
        Assert.Contains("Version 15.2(7)E4", cisco[0].Output);
        // The rejected command yields exit code 1 and carries its error text in Output, not in an
        // exception.
        Assert.Equal(1, cisco[1].ExitCode);
        Assert.Contains("% Invalid input", cisco[1].Output);

        var mikrotik = await _runner.RunAsync(SshStandIn.KeyLogin(SshStandIn.MikroTik), ["/system resource print"], exec);
        Assert.Equal(0, Assert.Single(mikrotik).ExitCode);
        Assert.Contains("board-name: RB4011iGS+", mikrotik[0].Output);
    }

    [Fact]
    public async Task A_wrong_password_is_reported_as_an_authentication_failure()
    {
        var wrong = SshStandIn.Login(SshStandIn.Cisco, "not-the-password");

        // Reachable stays true and the server banner is still read although the login fails, so
        // reachability depends on the TCP connection and version exchange, not on authentication.
        var (reachable, version, message) = await _runner.TestAsync(wrong);
        Assert.True(reachable);
        Assert.StartsWith("SSH-2.0-OpenSSH", version);
        Assert.Contains("Authentication failed", message);
        // Unlike TestAsync, RunAsync signals bad credentials by throwing AuthenticationException.
        await Assert.ThrowsAsync<AuthenticationException>(() => _runner.RunAsync(wrong, ["show version"]));

        var right = await _runner.TestAsync(SshStandIn.Login(SshStandIn.Cisco));
        Assert.True(right.IsReachable);
        Assert.StartsWith("SSH-2.0-OpenSSH", right.ServerVersion);

        // Nothing listens on 2223: not reachable, and no version.
        var closed = await _runner.TestAsync(SshStandIn.Login(SshStandIn.Cisco) with { Port = 2223 });
        Assert.False(closed.IsReachable);
        Assert.Null(closed.ServerVersion);
    }

    [Fact]
    public async Task Shell_mode_enters_enable_mode_answers_the_pager_and_cuts_echo_and_prompt()
    {
        // Enable mode uses the EnablePassword held by the connection.
        var enabled = new SshRunOptions { EnterEnableMode = true };
        var results = await _runner.RunAsync(
            SshStandIn.Login(SshStandIn.Cisco, enablePassword: SshStandIn.EnablePassword),
            ["show running-config", "show version"], enabled);

        var config = results[0].Output!;
        Assert.True(results[0].Success);
        // The config is longer than the stand-in's 24-line page, so it went through --More--.
        Assert.StartsWith("Building configuration...", config);
        // Pager prompts, the device prompt and the backspaces used to erase the pager prompt must
        // all be cut from the collected output.
        Assert.EndsWith("\nend", config);
        Assert.Contains("\nhostname router\n", config);
        Assert.DoesNotContain("More", config);
        Assert.DoesNotContain("router#", config);
        Assert.DoesNotContain('\b', config);
        Assert.StartsWith("Cisco IOS Software", results[1].Output);

        // The preamble turns the pager off; a wrong enable password is refused.
        var unpaged = await _runner.RunAsync(
            SshStandIn.Login(SshStandIn.Cisco, enablePassword: SshStandIn.EnablePassword),
            ["show running-config"], enabled with { Preamble = ["terminal length 0"] });
        // The output with the pager switched off must equal the paged output exactly, so the pager
        // cleanup leaves nothing behind.
        Assert.Equal(config, unpaged[0].Output);
        await Assert.ThrowsAsync<AuthenticationException>(() => _runner.RunAsync(
            SshStandIn.Login(SshStandIn.Cisco, enablePassword: "wrong"), ["show running-config"], enabled));

        // RouterOS's "[user@name] > " prompt needs a pattern of its own.
        var export = await _runner.RunAsync(SshStandIn.Login(SshStandIn.MikroTik), ["/export"],
            new SshRunOptions { PromptPattern = @"\] >\s*$" });
        Assert.Matches(@"^# \d{4}-\d\d-\d\d \d\d:\d\d:\d\d by RouterOS 7\.14\.3\n", export[0].Output);
        Assert.EndsWith("add address=127.0.0.1", export[0].Output);
    }

    [Fact]
    public async Task A_command_that_does_not_return_to_the_prompt_times_out_and_stops_the_run()
    {
        // "enable" leaves the device at "Password:", which the prompt pattern does not match.
        var results = await _runner.RunAsync(SshStandIn.Login(SshStandIn.Cisco), ["enable", "show version"],
            new SshRunOptions { CommandTimeoutMs = 1_000 });

        // A timed-out command gets ExitCode -1 and keeps whatever arrived as Output. Every later
        // command is skipped with -1 and an Error starting "Not sent".
        Assert.Equal(-1, results[0].ExitCode);
        Assert.Equal("Password:", results[0].Output);
        Assert.Equal(-1, results[1].ExitCode);
        Assert.StartsWith("Not sent", results[1].Error);
    }
}

public class SshTerminalTests
{
    private readonly SshTerminalConnector _connector = new();

    [Fact]
    public async Task A_terminal_echoes_what_is_typed_answers_follows_resizes_and_ends_with_the_shell()
    {
        // TerminalSize takes columns then rows, as "show terminal" confirms below (100 columns).
        await using var terminal = await _connector.OpenAsync(SshStandIn.Login(SshStandIn.Cisco), new TerminalSize(100, 30));

        Assert.StartsWith("SSH-2.0-OpenSSH", terminal.ServerVersion);
        Assert.Equal("ssh-ed25519", terminal.HostKeyAlgorithm);
        // The stand-in keeps its host key in /run/netmon-ssh.
        var hostKey = File.ReadAllText("/run/netmon-ssh/ssh_host_ed25519_key.pub").Split(' ')[1];
        // The expected fingerprint is the base64 SHA-256 of the decoded public key blob with its
        // padding trimmed, prefixed "SHA256:".
        Assert.Equal("SHA256:" + Convert.ToBase64String(SHA256.HashData(Convert.FromBase64String(hostKey))).TrimEnd('='),
            terminal.HostKeyFingerprint);

        // Typing starts only after the first prompt, so the command cannot reach the shell before
        // it is ready.
        await ReadUntilAsync(terminal.Output, "router>");

        // Sent in two pieces: had a newline been added to the first, "sh" alone would be rejected.
        await terminal.WriteAsync("sh");
        await terminal.WriteAsync("ow terminal\r");
        var answer = await ReadUntilAsync(terminal.Output, "router>");
        Assert.Contains("show terminal", answer);
        Assert.Contains("Width: 100 columns", answer);
        Assert.DoesNotContain("Invalid input", answer);

        // Resize must reach the remote side, because the next "show terminal" reports the new
        // 132×40 size.
        terminal.Resize(new TerminalSize(132, 40));
        await terminal.WriteAsync("show terminal\r");
        answer = await ReadUntilAsync(terminal.Output, "router>");
        Assert.Contains("Width: 132 columns", answer);
        Assert.Contains("Window: 40 rows", answer);

        // The remote shell exiting completes Output.
        await terminal.WriteAsync("exit\r");
        // Returns only once the Output channel completes, so this fails after 10 s if the shell's
        // exit does not complete it.
        await ReadToEndAsync(terminal.Output);
    }

    [Fact]
    public async Task Closing_a_terminal_completes_its_output_and_a_wrong_password_refuses_the_open()
    {
        var terminal = await _connector.OpenAsync(SshStandIn.Login(SshStandIn.MikroTik), TerminalSize.Default);
        await ReadUntilAsync(terminal.Output, "@MikroTik] > ");
        // Disposing completes Output. The second DisposeAsync below must not throw on an already
        // closed terminal.
        await terminal.DisposeAsync();
        await ReadToEndAsync(terminal.Output);
        await terminal.DisposeAsync();

        // A refused login surfaces from OpenAsync as SshTerminalConnectException with a readable
        // message, not as a terminal.
        var refused = await Assert.ThrowsAsync<SshTerminalConnectException>(() =>
            _connector.OpenAsync(SshStandIn.Login(SshStandIn.Cisco, "not-the-password"), TerminalSize.Default));
        Assert.Contains("did not accept the username or password", refused.Message);
    }

    /// <summary>
    /// Chunks are joined before searching because a marker can be split across reads. If the
    /// channel completes first, ReadAsync throws, and after 10 s the token cancels the read.
    /// </summary>
    private static async Task<string> ReadUntilAsync(ChannelReader<string> output, string marker)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var text = new StringBuilder();
        while (!text.ToString().Contains(marker))
            text.Append(await output.ReadAsync(timeout.Token));
        return text.ToString();
    }

    /// <summary>
    /// Drains and discards every remaining chunk until the writer completes the channel, or cancels
    /// after 10 s.
    /// </summary>
    private static async Task ReadToEndAsync(ChannelReader<string> output)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await foreach (var _ in output.ReadAllAsync(timeout.Token)) { }
    }
}
