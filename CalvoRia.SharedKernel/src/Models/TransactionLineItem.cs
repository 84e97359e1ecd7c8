namespace CalvoRia.SharedKernel.Models;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Line item used for both placeholder and posted transaction creation.
/// Unified model for all transaction line items.
/// </summary>
public record TransactionLineItem
{
    /// <summary>
    /// Nature of service or item being transacted.
    /// Examples: "Passport Fee", "Visa Application", "ID Card Replacement"
    /// </summary>
    public required string ServiceType { get; init; }

    /// <summary>
    /// Human-readable description of the line item.
    /// </summary>
    public required string Description { get; init; }

    /// <summary>
    /// Amount charged for this line (excludes VAT).
    /// </summary>
    public required decimal Amount { get; init; }

    /// <summary>
    /// VAT amount for this line.
    /// </summary>
    public required decimal VatAmount { get; init; }

    /// <summary>
    /// Total amount including VAT.
    /// </summary>
    public decimal TotalAmount => Amount + VatAmount;

    /// <summary>
    /// VAT rate applied (e.g., 0.15 for 15%, 0.00 for exempt).
    /// </summary>
    public decimal? TaxRate { get; init; }

    /// <summary>
    /// Quantity and unit price, when the ERP line carries them.
    /// </summary>
    public decimal? Quantity { get; init; }

    public decimal? UnitPrice { get; init; }

    /// <summary>
    /// General Ledger account code for financial reporting.
    /// </summary>
    public string? GLAccount { get; init; }

    /// <summary>
    /// Service identifier or code from the service catalog.
    /// Examples: "IMG_CAP", "VISA_PROC", "PASS_FEE"
    /// </summary>
    public string? ServiceCode { get; init; }

    /// <summary>
    /// Allocation target for proceeds split (agency vs vendor).
    /// </summary>
    public string? AllocationTarget { get; init; }

    /// <summary>
    /// Line number (optional).
    /// </summary>
    public int? LineNumber { get; init; }

    /// <summary>
    /// Additional key/value data attached to the line item.
    /// </summary>
    public Dictionary<string, object>? Metadata { get; init; }
}
