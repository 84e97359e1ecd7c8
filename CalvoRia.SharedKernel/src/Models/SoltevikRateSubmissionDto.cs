/*
 * Holds one exchange-rate submission: a rate between a currency code and a base currency,
 * effective from a given date.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvoRia.SharedKernel.Models;
public record SoltevikRateSubmissionDto
{
   public string CurrencyCode { get; init; } = string.Empty;
    public string BaseCurrency { get; init; } = string.Empty;
    public decimal Rate { get; init; }
    public DateTime EffectiveDate { get; init; }
}
