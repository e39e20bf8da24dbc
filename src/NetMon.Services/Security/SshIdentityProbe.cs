using System.Globalization;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Services.Security;

/// <summary>
/// Identifies a device over SSH. One login runs a vendor-neutral sequence of read-only commands in
/// the device's shell (Cisco-style "show version", the RouterOS "/system ... print" menus, Unix
/// "uname -a" and "hostname"); each device answers the ones it knows and rejects the rest, and the
/// hostname, model, version, serial, uptime, CPU and memory are read from whatever answered. Vendor
/// and category come from <see cref="ITemplateMatcher.Classify"/> over that text, or over the SSH
/// server's version banner when no command was understood.
///
/// <para>A login the device refuses gives null; a device that cannot be reached or gives no shell
/// throws. The SSH information collector and discovery tell the two apart that way.</para>
/// </summary>
public sealed partial class SshIdentityProbe : ISshIdentityProbe
{
    /// <summary>Login timeout used when the caller passes a device and credential.</summary>
    private const int DefaultTimeoutMs = 15_000;

    private const string ShowVersion = "show version";
    private const string RouterOsIdentity = "/system identity print";
    private const string RouterOsResource = "/system resource print";
    private const string RouterOsBoard = "/system routerboard print";
    private const string Uname = "uname -a";
    private const string Hostname = "hostname";

    /// <summary>Read-only on every platform; the order puts network gear first.</summary>
    private static readonly string[] Commands = [ShowVersion, RouterOsIdentity, RouterOsResource, RouterOsBoard, Uname, Hostname];

    /// <summary>
    /// Each command gets its own prompt check. The pattern also takes a RouterOS prompt
    /// ("[admin@MikroTik] > ") and Unix shells ending in $ or %.
    /// </summary>
    private static readonly SshRunOptions Options = new()
    {
        UseShell = true,
        PromptPattern = @"[\w\-\.\(\)@/\[\]~:]+\s?[#>\]\$%]\s*$",
        CommandTimeoutMs = 10_000,
    };

    /// <summary>What devices print for a command they do not take.</summary>
    private static readonly string[] RejectionMarkers =
    [
        "Invalid input", "Unknown command", "Unrecognized command", "Incomplete command", "command not found",
        "bad command name", "syntax error", "No such file or directory", "not recognized", ": not found",
        "expected end of command",
    ];

    private readonly ISshCommandRunner _runner;
    private readonly ICredentialResolver _resolver;
    private readonly ITemplateMatcher _templates;
    private readonly ILogger<SshIdentityProbe> _logger;

    public SshIdentityProbe(ISshCommandRunner runner, ICredentialResolver resolver, ITemplateMatcher templates, ILogger<SshIdentityProbe> logger)
    {
        _runner = runner;
        _resolver = resolver;
        _templates = templates;
        _logger = logger;
    }

    /// <summary>Connects to the device's SSH port (22 when none is set) with its decrypted credential.</summary>
    public Task<SshIdentity> IdentifyAsync(Device device, DeviceCredential credential, CancellationToken ct = default) =>
        IdentifyAsync(_resolver.BuildSshConnection(device, credential, DefaultTimeoutMs), ct);

    /// <summary>
    /// Null (despite the declared type, as the callers expect) when the login is refused; an
    /// exception when the device cannot be reached or shows no prompt.
    /// </summary>
    public async Task<SshIdentity> IdentifyAsync(SshConnection connection, CancellationToken ct = default)
    {
        IReadOnlyList<SshCommandResult> results;
        try
        {
            results = await _runner.RunAsync(connection, Commands, Options, ct);
        }
        catch (AuthenticationException ex)
        {
            _logger.LogDebug("SSH login to {Host}:{Port} as {Username} was refused: {Message}",
                connection.Host, connection.Port, connection.Username, ex.Message);
            return null!;
        }

        var answers = results
            .Where(r => r.Success && !string.IsNullOrWhiteSpace(r.Output) && !RejectionMarkers.Any(m => r.Output!.Contains(m, StringComparison.OrdinalIgnoreCase)))
            .GroupBy(r => r.Command)
            .ToDictionary(g => g.Key, g => g.First().Output!, StringComparer.Ordinal);

        var identity = new Parsed();
        if (answers.TryGetValue(ShowVersion, out var version)) ParseShowVersion(version, identity);
        if (answers.ContainsKey(RouterOsResource) || answers.ContainsKey(RouterOsBoard) || answers.ContainsKey(RouterOsIdentity))
        {
            ParseRouterOs(answers, identity);
        }
        if (answers.TryGetValue(Uname, out var uname)) ParseUname(uname, identity);
        if (identity.Hostname is null && answers.TryGetValue(Hostname, out var hostname))
        {
            identity.Hostname = FirstLine(hostname)?.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        }

        var (vendor, category, vendorName) = _templates.Classify(null, identity.Description);

        // Nothing said what the device is: the server's version banner ("SSH-2.0-Cisco-1.25",
        // "SSH-2.0-ROSSSH") may still name the vendor.
        string? banner = null;
        if (vendor is DeviceVendor.Unknown or DeviceVendor.Generic)
        {
            banner = await ReadBannerAsync(connection, ct);
            if (banner is not null)
            {
                var hint = banner.Contains("ROSSSH", StringComparison.OrdinalIgnoreCase) ? "RouterOS " + banner : banner;
                (vendor, category, vendorName) = _templates.Classify(null, hint);
            }
        }

        var evidence = answers.Count == 0
            ? "Signed in over SSH, but the device took none of the identification commands."
            : "Read over SSH from " + string.Join(", ", Commands.Where(answers.ContainsKey).Select(c => "'" + c + "'")) + ".";

        return new SshIdentity(
            vendor,
            category,
            vendor is DeviceVendor.Unknown || string.IsNullOrWhiteSpace(vendorName) ? null : vendorName,
            identity.Hostname,
            identity.Model,
            identity.Version,
            identity.Serial,
            identity.UptimeSeconds,
            identity.CpuPercent,
            identity.MemoryUsedPercent,
            banner,
            evidence);
    }

