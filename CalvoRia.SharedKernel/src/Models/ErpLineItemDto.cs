/*
 * Immutable record for one ERP line item; Amount is set on its own and is never computed from
 * Quantity and UnitPrice.
 */
namespace CalvoRia.SharedKernel.Models;

public record ErpLineItemDto
{
    public string Description { get; init; } = string.Empty;
    public decimal Quantity { get; init; }
    public decimal UnitPrice { get; init; }
    public decimal Amount { get; init; }
}
