/*
 * Holds a device-registration JSON reply carrying the operationID and certificate strings, both
 * required.
 */
using System.Text.Json.Serialization;

namespace Telvonex.FDMS.Contracts.Models.Responses;

internal record RegisterDeviceResponse
{
    [JsonPropertyName("operationID")]
    public required string OperationId { get; set; }

    [JsonPropertyName("certificate")]
    public required string Certificate { get; set; }
}
