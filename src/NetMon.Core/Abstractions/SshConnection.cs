using System;
using System.Collections.Generic;

namespace NetMon.Core.Abstractions;

/// <summary>
/// Outcome of a single SSH command. <see cref="Output"/> is the captured
/// text (stdout merged with stderr for shell-mode sessions, since shells
/// meld them on the same channel).
/// </summary>
public sealed record SshCommandResult(
    string Command,
    string? Output,
    string? Error,
    int ExitCode,
    TimeSpan Elapsed)
{
    /// <summary>
    /// Only the exit code decides this. A result with text in Error but an ExitCode of 0 still
    /// counts as a success. Any nonzero code, negative values included, counts as a failure. Output
    /// is not looked at either, so an empty or null capture with code 0 is reported as a success.
    /// </summary>
    public bool Success => ExitCode == 0;
}

/// <summary>
/// Where the SSH connection points and how to authenticate. All fields
/// except Host/Port/Username/Password are optional — populate
/// <see cref="PrivateKeyPem"/> instead of Password for public-key auth,
/// or set <see cref="EnablePassword"/> if the device drops into a
/// privileged mode and prompts again.
/// </summary>
public sealed record SshConnection(
    string Host,
    int Port,
    string Username,
    string? Password,
    string? PrivateKeyPem = null,
    string? PrivateKeyPassphrase = null,
    string? EnablePassword = null,
    int TimeoutMs = 15_000);

/// <summary>
/// Shell-mode capture options.
/// </summary>
public sealed record SshRunOptions
{
    /// <summary>Open an interactive shell channel?</summary>
    public bool UseShell { get; init; } = true;

    /// <summary>Regex that matches the device's privileged prompt
    /// (e.g. <c>edge-r1#</c>, <c>leaf-1#</c>).</summary>
    public string PromptPattern { get; init; } = @"[\w\-\.\(\)@/\[\]]+[#>\]]\s*$";

    /// <summary>Extra commands sent on the shell channel before the one
    /// you asked for — <c>terminal length 0</c> for IOS, etc.</summary>
    public IReadOnlyList<string> Preamble { get; init; } = System.Array.Empty<string>();

    /// <summary>For Cisco IOS, send <c>enable</c>, then <see cref="SshConnection.EnablePassword"/>
    /// when prompted.</summary>
    public bool EnterEnableMode { get; init; } = false;

    /// <summary>Per-command timeout.</summary>
    public int CommandTimeoutMs { get; init; } = 30_000;

    /// <summary>Tokens that mark the device's paginator prompt in the
    /// capture buffer.</summary>
    public IReadOnlyList<string> PagerPrompts { get; init; } = new[]
    {
        "--More--", "-- More --", "--more--",
    };
}
