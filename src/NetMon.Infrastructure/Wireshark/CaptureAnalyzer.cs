using System.Globalization;
using System.Text.RegularExpressions;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.ValueObjects;

namespace NetMon.Infrastructure.Wireshark;

/// <summary>
/// Reads capture files with the tshark and capinfos that <see cref="IWiresharkIntegration"/>
/// last detected (a tool installed later is used after the next forced detection). Display filters are applied by tshark itself (-Y, and the same filter on each -z
/// statistic, which would otherwise count every packet). Without name resolution tshark runs with
/// -n; with it, -N mntN (MAC, host and port names, the system resolver included), so it may make
/// DNS queries. A missing tshark is <see cref="ResultErrorKind.PreconditionFailed"/>, a missing
/// file NotFound, a tshark error (a bad filter or a damaged file) a failure with tshark's message.
/// </summary>
public sealed partial class CaptureAnalyzer(IWiresharkIntegration wireshark) : ICaptureAnalyzer
{
    private const int MaxTalkers = 20;
    private const int MaxPorts = 20;
    private const int MaxConversations = 100;

    /// <summary>A pcap file header with no packets (Ethernet, 65535-byte snapshot), fed on stdin to check a filter.</summary>
    private static readonly byte[] EmptyPcap =
        [0xd4, 0xc3, 0xb2, 0xa1, 0x02, 0x00, 0x04, 0x00, 0, 0, 0, 0, 0, 0, 0, 0, 0xff, 0xff, 0, 0, 0x01, 0, 0, 0];

    private static readonly string[] StatisticTaps =
        ["io,phs", "conv,tcp", "conv,udp", "conv,ip", "conv,ipv6", "endpoints,ip", "endpoints,ipv6", "endpoints,tcp", "endpoints,udp", "expert"];

    private Dictionary<(int Port, string Protocol), string>? _services;

