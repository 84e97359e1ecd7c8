/*
 * Describes a tax by id, name and the date it is valid from as a JSON object; the percentage and
 * the valid-till date are optional and are left out of written JSON when null.
 */
using System.Text.Json.Serialization;

namespace Telvonex.FDMS.Contracts.Models.Dtos;

public record Tax
{
    [JsonPropertyName("taxID")]
    public required int TaxId { get; set; }

    [JsonPropertyName("taxName")]
    public required string TaxName { get; set; }

    [JsonPropertyName("validFrom")]
    public required DateTime TaxValidFrom { get; set; }

    [JsonPropertyName("taxPercent")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? TaxPercent { get; set; }

    [JsonPropertyName("validTill")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? TaxValidTill { get; set; }
}
