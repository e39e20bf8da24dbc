using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

/// <summary>Role persistence.</summary>
public interface IRoleRepository : IRepository<Role>
{
    /// <summary>Loads the role together with its permission grants.</summary>
    Task<Role?> GetWithPermissionsAsync(int roleId, CancellationToken ct = default);

    /// <summary>The seeded role of the given built-in kind.</summary>
    Task<Role?> GetBuiltInAsync(BuiltInRole kind, CancellationToken ct = default);
}