    /// <summary>
    /// Without a filter the totals and times come from capinfos; with one, from the matching
    /// packets tshark lists in the same run as the statistics. Protocols are the io,phs rows
    /// summed by name (a protocol under two parents counts once per parent), percentages of all
    /// counted frames. Conversations are the TCP and UDP ones, plus IPv4/IPv6 address pairs that
    /// carried neither (ICMP, for example); tshark prints their bytes rounded from 10 kB up.
    /// Talkers are the IPv4/IPv6 endpoints; top ports are the TCP/UDP endpoints summed per port
    /// and protocol, named from Wireshark's services file. Expert findings keep every severity.
    /// </summary>
    public async Task<Result<CaptureAnalysis>> AnalyzeAsync(string capturePath, string? displayFilter = null, bool resolveNames = false, CancellationToken ct = default)
    {
        var prepared = await PrepareAsync(capturePath, ct);
        if (prepared.IsFailure) return Result<CaptureAnalysis>.Failure(prepared.Error!, prepared.ErrorKind);
        var installation = prepared.Value;
        var tshark = installation.TsharkPath!;
        var filter = string.IsNullOrWhiteSpace(displayFilter) ? null : displayFilter.Trim();
        var capinfos = string.IsNullOrWhiteSpace(installation.CapinfosPath) ? null : installation.CapinfosPath;
        var perPacket = filter is not null || capinfos is null;

        var arguments = new List<string> { "-r", capturePath, "-n" };
        if (perPacket)
        {
            if (filter is not null) arguments.AddRange(["-Y", filter]);
            arguments.AddRange(["-T", "fields", "-E", "separator=/t", "-e", "frame.time_epoch", "-e", "frame.len"]);
        }
        else
        {
            arguments.Add("-q");
        }

        // The parentheses keep a filter such as "note" from reading as the expert tap's severity.
        var tapFilter = filter is null ? string.Empty : ",(" + filter + ")";
        foreach (var tap in StatisticTaps)
        {
            arguments.AddRange(["-z", tap + tapFilter]);
        }

        var statisticsRun = ToolProcess.RunAsync(tshark, arguments, ct);
        var totalsRun = perPacket
            ? Task.FromResult<ToolProcess.Output?>(null)
            : RunNullableAsync(capinfos!, ["-M", "-T", "-r", "-c", "-d", "-a", "-e", "-S", capturePath], ct);
        var run = await statisticsRun;
        var totals = await totalsRun;

        var statistics = TsharkOutput.ParseStatistics(run.StandardOutput);
        var notes = new List<string>();
        if (run.ExitCode != 0)
        {
            // A file cut short (a capture still being written) still gives the statistics up to
            // that point, so only a run that printed none is a failure.
            var message = ToolProcess.Message(run.StandardError, $"tshark exited with code {run.ExitCode}.");
            if (statistics.Protocols.Count == 0 && statistics.PacketLines == 0)
            {
                return Result<CaptureAnalysis>.Failure(message, ResultErrorKind.Unavailable);
            }

            notes.Add("tshark reported: " + message);
        }

        long packetCount;
        long totalBytes;
        DateTime? first;
        DateTime? last;
        if (totals is null)
        {
            (packetCount, totalBytes, first, last) =
                (statistics.PacketLines, statistics.PacketBytes, statistics.FirstPacketUtc, statistics.LastPacketUtc);
        }
        else if (TsharkOutput.ParseCapinfos(totals.StandardOutput) is { } counted)
        {
            (packetCount, totalBytes, first, last) = counted;
        }
        else
        {
            return Result<CaptureAnalysis>.Failure(
                ToolProcess.Message(totals.StandardError, "capinfos could not read the capture file."), ResultErrorKind.Unavailable);
        }

        if (filter is not null)
        {
            notes.Add($"Only the packets matching the display filter \"{filter}\" are counted.");
        }

        var hostnames = resolveNames
            ? await ResolveHostnamesAsync(tshark, capturePath, filter, ct)
            : new Dictionary<string, string>();

        var conversations = Conversations(statistics.Conversations);
        if (statistics.Conversations.Any(c => c.Rounded))
        {
            notes.Add("Conversation byte counts from 10 kB up are as tshark prints them, rounded down to the unit shown.");
        }

        if (conversations.Count > MaxConversations)
        {
            notes.Add($"The {MaxConversations} largest of {conversations.Count} conversations are listed.");
            conversations = conversations.Take(MaxConversations).ToList();
        }

        var talkers = statistics.Endpoints
            .Where(e => e.Kind is "IPv4" or "IPv6")
            .Select(e => new CaptureTalker(e.Address, hostnames.GetValueOrDefault(e.Address), e.TxPackets, e.RxPackets, e.TxBytes, e.RxBytes))
            .OrderByDescending(t => t.TotalBytes)
            .ThenByDescending(t => t.TotalPackets)
            .ToList();
        if (talkers.Count > MaxTalkers)
        {
            notes.Add($"The {MaxTalkers} busiest of {talkers.Count} addresses are listed.");
        }

        return Result<CaptureAnalysis>.Success(new CaptureAnalysis
        {
            PacketCount = packetCount,
            TotalBytes = totalBytes,
            FirstPacketUtc = first,
            LastPacketUtc = last,
            Protocols = Protocols(statistics.Protocols),
            TopTalkers = talkers.Take(MaxTalkers).ToList(),
            Conversations = conversations,
            TopPorts = TopPorts(statistics.Endpoints, installation.InstallDirectory),
            ExpertFindings = statistics.Expert,
            Notes = notes,
        });
    }

    /// <summary>
    /// tshark has no offset, so its lines are read as they come and it is stopped once
    /// <paramref name="skip"/> + <paramref name="take"/> have arrived. A blank or null filter lists
    /// every packet. Source, Destination, Protocol and Info are tshark's own columns.
    /// </summary>
    public async Task<Result<IReadOnlyList<PacketSummary>>> ListPacketsAsync(string capturePath, string displayFilter, int skip, int take, bool resolveNames = false, CancellationToken ct = default)
    {
        var prepared = await PrepareAsync(capturePath, ct);
        if (prepared.IsFailure) return Result<IReadOnlyList<PacketSummary>>.Failure(prepared.Error!, prepared.ErrorKind);
        if (take <= 0) return Result<IReadOnlyList<PacketSummary>>.Success([]);

        var arguments = new List<string> { "-r", capturePath };
        arguments.AddRange(NameArguments(resolveNames));
        if (!string.IsNullOrWhiteSpace(displayFilter)) arguments.AddRange(["-Y", displayFilter.Trim()]);
        arguments.AddRange(["-T", "fields", "-E", "separator=/t"]);
        foreach (var field in new[] { "frame.number", "frame.time_relative", "frame.time_epoch", "_ws.col.Source", "_ws.col.Destination", "_ws.col.Protocol", "frame.len", "_ws.col.Info" })
        {
            arguments.AddRange(["-e", field]);
        }

        var packets = new List<PacketSummary>();
        var seen = 0L;
        var run = await ToolProcess.RunAsync(prepared.Value.TsharkPath!, arguments, ct, onLine: line =>
        {
            if (ParsePacketLine(line) is not { } packet) return true;
            if (seen++ >= skip) packets.Add(packet);
            return packets.Count < take;
        });

        if (!run.Stopped && run.ExitCode != 0)
        {
            return Result<IReadOnlyList<PacketSummary>>.Failure(
                ToolProcess.Message(run.StandardError, $"tshark exited with code {run.ExitCode}."), ResultErrorKind.Unavailable);
        }

        return Result<IReadOnlyList<PacketSummary>>.Success(packets);
    }

