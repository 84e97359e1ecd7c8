/*
 * Immutable record holding a VAT rate with its base and VAT amounts, all required at
 * initialization.
 */
namespace CalvoRia.Modules.Payments.Models;

public record VatByRate
{
    public required decimal Rate { get; init; }
    public required decimal BaseAmount { get; init; }
    public required decimal VatAmount { get; init; }
}
