namespace CalvoRia.SharedKernel.Models;

/// <summary>
/// Represents a generic ERP transaction containing receipt, customer, line item, and tax information.
/// </summary>
public record GenericErpTransactionDto
{
    /// <summary>
    /// Gets the receipt information for the transaction.
    /// </summary>
    public required ReceiptInfo ReceiptInfo { get; init; }

    /// <summary>
    /// Gets the customer information for the transaction.
    /// </summary>
    public required CustomerInfo Customer { get; init; }

    /// <summary>
    /// Gets the line items for the transaction.
    /// </summary>
    public required List<TransactionLineItem> LineItems { get; init; }

    /// <summary>
    /// Gets the tax information for the transaction.
    /// </summary>
    public required TaxInfo TaxInfo { get; init; }

    /// <summary>
    /// Gets the audit information for the transaction.
    /// </summary>
    public AuditInfo? AuditInfo { get; init; }

    /// <summary>
    /// Gets the transaction ID.
    /// </summary>
    public string TransactionId => this.ReceiptInfo.TransactionId;

    /// <summary>
    /// Gets the transaction type (payment method).
    /// </summary>
    public string Type => this.ReceiptInfo.PaymentMethod;

    /// <summary>
    /// Gets the total amount for the transaction.
    /// </summary>
    public decimal Amount => this.ReceiptInfo.TotalAmount;

    /// <summary>
    /// Gets the transaction date.
    /// </summary>
    public DateTimeOffset Date => this.ReceiptInfo.TransactionDate;

    /// <summary>
    /// Gets the metadata from the audit information.
    /// </summary>
    public Dictionary<string, object> Metadata => 
        this.AuditInfo?.AuditFields ?? [];
}