    /// <summary>
    /// One run of <c>tshark -V -x</c> for the frame: the protocol tree up to the first blank line,
    /// the hex dump after it (with a title line per data source when there are several, such as a
    /// reassembled payload). Layers come from the tree's "[Protocols in frame: ...]" line. Only the
    /// packets up to the wanted one are read.
    /// </summary>
    public async Task<Result<PacketDetail>> GetPacketAsync(string capturePath, long packetNumber, bool resolveNames = false, CancellationToken ct = default)
    {
        var prepared = await PrepareAsync(capturePath, ct);
        if (prepared.IsFailure) return Result<PacketDetail>.Failure(prepared.Error!, prepared.ErrorKind);
        if (packetNumber < 1) return Result<PacketDetail>.NotFound($"Packet {packetNumber}");

        var number = packetNumber.ToString(CultureInfo.InvariantCulture);
        var arguments = new List<string> { "-r", capturePath };
        arguments.AddRange(NameArguments(resolveNames));
        arguments.AddRange(["-c", number, "-Y", "frame.number == " + number, "-V", "-x"]);
        var run = await ToolProcess.RunAsync(prepared.Value.TsharkPath!, arguments, ct);
        if (run.ExitCode != 0 && string.IsNullOrWhiteSpace(run.StandardOutput))
        {
            return Result<PacketDetail>.Failure(
                ToolProcess.Message(run.StandardError, $"tshark exited with code {run.ExitCode}."), ResultErrorKind.Unavailable);
        }

        var lines = run.StandardOutput.Replace("\r", string.Empty).Split('\n');
        if (lines.All(string.IsNullOrWhiteSpace))
        {
            return Result<PacketDetail>.NotFound($"Packet {number}");
        }

        var split = Array.FindIndex(lines, l => l.Length == 0);
        var tree = string.Join('\n', split < 0 ? lines : lines[..split]).TrimEnd();
        var hex = split < 0 ? string.Empty : string.Join('\n', lines[(split + 1)..]).Trim('\n');
        var layers = ProtocolsInFrame().Match(tree) is { Success: true } m
            ? m.Groups[1].Value.Split(':', StringSplitOptions.RemoveEmptyEntries)
            : [];

        return Result<PacketDetail>.Success(new PacketDetail(packetNumber, tree, hex, layers));
    }

    /// <summary>
    /// Compiles the filter in tshark over an empty capture fed on standard input, so no file is
    /// read. A blank filter is valid (it means no filter).
    /// </summary>
    public async Task<Result> ValidateDisplayFilterAsync(string filter, CancellationToken ct = default)
    {
        var installation = await wireshark.DetectAsync(force: false, ct);
        if (!installation.CanAnalyze)
        {
            return Result.Failure(MissingTshark, ResultErrorKind.PreconditionFailed);
        }

        if (string.IsNullOrWhiteSpace(filter))
        {
            return Result.Success();
        }

        var run = await ToolProcess.RunAsync(installation.TsharkPath!, ["-n", "-Y", filter.Trim(), "-r", "-"], ct, EmptyPcap);
        return run.ExitCode == 0
            ? Result.Success()
            : Result.Failure(ToolProcess.Message(run.StandardError, "tshark rejected the display filter."), ResultErrorKind.Validation);
    }

