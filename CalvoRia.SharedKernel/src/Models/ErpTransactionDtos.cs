namespace CalvoRia.SharedKernel.Models;

/// <summary>
/// Data transfer object for creating a payment transaction in the ERP system.
/// </summary>
public record ErpTransactionCreateDto
{
    public string SoltevikPaymentId { get; init; } = string.Empty;
    public string? TransactionId { get; init; }
    public string? AccountNumber { get; init; }
    public decimal Amount { get; init; }
    public string Currency { get; init; } = string.Empty;
    /// <summary>The customer's own currency and the rate to it, when the payment was made in another.</summary>
    public string? CustomerCurrency { get; init; }
    public decimal? ExchangeRate { get; init; }
    public DateTimeOffset TransactionDate { get; init; }
    public string? CustomerReference { get; init; }
    public string? Description { get; init; }
    public string? TransactionType { get; init; }
    public List<ErpLineItemDto> LineItems { get; init; } = new();
    public Dictionary<string, object> AdditionalErpData { get; init; } = new();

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
    /// </summary>
    public decimal? VatAmount { get; init; }

    /// <summary>
    /// Gets or sets the external reference from the payment gateway.
    /// </summary>
    public string? ExternalReference { get; init; }

    /// <summary>
    /// Gets or sets the retrieval reference number for audit purposes.
    /// </summary>
    public string? RRN { get; init; }

    /// <summary>
    /// Gets or sets additional payment-specific data; its type depends on the ERP implementation.
    /// </summary>
    public object? OriginalPaymentData { get; init; }
}

/// <summary>
/// Data transfer object for payment posting result at ERP system. The booked figures are what the
/// ERP actually booked, which can differ from the payment when it converted the currency.
/// </summary>
public record ErpTransactionResultDto
{
    public bool Success { get; init; }
    public string ErpTransactionId { get; init; } = string.Empty;
    public string? ErpReference { get; init; }
    public bool IsPosted { get; init; }
    public string? ErrorMessage { get; init; }
    public DateTimeOffset? ProcessedAt { get; init; }
    public decimal? BookedAmount { get; init; }
    public string? BookedCurrency { get; init; }
    public decimal? ExchangeRate { get; init; }
}

/// <summary>
/// What to look an existing ERP transaction up by: the Soltevik payment id, and the retrieval
/// reference number when the payment has one.
/// </summary>
public record ErpTransactionLookup(string SoltevikPaymentId, string? Rrn = null);
