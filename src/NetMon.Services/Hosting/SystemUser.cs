using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Enums;

namespace NetMon.Services.Hosting;

/// <summary>
/// Identity used for audit entries written by background services, maintenance and seeding
/// where no human user is behind the action. Carries the full permission set so job code is never rejected.
/// </summary>
public sealed class SystemUser : ICurrentUser
{
    public static readonly SystemUser Instance = new();

    /// <summary>
    /// Built once from every defined enum value, so a newly added Permission is included
    /// automatically.
    /// </summary>
    private static readonly HashSet<Permission> AllPermissions = Enum.GetValues<Permission>().ToHashSet();

    public bool IsAuthenticated => true;
    /// <summary>
    /// Null tells system actions apart from any real user id in stored audit rows.
    /// </summary>
    public int? UserId => null;
    public string Username => "system";
    public string? IpAddress => null;
    public string? UserAgent => null;
    public IReadOnlySet<Permission> Permissions => AllPermissions;

    /// <summary>
    /// Always true, even for values outside the enum that Permissions does not contain.
    /// </summary>
    public bool Has(Permission permission) => true;
}
