/*
 * Request body pairing a device ID, written as "deviceID", with a required certificate request
 * string.
 */
using System.Text.Json.Serialization;

namespace Telvonex.FDMS.Contracts.Models.Requests;

internal record IssueCertificateRequest
{

    [JsonPropertyName("deviceID")]
    public required int DeviceId { get; set; }

    [JsonPropertyName("certificateRequest")]
    public required string CertificateRequest { get; set; }
}
