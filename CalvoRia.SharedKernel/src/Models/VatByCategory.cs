namespace CalvoRia.SharedKernel.Models;

/// <summary>
/// VAT aggregated by tax category, derived from usage lines. <see cref="Category"/> is the
/// source vocabulary's label while <see cref="EffectiveRate"/> is a number, so the consumer can reconcile our derived
/// rates against the invoice's authoritative two-level VAT breakdown without restating the labels
/// as numbers. The invoice document's line items don't include tax rate or category, so this mapping always comes from usage.
/// </summary>
public record VatByCategory
{
    public required string Category { get; init; }
    public required decimal BaseAmount { get; init; }
    public required decimal VatAmount { get; init; }
    /// <summary>
    /// This is the only member that isn't required. It reads as zero when an initializer omits it,
    /// so a zero here may just mean it was never set.
    /// </summary>
    public decimal EffectiveRate { get; init; }
}
