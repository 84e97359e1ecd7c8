/*
 * Holds a certificate-issuance JSON reply; operationID and certificate must both be present when
 * deserialized.
 */
using System.Text.Json.Serialization;

namespace Telvonex.FDMS.Contracts.Models.Responses;

internal record IssueCertificateResponse
{
    [JsonPropertyName("operationID")]
    public required string OperationId { get; set; }

    [JsonPropertyName("certificate")]
    public required string Certificate { get; set; }
}
