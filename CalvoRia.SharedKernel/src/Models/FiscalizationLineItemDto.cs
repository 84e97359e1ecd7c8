namespace CalvoRia.SharedKernel.Models;

/// <summary>
/// Represents a line item for fiscalization.
/// </summary>
public record FiscalizationLineItemDto
{
    /// <summary>
    /// Gets the description of the item.
    /// </summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// Gets the quantity of the item.
    /// </summary>
    public decimal Quantity { get; init; }

    /// <summary>
    /// Gets the unit price of the item.
    /// </summary>
    public decimal UnitPrice { get; init; }

    /// <summary>
    /// Gets the tax rate applied to the item.
    /// </summary>
    public decimal TaxRate { get; init; }

    /// <summary>
    /// Gets the tax amount for the item.
    /// </summary>
    public decimal TaxAmount { get; init; }
}
