/*
 * Immutable record of optional phone, mobile, email and fax contact details.
 */
namespace CalvoRia.Modules.Payments.Models;

public record ContactInfo
{
    public string? Phone { get; init; }
    public string? Mobile { get; init; }
    public string? Email { get; init; }
    public string? Fax { get; init; }
}
