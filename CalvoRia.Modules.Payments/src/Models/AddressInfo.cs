/*
 * Immutable record holding a postal address; every part, including the property reference, is
 * optional and may be null.
 */
namespace CalvoRia.Modules.Payments.Models;

public record AddressInfo
{
    public string? AddressLine1 { get; init; }
    public string? AddressLine2 { get; init; }
    public string? AddressLine3 { get; init; }
    public string? PostalCode { get; init; }
    public string? City { get; init; }
    public string? Province { get; init; }
    public string? Country { get; init; }
    public string? PropertyReference { get; init; }
}
