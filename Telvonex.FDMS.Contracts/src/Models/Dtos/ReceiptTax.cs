/*
 * Carries one tax entry of a receipt as a JSON object: the tax id, tax amount and sales amount
 * with tax are required, while the code and percentage are dropped from written JSON when null.
 */
using System.Text.Json.Serialization;

namespace Telvonex.FDMS.Contracts.Models.Dtos;

public record ReceiptTax
{
    [JsonPropertyName("taxID")]
    public required int TaxId { get; set; }

    [JsonPropertyName("taxAmount")]
    public required decimal TaxAmount { get; set; }

    [JsonPropertyName("salesAmountWithTax")]
    public required decimal SalesAmountWithTax { get; set; }

    [JsonPropertyName("taxCode")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TaxCode { get; set; }

    [JsonPropertyName("taxPercent")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? TaxPercent { get; set; }
}
