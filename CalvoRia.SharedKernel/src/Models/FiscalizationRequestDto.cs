namespace CalvoRia.SharedKernel.Models;

/// <summary>
/// Represents a request for fiscalization.
/// </summary>
public record FiscalizationRequestDto
{
    /// <summary>
    /// Gets the transaction identifier.
    /// </summary>
    public string TransactionId { get; init; } = string.Empty;

    /// <summary>
    /// Gets the transaction amount.
    /// </summary>
    public decimal Amount { get; init; }

    /// <summary>
    /// Gets the transaction currency.
    /// </summary>
    public string Currency { get; init; } = string.Empty;

    /// <summary>
    /// Gets the transaction date.
    /// </summary>
    public DateTimeOffset TransactionDate { get; init; }

    /// <summary>
    /// Gets the customer reference.
    /// </summary>
    public string CustomerReference { get; init; } = string.Empty;

    /// <summary>
    /// Gets the customer name.
    /// </summary>
    public string CustomerName { get; init; } = string.Empty;

    /// <summary>
    /// Gets the customer tax identifier.
    /// </summary>
    public string CustomerTaxId { get; init; } = string.Empty;

    /// <summary>
    /// Gets the transaction description.
    /// </summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// Gets the line items for the transaction.
    /// </summary>
    public List<FiscalizationLineItemDto> LineItems { get; init; } = [];

    /// <summary>
    /// Gets additional fiscalization data.
    /// </summary>
    public Dictionary<string, object> AdditionalFiscalData { get; init; } = [];
}