    /// <summary>
    /// Writes the matching packets with <c>tshark -w</c>: pcap when the destination ends in .pcap,
    /// pcapng otherwise. A blank filter copies every packet. A failed run leaves no file behind.
    /// </summary>
    public async Task<Result<string>> ExportFilteredAsync(string capturePath, string displayFilter, string destinationPath, CancellationToken ct = default)
    {
        var prepared = await PrepareAsync(capturePath, ct);
        if (prepared.IsFailure) return Result<string>.Failure(prepared.Error!, prepared.ErrorKind);

        var destination = Path.GetFullPath(destinationPath);
        var format = string.Equals(Path.GetExtension(destination), ".pcap", StringComparison.OrdinalIgnoreCase) ? "pcap" : "pcapng";
        var arguments = new List<string> { "-r", capturePath, "-n" };
        if (!string.IsNullOrWhiteSpace(displayFilter)) arguments.AddRange(["-Y", displayFilter.Trim()]);
        arguments.AddRange(["-F", format, "-w", destination]);

        ToolProcess.Output run;
        try
        {
            run = await ToolProcess.RunAsync(prepared.Value.TsharkPath!, arguments, ct);
        }
        catch (OperationCanceledException)
        {
            TryDelete(destination);
            throw;
        }

        if (run.ExitCode != 0 || !File.Exists(destination))
        {
            TryDelete(destination);
            return Result<string>.Failure(
                ToolProcess.Message(run.StandardError, $"tshark exited with code {run.ExitCode}."), ResultErrorKind.Unavailable);
        }

        return Result<string>.Success(destination);
    }

    private const string MissingTshark = "tshark was not found on this host; install the tshark package to analyse captures.";

