namespace NetMon.Core.Domain.Entities;

/// <summary>Base entity providing a surrogate key and creation metadata.</summary>
public abstract class EntityBase
{
    public int Id { get; set; }
    /// <summary>
    /// Stamped at construction; UpdatedUtc stays null until assigned.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedUtc { get; set; }
}
