/*
 * Per receipt type and currency, the count of receipts and their total amount, with all four
 * fields required and always written to JSON.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Telvonex.FDMS.Contracts.Models.Enums;

namespace Telvonex.FDMS.Contracts.Models.Dtos;

public record FiscalDayDocumentQuantity
{
    [JsonPropertyName("receiptType")]
    public required ReceiptType ReceiptType { get; set; }

    [JsonPropertyName("receiptCurrency")]
    public required string ReceiptCurrency { get; set; }

    [JsonPropertyName("receiptQuantity")]
    public required int ReceiptQuantity { get; set; }

    [JsonPropertyName("receiptTotalAmount")]
    public required decimal ReceiptTotalAmount { get; set; }
}
