namespace CalvoRia.Modules.Payments.Models;

/// <summary>
/// Data transfer object for creating a payment transaction in the ERP system.
/// </summary>
public record ErpTransactionCreateDto(
    string SoltevikPaymentId,
    decimal Amount,
    string Currency,
    DateTimeOffset TransactionDate,
    string? CustomerReference,
    string? Description,
    Dictionary<string, object>? AdditionalErpData
)
{
    /// <summary>
    /// Gets or sets the payment method used (e.g., "CASH", "POS", "BANK_TRANSFER").
    /// </summary>
    public string? PaymentMethod { get; init; }

    /// <summary>
    /// Gets or sets the operator code of the person who processed the payment.
    /// Required for cash payments and POS payments.
    /// </summary>
    public string? OperatorCode { get; init; }

    /// <summary>
    /// Gets or sets the machine/FDM number of the payment terminal.
    /// Required for POS payments.
    /// </summary>
    public string? MachineNumber { get; init; }

    /// <summary>
    /// Gets or sets the income code for fiscalization purposes.
    /// Required for cash payments and POS payments.
    /// </summary>
    public string? IncomeCode { get; init; }

    /// <summary>
    /// Gets or sets the VAT amount for the payment.
    /// Required for cash payments and POS payments.
    /// </summary>
    public decimal? VatAmount { get; init; }

    /// <summary>
    /// Gets or sets the allocation lines showing how the payment is applied to invoices or bills.
    /// </summary>
    public List<ErpAllocationLineDto>? AllocationLines { get; init; }

    /// <summary>
    /// Gets or sets the external reference from the payment gateway.
    /// </summary>
    public string? ExternalReference { get; init; }

    /// <summary>
    /// Gets or sets the retrieval reference number for audit purposes.
    /// </summary>
    public string? RRN { get; init; }

    /// <summary>
    /// Gets or sets additional payment-specific data from the ERP system.
    /// The type and structure depends on the specific ERP implementation.
    /// </summary>
    public object? OriginalPaymentData { get; init; }
}
