using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Domain.Entities;

/// <summary>A named set of permissions; the built-in roles carry their <see cref="BuiltInRole"/> kind.</summary>
public class Role : EntityBase
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsBuiltIn { get; set; }
    public BuiltInRole? BuiltInKind { get; set; }

    /// <summary>Orders roles from the most to the least privileged.</summary>
    public int Rank { get; set; }

    public ICollection<RolePermission> Permissions { get; set; } = new List<RolePermission>();
}

/// <summary>One permission granted to a role.</summary>
public class RolePermission
{
    public int RoleId { get; set; }
    public Permission Permission { get; set; }
}
