/*
 * Request body wrapping a single Receipt DTO with the device ID, written to JSON as "deviceID" and
 * "receipt".
 */
using System.Text.Json.Serialization;
using Telvonex.FDMS.Contracts.Models.Dtos;

namespace Telvonex.FDMS.Contracts.Models.Requests;


internal record SubmitReceiptRequest
{
    [JsonPropertyName("deviceID")]
    public required int DeviceId { get; set; }

    [JsonPropertyName("receipt")]
    public required Receipt Receipt { get; set; }
}
