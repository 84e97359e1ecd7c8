namespace CalvoRia.SharedKernel.Models;

/// <summary>
/// Tax registration and identification metadata.
/// Carries the VAT registration number that the ERP connector needs to
/// submit taxable transactions to the appropriate tax authority.
/// </summary>
public record TaxRegistrationInfo
{
    /// <summary>
    /// VAT registration number (TIN-VAT).
    /// </summary>
    public string? VatRegistrationNumber { get; init; }

    /// <summary>
    /// Tax identification number (TIN).
    /// </summary>
    public string? TaxIdNumber { get; init; }

    /// <summary>
    /// Business entity registration reference.
    /// </summary>
    public string? CompanyRegistrationNumber { get; init; }
}

/// <summary>
/// Combined tax breakdown for the full transaction at the receipt level.
/// All amounts are in major currency units.
/// </summary>
public record TaxInfo
{
    /// <summary>
    /// Total VAT amount across all line items. Major currency units.
    /// </summary>
    public required decimal TotalVatAmount { get; init; }

    /// <summary>
    /// Individual VAT entries grouped by rate.
    /// </summary>
    public required List<VatByRate> VatByRates { get; init; }

    /// <summary>
    /// Breakdown by VAT category across line items.
    /// </summary>
    public required List<VatByCategory> VatByCategories { get; init; }

    /// <summary>
    /// Tax compliance indicators.
    /// </summary>
    public TaxComplianceFlags? ComplianceFlags { get; init; }
}

/// <summary>
/// Tax compliance indicators for the transaction.
/// </summary>
public record TaxComplianceFlags
{
    /// <summary>
    /// Whether this transaction requires fiscalization (government tax receipt).
    /// </summary>
    public bool RequiresFiscalization { get; init; }

    /// <summary>
    /// Whether the customer is VAT-registered (TIN available).
    /// </summary>
    public bool CustomerVatRegistered { get; init; }

    /// <summary>
    /// Whether the transaction includes zero-rated items.
    /// </summary>
    public bool HasZeroRatedItems { get; init; }

    /// <summary>
    /// Whether the transaction includes VAT-exempt items.
    /// </summary>
    public bool HasExemptItems { get; init; }
}
