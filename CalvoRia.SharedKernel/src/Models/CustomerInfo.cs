using System.Diagnostics.CodeAnalysis;

namespace CalvoRia.SharedKernel.Models;

public record CustomerInfo
{
    /// <summary>
    /// Account number is required as it's the unique identifier for the customer
    /// </summary>
    public required string AccountNumber { get; init; }

    /// <summary>
    /// Name is required as it's needed for debtor management accounts
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Address is required as it contains essential fields for debtor management accounts
    /// </summary>
    public required AddressInfo Address { get; init; }

    /// <summary>
    /// Contact, tax registration and customer type are optional. The required members above must be
    /// set at creation, but nothing here checks they are non-empty.
    /// </summary>
    public ContactInfo? Contact { get; init; }

    public TaxRegistrationInfo? TaxRegistration { get; init; }

    public string? CustomerType { get; init; }
}
