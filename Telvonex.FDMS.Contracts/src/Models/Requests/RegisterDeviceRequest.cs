/*
 * Request body carrying an activation key and a certificate request string, both required and
 * written under camelCase JSON names.
 */
using System.Text.Json.Serialization;

namespace Telvonex.FDMS.Contracts.Models.Requests;

internal record RegisterDeviceRequest
{

    [JsonPropertyName("activationKey")]
    public required string ActivationKey { get; set; }

    [JsonPropertyName("certificateRequest")]
    public required string CertificateRequest { get; set; }
}
