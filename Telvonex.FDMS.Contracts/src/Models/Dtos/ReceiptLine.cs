/*
 * Describes one receipt line as a JSON object through System.Text.Json; the required members must
 * be set when the record is created and must be present when JSON is read into it, while the
 * optional HS code, price and tax members are left out of written JSON when they are null.
 */
using System.Text.Json.Serialization;
using Telvonex.FDMS.Contracts.Models.Enums;

namespace Telvonex.FDMS.Contracts.Models.Dtos;

public record ReceiptLine
{
    [JsonPropertyName("receiptLineType")]
    public required ReceiptLineType ReceiptLineType { get; set; }

    [JsonPropertyName("receiptLineNo")]
    public required int ReceiptLineNo { get; set; }

    [JsonPropertyName("receiptLineName")]
    public required string ReceiptLineName { get; set; }

    [JsonPropertyName("receiptLineQuantity")]
    public required decimal ReceiptLineQuantity { get; set; }

    [JsonPropertyName("receiptLineTotal")]
    public required decimal ReceiptLineTotal { get; set; }

    [JsonPropertyName("receiptLineHSCode")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ReceiptLineHSCode { get; set; }

    [JsonPropertyName("receiptLinePrice")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? ReceiptLinePrice { get; set; }

    [JsonPropertyName("taxCode")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TaxCode { get; set; }

    [JsonPropertyName("taxPercent")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? TaxPercent { get; set; }

    /// <summary>
    /// Written under the key "taxID", the same key that ReceiptTax and Tax use for their int TaxId.
    /// </summary>
    [JsonPropertyName("taxID")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? TaxId { get; set; }
}
