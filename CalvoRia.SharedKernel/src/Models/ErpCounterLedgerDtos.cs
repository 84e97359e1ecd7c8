namespace CalvoRia.SharedKernel.Models;

/// <summary>A registered party of a counter-system ERP, as <c>IErpCounterLedger.GetDebtorsAsync</c> streams it.</summary>
public sealed record ErpCounterDebtorDto
{
    public string AccountNumber { get; init; } = string.Empty;
    public string? Name { get; init; }
    public string CurrencyCode { get; init; } = string.Empty;
    public string? Fund { get; init; }
    public string? TaxNumber { get; init; }
    public string? Email { get; init; }
    public string? Telephone { get; init; }
    public bool IsBalanceForward { get; init; }
}

/// <summary>A priced service of the counter catalogue; <c>TaxClass</c> is null until reviewed.</summary>
public sealed record ErpCounterServiceDto
{
    public string Code { get; init; } = string.Empty;
    public string? Description { get; init; }
    public string? Fund { get; init; }
    public string? TaxClass { get; init; }
    public decimal TaxRatePercent { get; init; }
}

/// <summary>One receipt route: the payment provider with the currency, fund and location it books to.</summary>
public sealed record ErpCounterRouteDto
{
    public string Provider { get; init; } = string.Empty;
    public string Currency { get; init; } = string.Empty;
    public string Fund { get; init; } = string.Empty;
    public string Location { get; init; } = string.Empty;
}

/// <summary>
/// An account's standing in one currency: the balance signed debit-positive, unapplied credit kept
/// apart, and the open bills behind it.
/// </summary>
public sealed record ErpAccountStandingDto
{
    public string AccountNumber { get; init; } = string.Empty;
    public string? CurrencyCode { get; init; }
    public decimal Balance { get; init; }
    public decimal UnappliedCredit { get; init; }
    public string Source { get; init; } = string.Empty;
    public DateTimeOffset AsAt { get; init; }
    public IReadOnlyList<ErpStandingItemDto> Items { get; init; } = Array.Empty<ErpStandingItemDto>();
}
