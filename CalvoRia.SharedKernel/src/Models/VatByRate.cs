namespace CalvoRia.SharedKernel.Models;

/// <summary>
/// VAT aggregated by rate, derived from usage lines. Mirrors the invoice document's own
/// VAT-breakdown shape (taxable base + tax amount per rate) so the consumer can reconcile our derived
/// breakdown against the invoice's authoritative one without referring to line items.The invoice document's line items don't include tax rate or category, so this mapping always comes from usage.
/// </summary>
public record VatByRate
{
    /// <summary>
    /// All three members are required, so every row must state its rate, taxable base and tax
    /// amount explicitly.
    /// </summary>
    public required decimal Rate { get; init; }
    public required decimal BaseAmount { get; init; }
    public required decimal VatAmount { get; init; }
}
