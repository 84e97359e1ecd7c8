/*
 * Request body with a required activation key and device serial number, written to JSON as
 * "activationKey" and "deviceSerialNo".
 */
using System.Text.Json.Serialization;

namespace Telvonex.FDMS.Contracts.Models.Requests;


internal record VerifyTaxpayerInformationRequest
{

    [JsonPropertyName("activationKey")]
    public required string ActivationKey { get; set; }

    [JsonPropertyName("deviceSerialNo")]
    public required string DeviceSerialNo { get; set; }

}
