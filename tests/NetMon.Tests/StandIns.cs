using System.Collections.Concurrent;
using System.Diagnostics;

namespace NetMon.Tests;

/// <summary>
/// Starts the stand-ins of stubs/ that a test talks to: each stubs/&lt;name&gt;/start script is idempotent
/// and returns once its service answers on 127.0.0.1. Each runs at most once per test run.
/// </summary>
public static class StandIns
{
    private static readonly ConcurrentDictionary<string, Lazy<string>> Started = new();

    /// <summary>The repository's root: the folder that holds NetMon.sln.</summary>
    public static string Root { get; } = FindRoot();

    /// <summary>Runs stubs/<paramref name="name"/>/start and returns that folder.</summary>
    public static string Start(string name) => Started.GetOrAdd(name, n => new Lazy<string>(() => Run(n))).Value;

    private static string Run(string name)
    {
        var folder = Path.Combine(Root, "stubs", name);
        using var process = Process.Start(new ProcessStartInfo("bash", [Path.Combine(folder, "start")])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Root,
        })!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(TimeSpan.FromMinutes(3)))
        {
            process.Kill(entireProcessTree: true);
            throw new InvalidOperationException($"stubs/{name}/start did not finish within 3 minutes");
        }
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"stubs/{name}/start failed ({process.ExitCode}): {output.Result}{error.Result}");
        }
        return folder;
    }

    private static string FindRoot()
    {
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            if (File.Exists(Path.Combine(directory.FullName, "NetMon.sln"))) return directory.FullName;
        }
        throw new InvalidOperationException("NetMon.sln was not found above " + AppContext.BaseDirectory);
    }
}
