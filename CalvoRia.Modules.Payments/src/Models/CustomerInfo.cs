/*
 * Immutable customer record: account number, name and address must be set at creation, while
 * contact, tax registration and type may stay null.
 */
namespace CalvoRia.Modules.Payments.Models;

public record CustomerInfo
{
    public required string AccountNumber { get; init; }
    public required string Name { get; init; }
    public required AddressInfo Address { get; init; }
    public ContactInfo? Contact { get; init; }
    public TaxRegistrationInfo? TaxRegistration { get; init; }
    public string? CustomerType { get; init; }
}
