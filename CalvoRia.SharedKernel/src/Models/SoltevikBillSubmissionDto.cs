namespace CalvoRia.SharedKernel.Models;

/// <summary>
/// Represents a single bill item to be synced to the Soltevik system.
/// </summary>
public record SoltevikBillSubmissionDto
{
    /// <summary>
    /// Raw source data from the source system, keyed by source field name.
    /// </summary>
    public Dictionary<string, object?> BillData { get; init; } = new();

    /// <summary>
    /// The account number the bill belongs to.
    /// </summary>
    public required string AccountNumber { get; init; }

    /// <summary>
    /// The bill amount.
    /// </summary>
    public decimal? Amount { get; init; }

    /// <summary>
    /// The date the bill is due.
    /// </summary>
    public DateTimeOffset? DueDate { get; init; }

    /// <summary>
    /// An optional description of the bill.
    /// </summary>
    public string? Description { get; init; }
}
