using System.Reflection;

namespace NetMon.Core.Common;

/// <summary>
/// The product's identity as the pages, the health endpoint and the start-up log show it. The
/// version numbers come from the assembly, so they follow the build instead of a literal.
/// </summary>
public static class NetMonInfo
{
    public const string Name = "NetMon";
    public const string Author = "Sam Carter";
    public const string Copyright = "Copyright © 2026 Sam Carter. All rights reserved.";

    private static readonly Assembly Assembly = typeof(NetMonInfo).Assembly;

    /// <summary>Major.minor.patch, for footers.</summary>
    public static string Version { get; } = Assembly.GetName().Version is { } v
        ? $"{v.Major}.{v.Minor}.{v.Build}"
        : "0.0.0";

    /// <summary>The informational version, which may carry a pre-release tag or build metadata.</summary>
    public static string FullVersion { get; } =
        Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? Version;

    /// <summary>One line for the start-up log.</summary>
    public static string Banner => $"{Name} {FullVersion} — Developed by {Author} — {Copyright}";
}
