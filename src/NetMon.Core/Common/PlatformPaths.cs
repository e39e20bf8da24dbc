using System.Runtime.InteropServices;

namespace NetMon.Core.Common;

/// <summary>
/// Where NetMon keeps its configuration, logs and files on this host. A service account (root on
/// Linux and macOS) uses the system locations; any other account keeps everything under its home
/// directory, so a start without privileges still finds writable folders. Computed once.
/// </summary>
public static class PlatformPaths
{
    /// <summary>True on Linux and macOS.</summary>
    public static bool IsUnix { get; } = !OperatingSystem.IsWindows();

    private static readonly bool IsSystemAccount = !IsUnix || Environment.UserName == "root";

    private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    private static readonly string DataDirectory =
        OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NetMon")
            : !IsSystemAccount ? Path.Combine(Home, ".netmon")
            : OperatingSystem.IsMacOS() ? "/Library/Application Support/NetMon"
            : "/var/lib/netmon";

    public static string ConfigDirectory { get; } =
        IsUnix && IsSystemAccount && !OperatingSystem.IsMacOS() ? "/etc/netmon" : Path.Combine(DataDirectory, "config");

    public static string LogDirectory { get; } =
        IsUnix && IsSystemAccount && !OperatingSystem.IsMacOS() ? "/var/log/netmon" : Path.Combine(DataDirectory, "logs");

    public static string ReportDirectory { get; } = Path.Combine(DataDirectory, "reports");

    public static string CaptureDirectory { get; } = Path.Combine(DataDirectory, "captures");

    public static string BackupDirectory { get; } = Path.Combine(DataDirectory, "backups");

    public static string MibDirectory { get; } = Path.Combine(DataDirectory, "mibs");

    public static string TempDirectory { get; } = Path.Combine(Path.GetTempPath(), "netmon");

    /// <summary>
    /// A configured directory, or the fallback when none is configured. A relative path is taken
    /// from the data directory.
    /// </summary>
    public static string ResolveDirectory(string? configured, string fallback) =>
        string.IsNullOrWhiteSpace(configured)
            ? fallback
            : Path.GetFullPath(Path.Combine(DataDirectory, configured.Trim()));

    /// <summary>
    /// A configured file path: relative paths are taken from <paramref name="baseDirectory"/>, and a
    /// path that names an existing directory (or ends with a separator) gets
    /// <paramref name="defaultFileName"/> appended.
    /// </summary>
    public static string ResolveFile(string configured, string defaultFileName, string baseDirectory)
    {
        var path = Path.GetFullPath(Path.Combine(baseDirectory, configured.Trim()));
        var namesDirectory = Directory.Exists(path)
            || configured.EndsWith(Path.DirectorySeparatorChar)
            || configured.EndsWith(Path.AltDirectorySeparatorChar);
        return namesDirectory ? Path.Combine(path, defaultFileName) : path;
    }

    /// <summary>Creates the directory if it is missing and returns it.</summary>
    public static string EnsureDirectory(string directory)
    {
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>One line that names every location, for the start-up log and the About page.</summary>
    public static string Describe() =>
        $"{RuntimeInformation.OSDescription.Trim()}: config {ConfigDirectory}; logs {LogDirectory}; " +
        $"data {DataDirectory}; reports {ReportDirectory}; captures {CaptureDirectory}; temp {TempDirectory}";
}
