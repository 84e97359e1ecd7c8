/*
 * One fiscal day counter serialized to JSON: type, currency and value are always written, while
 * tax ID, tax percent and money type are nullable and omitted when null, so a counter may carry
 * tax fields, a money type, or neither.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Telvonex.FDMS.Contracts.Models.Enums;

namespace Telvonex.FDMS.Contracts.Models.Dtos;

public record FiscalDayCounter
{
    [JsonPropertyName("fiscalCounterType")]

    public required FiscalCounterType FiscalCounterType { get; set; }

    [JsonPropertyName("fiscalCounterCurrency")]

    public required string FiscalCounterCurrency { get; set; }

    [JsonPropertyName("fiscalCounterTaxID")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]

    public int? FiscalCounterTaxId { get; set; }

    [JsonPropertyName("fiscalCounterTaxPercent")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]

    public decimal? FiscalCounterTaxPercent { get; set; }

    [JsonPropertyName("fiscalCounterMoneyType")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]

    public MoneyType? FiscalCounterMoneyType { get; set; }

    /// <summary>
    /// Decimal keeps the counter amount exact, without binary floating-point rounding.
    /// </summary>
    [JsonPropertyName("fiscalCounterValue")]

    public required decimal FiscalCounterValue { get; set; }
}
