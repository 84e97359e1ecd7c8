namespace CalvoRia.SharedKernel.Models;

/// <summary>
/// Represents a single account to be synced to the Soltevik system.
/// </summary>
public record SoltevikAccountSubmissionDto
{
    /// <summary>
    /// The unique account number.
    /// </summary>
    public string AccountNumber { get; init; } = string.Empty;

    /// <summary>
    /// The account holder's full name.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// The current account balance.
    /// </summary>
    public decimal Balance { get; init; }

    /// <summary>
    /// The currency code (ISO 4217, e.g. "KES", "USD").
    /// </summary>
    public string Currency { get; init; } = "USD";

    /// <summary>
    /// An optional reference number for the customer.
    /// </summary>
    public string? CustomerReference { get; init; }
}
