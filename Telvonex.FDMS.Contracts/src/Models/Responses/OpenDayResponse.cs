/*
 * Holds the open-day JSON reply, where operationID and the integer fiscalDayNo are both required.
 */
using System.Text.Json.Serialization;

namespace Telvonex.FDMS.Contracts.Models.Responses;

internal record OpenDayResponse
{
    [JsonPropertyName("operationID")]
    public required string OperationId { get; set; }

    [JsonPropertyName("fiscalDayNo")]
    public required int FiscalDayNo { get; set; }
}