    private async Task<Result<WiresharkInstallation>> PrepareAsync(string capturePath, CancellationToken ct)
    {
        var installation = await wireshark.DetectAsync(force: false, ct);
        if (!installation.CanAnalyze)
        {
            return Result<WiresharkInstallation>.Failure(MissingTshark, ResultErrorKind.PreconditionFailed);
        }

        return File.Exists(capturePath)
            ? Result<WiresharkInstallation>.Success(installation)
            : Result<WiresharkInstallation>.NotFound("Capture file");
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Nothing was written there, or it cannot be removed; the failure is reported anyway.
        }
    }

    private static string[] NameArguments(bool resolveNames) => resolveNames ? ["-N", "mntN"] : ["-n"];

    private static async Task<ToolProcess.Output?> RunNullableAsync(string path, string[] arguments, CancellationToken ct) =>
        await ToolProcess.RunAsync(path, arguments, ct);

    /// <summary>
    /// The statistics tables print either addresses or names, never both, so names come from a
    /// second pass that prints each packet's addresses beside their resolved names.
    /// </summary>
    private static async Task<Dictionary<string, string>> ResolveHostnamesAsync(string tshark, string capturePath, string? filter, CancellationToken ct)
    {
        var arguments = new List<string> { "-r", capturePath, "-N", "mnN" };
        if (filter is not null) arguments.AddRange(["-Y", filter]);
        arguments.AddRange(["-T", "fields", "-E", "separator=/t", "-E", "occurrence=f"]);
        foreach (var field in new[] { "ip.src", "ip.src_host", "ip.dst", "ip.dst_host", "ipv6.src", "ipv6.src_host", "ipv6.dst", "ipv6.dst_host" })
        {
            arguments.AddRange(["-e", field]);
        }

        var names = new Dictionary<string, string>();
        await ToolProcess.RunAsync(tshark, arguments, ct, onLine: line =>
        {
            var fields = line.Split('\t');
            for (var i = 0; i + 1 < fields.Length; i += 2)
            {
                if (fields[i].Length > 0 && fields[i + 1].Length > 0 && fields[i] != fields[i + 1])
                {
                    names.TryAdd(fields[i], fields[i + 1]);
                }
            }

            return true;
        });
        return names;
    }

    private static List<ProtocolBreakdown> Protocols(List<TsharkOutput.PhsRow> rows)
    {
        // "frame" heads the tree when tshark dissects in full; otherwise the top level is the
        // link layer and its rows add up to every frame.
        var top = rows.Where(r => r.Depth == 0).ToList();
        var totalFrames = top.Sum(r => r.Frames);
        var totalBytes = top.Sum(r => r.Bytes);
        if (top.Find(r => r.Protocol == "frame") is { } frame)
        {
            (totalFrames, totalBytes) = (frame.Frames, frame.Bytes);
        }

        return rows
            .Where(r => r.Protocol != "frame")
            .GroupBy(r => r.Protocol)
            .Select(g => (Protocol: g.Key, Frames: g.Sum(r => r.Frames), Bytes: g.Sum(r => r.Bytes)))
            .OrderByDescending(p => p.Frames)
            .Select(p => new ProtocolBreakdown(
                p.Protocol, p.Frames, p.Bytes,
                totalFrames == 0 ? 0 : Math.Round(p.Frames * 100d / totalFrames, 2),
                totalBytes == 0 ? 0 : Math.Round(p.Bytes * 100d / totalBytes, 2)))
            .ToList();
    }

    private static List<CaptureConversation> Conversations(List<TsharkOutput.ConversationRow> rows)
    {
        static string Pair(string a, string b) => string.CompareOrdinal(a, b) <= 0 ? a + "|" + b : b + "|" + a;

        var transport = rows.Where(r => r.Kind is "TCP" or "UDP").ToList();
        var coveredPairs = transport
            .Select(r => Pair(TsharkOutput.SplitEndpoint(r.A).Address, TsharkOutput.SplitEndpoint(r.B).Address))
            .ToHashSet();

        var conversations = transport.Select(r =>
        {
            var (sourceAddress, sourcePort) = TsharkOutput.SplitEndpoint(r.A);
            var (destinationAddress, destinationPort) = TsharkOutput.SplitEndpoint(r.B);
            return new CaptureConversation(sourceAddress, destinationAddress, sourcePort, destinationPort, r.Kind, r.Frames, r.Bytes, r.DurationSeconds);
        }).ToList();

        conversations.AddRange(rows
            .Where(r => r.Kind is "IPv4" or "IPv6" && !coveredPairs.Contains(Pair(r.A, r.B)))
            .Select(r => new CaptureConversation(r.A, r.B, null, null, r.Kind, r.Frames, r.Bytes, r.DurationSeconds)));

        return conversations.OrderByDescending(c => c.Bytes).ThenByDescending(c => c.Packets).ToList();
    }

    /// <summary>
    /// Packets and bytes that endpoints on the port sent or received, busiest first. A port with no
    /// name in the services file gets an empty ServiceName.
    /// </summary>
    private List<CaptureServicePort> TopPorts(List<TsharkOutput.EndpointRow> rows, string? installDirectory)
    {
        var services = _services ??= LoadServices(installDirectory);
        return rows
            .Where(r => r.Port is not null)
            .GroupBy(r => (Port: r.Port!.Value, r.Kind))
            .Select(g => new CaptureServicePort(
                g.Key.Port, g.Key.Kind, services.GetValueOrDefault((g.Key.Port, g.Key.Kind)) ?? string.Empty,
                g.Sum(r => r.Packets), g.Sum(r => r.Bytes)))
            .OrderByDescending(p => p.Packets)
            .ThenByDescending(p => p.Bytes)
            .Take(MaxPorts)
            .ToList();
    }

    /// <summary>Wireshark's own services file (beside the tools on Windows, in share/wireshark elsewhere), else the system's.</summary>
    private static Dictionary<(int Port, string Protocol), string> LoadServices(string? installDirectory)
    {
        var candidates = new List<string>();
        if (installDirectory is not null)
        {
            candidates.Add(Path.Combine(installDirectory, "services"));
            candidates.Add(Path.Combine(installDirectory, "..", "share", "wireshark", "services"));
        }

        candidates.Add("/usr/share/wireshark/services");
        candidates.Add(OperatingSystem.IsWindows()
            ? Path.Combine(Environment.SystemDirectory, "drivers", "etc", "services")
            : "/etc/services");

        foreach (var candidate in candidates)
        {
            try
            {
                if (File.Exists(candidate)) return TsharkOutput.ParseServices(File.ReadLines(candidate));
            }
            catch (IOException)
            {
                // Try the next one.
            }
        }

        return [];
    }

    /// <summary>
    /// "number\trelative\tepoch\tsource\tdestination\tprotocol\tlength\tinfo"; Info is last and kept
    /// whole even if it holds a tab.
    /// </summary>
    private static PacketSummary? ParsePacketLine(string line)
    {
        var fields = line.Split('\t', 8);
        if (fields.Length < 8
            || !long.TryParse(fields[0], NumberStyles.None, CultureInfo.InvariantCulture, out var number)
            || !int.TryParse(fields[6], NumberStyles.None, CultureInfo.InvariantCulture, out var length))
        {
            return null;
        }

        _ = double.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var relative);
        return new PacketSummary(number, relative, TsharkOutput.ParseEpoch(fields[2]), fields[3], fields[4], fields[5], length, fields[7].Trim());
    }

    [GeneratedRegex(@"^\s*\[Protocols in frame: ([^\]]+)\]", RegexOptions.Multiline)]
    private static partial Regex ProtocolsInFrame();
}
