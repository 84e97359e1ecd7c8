/*
 * A soft-deletion contract that carries the deletion time both as a DateTimeOffset and as a
 * Unix-millisecond timestamp.
 */
namespace CalvoRia.SharedKernel.Domain;

public interface ISoftDeletable
{
    public bool IsDeleted => Deleted.HasValue;

    public DateTimeOffset? Deleted { get; set; }

    public Guid? DeletedBy { get; set; }

    public long? DeletedTimestamp { get; set; }
}