    private async Task<string?> ReadBannerAsync(SshConnection connection, CancellationToken ct)
    {
        try
        {
            return (await _runner.TestAsync(connection, ct)).ServerVersion;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "The SSH banner of {Host} could not be read", connection.Host);
            return null;
        }
    }

    // ---------------------------------------------------------------------
    // Parsers

    /// <summary>Cisco IOS/IOS-XE/NX-OS and the many CLIs that copy its "show version".</summary>
    private static void ParseShowVersion(string text, Parsed identity)
    {
        identity.Description ??= FirstLine(text);
        identity.Version ??= Match(VersionRegex(), text);
        if (UptimeLineRegex().Match(text) is { Success: true } uptime)
        {
            identity.Hostname ??= uptime.Groups[1].Value;
            identity.UptimeSeconds ??= ParseWordedUptime(uptime.Groups[2].Value);
        }
        identity.Model ??= Match(ModelNumberRegex(), text) ?? Match(CiscoProcessorRegex(), text) ?? Match(HardwareRegex(), text);
        identity.Serial ??= Match(SerialNumberRegex(), text) ?? Match(ProcessorBoardIdRegex(), text);
    }

    /// <summary>RouterOS "print" output: "key: value" lines.</summary>
    private static void ParseRouterOs(IReadOnlyDictionary<string, string> answers, Parsed identity)
    {
        answers.TryGetValue(RouterOsIdentity, out var identityText);
        answers.TryGetValue(RouterOsResource, out var resource);
        answers.TryGetValue(RouterOsBoard, out var board);

        var version = Value(resource, "version");
        var boardName = Value(resource, "board-name") ?? Value(board, "board-name");
        identity.Hostname ??= Value(identityText, "name");
        identity.Version ??= version?.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        identity.Model ??= Value(board, "model") ?? boardName;
        identity.Serial ??= Value(board, "serial-number");
        identity.UptimeSeconds ??= ParseCompactUptime(Value(resource, "uptime"));
        identity.CpuPercent ??= ParseNumber(Value(resource, "cpu-load")?.TrimEnd('%'));

        var free = ParseSize(Value(resource, "free-memory"));
        var total = ParseSize(Value(resource, "total-memory"));
        if (free is not null && total is > 0)
        {
            identity.MemoryUsedPercent ??= Math.Round(100d * (total.Value - free.Value) / total.Value, 1);
        }

        // "RouterOS" in the description is what the classifier knows MikroTik by; the board name
        // tells routers, switches and access points apart.
        identity.Description ??= string.Join(" ", new[] { "RouterOS", version, boardName }.Where(p => !string.IsNullOrWhiteSpace(p)));
    }

    /// <summary>"Linux host 6.1.0-18-amd64 #1 SMP ... x86_64 GNU/Linux" and the BSD equivalents.</summary>
    private static void ParseUname(string text, Parsed identity)
    {
        var line = FirstLine(text);
        if (line is null)
        {
            return;
        }
        var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        identity.Description ??= line;
        if (fields.Length > 1) identity.Hostname ??= fields[1];
        if (fields.Length > 2) identity.Version ??= fields[2];
    }

    private static string? Value(string? text, string key)
    {
        if (text is null)
        {
            return null;
        }
        var match = Regex.Match(text, @"^\s*" + Regex.Escape(key) + @":\s*(.*?)\s*$", RegexOptions.Multiline);
        return match.Success && match.Groups[1].Value.Length > 0 ? match.Groups[1].Value : null;
    }

    private static string? Match(Regex regex, string text)
    {
        var match = regex.Match(text);
        return match.Success ? match.Groups[1].Value.Trim().TrimEnd(',') : null;
    }

    private static string? FirstLine(string text) =>
        text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);

    /// <summary>"12 weeks, 3 days, 4 hours, 27 minutes" as seconds.</summary>
    private static long? ParseWordedUptime(string text)
    {
        long seconds = 0;
        var any = false;
        foreach (Match part in WordedUptimeRegex().Matches(text))
        {
            var amount = long.Parse(part.Groups[1].Value, CultureInfo.InvariantCulture);
            seconds += amount * part.Groups[2].Value.ToLowerInvariant() switch
            {
                "year" => 365L * 86400,
                "week" => 7L * 86400,
                "day" => 86400L,
                "hour" => 3600L,
                "minute" => 60L,
                _ => 1L,
            };
            any = true;
        }
        return any ? seconds : null;
    }

    /// <summary>RouterOS uptime: "3w2d4h17m5s", or "1w2d03:04:05" on older releases.</summary>
    private static long? ParseCompactUptime(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        long seconds = 0;
        var any = false;
        foreach (Match part in CompactUptimeRegex().Matches(text))
        {
            var amount = long.Parse(part.Groups[1].Value, CultureInfo.InvariantCulture);
            seconds += amount * part.Groups[2].Value switch { "w" => 604800L, "d" => 86400L, "h" => 3600L, "m" => 60L, _ => 1L };
            any = true;
        }
        if (ClockRegex().Match(text) is { Success: true } clock)
        {
            seconds += int.Parse(clock.Groups[1].Value, CultureInfo.InvariantCulture) * 3600L
                + int.Parse(clock.Groups[2].Value, CultureInfo.InvariantCulture) * 60L
                + int.Parse(clock.Groups[3].Value, CultureInfo.InvariantCulture);
            any = true;
        }
        return any ? seconds : null;
    }

    private static double? ParseNumber(string? text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;

    /// <summary>"845.2MiB" (KiB, MiB, GiB, or plain bytes) as bytes.</summary>
    private static double? ParseSize(string? text)
    {
        if (text is null || SizeRegex().Match(text) is not { Success: true } match)
        {
            return null;
        }
        var amount = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        return amount * match.Groups[2].Value.ToUpperInvariant() switch
        {
            "KIB" or "KB" => 1024d,
            "MIB" or "MB" => 1024d * 1024,
            "GIB" or "GB" => 1024d * 1024 * 1024,
            _ => 1d,
        };
    }

    [GeneratedRegex(@"\bVersion\s+([^\s,]+)", RegexOptions.IgnoreCase)]
    private static partial Regex VersionRegex();

    [GeneratedRegex(@"^(\S+)\s+uptime is\s+(.+)$", RegexOptions.Multiline)]
    private static partial Regex UptimeLineRegex();

    [GeneratedRegex(@"^\s*Model number\s*:\s*(\S+)", RegexOptions.Multiline | RegexOptions.IgnoreCase)]
    private static partial Regex ModelNumberRegex();

    [GeneratedRegex(@"^cisco\s+(\S+)\s+.*processor", RegexOptions.Multiline | RegexOptions.IgnoreCase)]
    private static partial Regex CiscoProcessorRegex();

    [GeneratedRegex(@"^\s*(?:Hardware|Model)\s*:\s*(.+)$", RegexOptions.Multiline | RegexOptions.IgnoreCase)]
    private static partial Regex HardwareRegex();

    [GeneratedRegex(@"^\s*(?:System serial number|Serial number|Serial Num)\s*:\s*(\S+)", RegexOptions.Multiline | RegexOptions.IgnoreCase)]
    private static partial Regex SerialNumberRegex();

    [GeneratedRegex(@"Processor board ID\s+(\S+)", RegexOptions.IgnoreCase)]
    private static partial Regex ProcessorBoardIdRegex();

    [GeneratedRegex(@"(\d+)\s+(year|week|day|hour|minute|second)s?", RegexOptions.IgnoreCase)]
    private static partial Regex WordedUptimeRegex();

    [GeneratedRegex(@"(\d+)([wdhms])(?![a-z])")]
    private static partial Regex CompactUptimeRegex();

    [GeneratedRegex(@"(\d{1,2}):(\d{2}):(\d{2})")]
    private static partial Regex ClockRegex();

    [GeneratedRegex(@"^\s*([\d.]+)\s*([KMG]i?B)?\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex SizeRegex();

    /// <summary>What the answers said; the first parser to find a field keeps it.</summary>
    private sealed class Parsed
    {
        public string? Description { get; set; }
        public string? Hostname { get; set; }
        public string? Model { get; set; }
        public string? Version { get; set; }
        public string? Serial { get; set; }
        public long? UptimeSeconds { get; set; }
        public double? CpuPercent { get; set; }
        public double? MemoryUsedPercent { get; set; }
    }
}
