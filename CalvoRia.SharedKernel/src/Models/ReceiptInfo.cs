namespace CalvoRia.SharedKernel.Models;

/// <summary>
/// Receipt and transaction-level metadata.
/// All amounts are in major currency units.
/// </summary>
public record ReceiptInfo
{
    /// <summary>
    /// Tenant-scoped transaction identifier.
    /// </summary>
    public required string TransactionId { get; init; }

    /// <summary>
    /// Total transaction amount (inclusive of VAT). Major currency units.
    /// </summary>
    public required decimal TotalAmount { get; init; }

    /// <summary>
    /// Total VAT amount. Major currency units.
    /// </summary>
    public required decimal TotalVatAmount { get; init; }

    /// <summary>
    /// ISO 4217 currency code (e.g., "TZS", "KES", "UGX").
    /// </summary>
    public required string Currency { get; init; }

    /// <summary>
    /// Timestamp of the transaction.
    /// </summary>
    public required DateTimeOffset TransactionDate { get; init; }

    /// <summary>
    /// Payment method used (e.g., "Cash", "Card", "Mobile Money").
    /// </summary>
    public required string PaymentMethod { get; init; }

    /// <summary>
    /// Machine / terminal / POS number.
    /// </summary>
    public string? MachineNumber { get; init; }

    /// <summary>
    /// Cashier identifier or operator code.
    /// </summary>
    public string? OperatorCode { get; init; }

    /// <summary>
    /// Original receipt reference number from POS.
    /// </summary>
    public string? ReceiptReference { get; init; }

    /// <summary>
    /// External reference for cross-referencing with source systems.
    /// </summary>
    public string? ExternalReference { get; init; }

    /// <summary>
    /// Optional description or remark from the POS.
    /// </summary>
    public string? Description { get; init; }
}
