/*
 * Gives entities an Id, and the Guid variant fills an unset Id with a version 7 Guid.
 */
namespace CalvoRia.SharedKernel.Domain;

public abstract class BaseEntity<TId>
{
    public TId Id { get; set; } = default!;
}

public abstract class BaseEntity : BaseEntity<Guid>
{
    protected BaseEntity()
    {
        if (Id == default)
        {
            Id = Guid.CreateVersion7();
        }
    }
}
