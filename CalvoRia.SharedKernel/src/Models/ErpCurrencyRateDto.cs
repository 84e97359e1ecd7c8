namespace CalvoRia.SharedKernel.Models;

/// <summary>ERP-agnostic DTO representing one currency rate from the ERP rates table.</summary>
public record ErpCurrencyRateDto
{
    /// <summary>Source currency code, e.g. "ZiG".</summary>
    public string CurrencyCode { get; init; } = string.Empty;

    /// <summary>Destination currency code, e.g. "USD".</summary>
    public string BaseCurrency { get; init; } = string.Empty;

    /// <summary>Rate as base-currency units per 1 unit of <see cref="CurrencyCode"/>.</summary>
    public decimal Rate { get; init; }

    /// <summary>The date the rate becomes effective (ERP stores date only).</summary>
    public DateTime EffectiveDate { get; init; }
}
