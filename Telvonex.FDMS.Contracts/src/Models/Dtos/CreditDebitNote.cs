/*
 * Reference fields serialized as receiptID, deviceID, receiptGlobalNo and fiscalDayNo, all
 * nullable so each one is omitted from the JSON when unset; an empty instance serializes as an
 * empty object.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Telvonex.FDMS.Contracts.Models.Dtos;

public record CreditDebitNote
{
    /// <summary>
    /// Only this identifier is a long; the other three are int.
    /// </summary>
    [JsonPropertyName("receiptID")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? ReceiptId { get; set; }

    [JsonPropertyName("deviceID")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? DeviceId { get; set; }

    [JsonPropertyName("receiptGlobalNo")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ReceiptGlobalNo { get; set; }

    [JsonPropertyName("fiscalDayNo")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? FiscalDayNo { get; set; }
}
