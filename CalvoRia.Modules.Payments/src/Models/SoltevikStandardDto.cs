namespace CalvoRia.Modules.Payments.Models;

using System;
using System.Collections.Generic;

/// <summary>
/// Bill fields are passed as an untyped map, so nothing here checks key names or value types;
/// whatever the caller puts in goes to the gateway as is.
/// </summary>
public record SoltevikBillSubmissionDto(
    Dictionary<string, object> BillData
);

/// <summary>
/// Amounts holds one total per currency for the day, and BankTransfers lists the transfers that
/// settled it.
/// </summary>
public record SoltevikReconciliationDto(
    DateTime Date,
    List<SoltevikDailyAmountDto> Amounts,
    List<SoltevikBankTransferDto> BankTransfers
);

public record SoltevikDailyAmountDto(
    string Currency,
    decimal Amount
);

public record SoltevikBankTransferDto(
    string BIC,
    string Account,
    string Reference,
    decimal Amount
);

/// <summary>
/// UniqueNo, InvoiceNumber and InvoiceUrl are all required positional values; none may be omitted.
/// </summary>
public record SoltevikTaxInvoiceDto(
    string UniqueNo,
    string InvoiceNumber,
    string InvoiceUrl
);

/// <summary>
/// VAT breakdown by category for tax invoices and reporting.
/// </summary>
public record VatByCategory
{
    /// <summary>
    /// VAT category (e.g., "Standard", "Exempt", "Zero-Rated").
    /// </summary>
    public required string Category { get; init; }

    /// <summary>
    /// Taxable amount for this category.
    /// </summary>
    public required decimal BaseAmount { get; init; }

    /// <summary>
    /// Total VAT amount collected for this category.
    /// </summary>
    public required decimal VatAmount { get; init; }

    /// <summary>
    /// Effective VAT rate for this category.
    /// </summary>
    public decimal EffectiveRate { get; init; }
}
