/*
 * Reports the state of a fiscal day as a record with two required members and the rest optional.
 * Most optional members carry WhenWritingNull, so serializing an instance emits only the fields
 * that were set, while LastFiscalDayNo is always written, as null when it has no value.
 */
using System.Text.Json.Serialization;
using Telvonex.FDMS.Contracts.Models.Dtos;
using Telvonex.FDMS.Contracts.Models.Enums;

namespace Telvonex.FDMS.Contracts.Models.Responses;

internal record GetStatusResponse
{
    [JsonPropertyName("operationID")]
    public required string OperationId { get; set; }

    [JsonPropertyName("fiscalDayStatus")]
    public required FiscalDayStatus FiscalDayStatus { get; set; }

    [JsonPropertyName("lastFiscalDayNo")]
    public int? LastFiscalDayNo { get; set; }

    [JsonPropertyName("fiscalDayReconciliationMode")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FiscalDayReconciliationMode? FiscalDayReconciliationMode { get; set; }

    [JsonPropertyName("fiscalDayServerSignature")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SignatureDataEx? FiscalDayServerSignature { get; set; }

    [JsonPropertyName("fiscalDayClosed")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? FiscalDayClosed { get; set; }

    [JsonPropertyName("fiscalDayClosingErrorCode")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FiscalDayProcessingError? FiscalDayClosingErrorCode { get; set; }

    /// <summary>
    /// The wire name is singular while the property is plural; matching goes by the attribute, so
    /// the JSON must use fiscalDayCounter.
    /// </summary>
    [JsonPropertyName("fiscalDayCounter")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<FiscalDayCounter>? FiscalDayCounters { get; set; }

    [JsonPropertyName("fiscalDayDocumentQuantities")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<FiscalDayDocumentQuantity>? FiscalDayDocumentQuantities { get; set; }

    /// <summary>
    /// Nullable so that an absent number stays distinct from a real zero, and it is dropped from
    /// the output when null.
    /// </summary>
    [JsonPropertyName("lastReceiptGlobalNo")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? LastReceiptGlobalNo { get; set; }
}
