namespace CalvoRia.SharedKernel.Domain;

/// <summary>
/// An entity that records who created it and who last changed it, and when.
/// </summary>
public interface IAuditable
{
    public DateTimeOffset Created { get; set; }

    public Guid CreatedBy { get; set; }

    public DateTimeOffset LastModified { get; set; }

    public Guid? LastModifiedBy { get; set; }
}
