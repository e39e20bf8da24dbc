namespace NetMon.Core.Domain.Entities;

/// <summary>Marks entities that record which user created and last updated them.</summary>
public interface IAuditableEntity
{
    /// <summary>
    /// Both are nullable so records created by the system or a background job can carry no user.
    /// </summary>
    int? CreatedByUserId { get; set; }
    int? UpdatedByUserId { get; set; }
}

/// <summary>Soft-delete contract for entities that need a recovery window.</summary>
public interface ISoftDeletable
{
    /// <summary>
    /// Rows stay in the table while IsDeleted is set, so queries must filter on it to hide them.
    /// </summary>
    bool IsDeleted { get; set; }
    DateTime? DeletedUtc { get; set; }
}
