using Microsoft.EntityFrameworkCore;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Infrastructure.Data;

/// <summary>Roles always come with their permission grants (lists and single lookups alike), tracked.</summary>
public sealed class RoleRepository(NetMonDbContext db) : Repository<Role>(db), IRoleRepository
{
    protected override IQueryable<Role> Query => Set.Include(r => r.Permissions);

    public override Task<Role?> GetByIdAsync(int id, CancellationToken ct = default) =>
        Query.FirstOrDefaultAsync(r => r.Id == id, ct);

    public Task<Role?> GetWithPermissionsAsync(int roleId, CancellationToken ct = default) =>
        GetByIdAsync(roleId, ct);

    /// <summary>The built-in role of that kind; the lowest id should the seed ever hold two.</summary>
    public Task<Role?> GetBuiltInAsync(BuiltInRole kind, CancellationToken ct = default) =>
        Query.Where(r => r.BuiltInKind == kind).OrderBy(r => r.Id).FirstOrDefaultAsync(ct);
}
