/*
 * Stores creation, modification and soft-deletion audit data as Unix-millisecond long properties,
 * and exposes unmapped DateTimeOffset properties that convert to and from them, so only the long
 * values are mapped for persistence. The non-generic subclass fixes the key type to Guid and
 * assigns a version 7 Guid when constructed.
 */
using CalvoRia.SharedKernel.Extensions;

namespace CalvoRia.SharedKernel.Domain;

public abstract class AuditableEntity<TId> : BaseEntity<TId>, IAuditable, ISoftDeletable
{
    public long CreatedTimestamp { get; set; }

    public Guid CreatedBy { get; set; }


    public long LastModifiedTimestamp { get; set; }

    public Guid? LastModifiedBy { get; set; }


    public long? DeletedTimestamp { get; set; }

    public Guid? DeletedBy { get; set; }

    /// <summary>
    /// Deletion is judged by DeletedTimestamp alone, and assigning null to Deleted clears it.
    /// </summary>
    public bool IsDeleted => DeletedTimestamp.HasValue;

    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public DateTimeOffset Created
    {
        get => CreatedTimestamp.FromUnixTimeMilliseconds();
        set => CreatedTimestamp = value.ToUnixTimeMilliseconds();
    }

    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public DateTimeOffset LastModified
    {
        get => LastModifiedTimestamp.FromUnixTimeMilliseconds();
        set => LastModifiedTimestamp = value.ToUnixTimeMilliseconds();
    }

    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public DateTimeOffset? Deleted
    {
        get => DeletedTimestamp.FromUnixTimeMilliseconds();
        set => DeletedTimestamp = value?.ToUnixTimeMilliseconds();
    }
}

public abstract class AuditableEntity : AuditableEntity<Guid>
{
    protected AuditableEntity()
    {
        Id = Guid.CreateVersion7();
    }
}
