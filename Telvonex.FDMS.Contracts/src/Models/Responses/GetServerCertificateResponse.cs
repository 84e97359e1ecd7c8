/*
 * Carries a certificate as a list of strings together with the operation identifier and an
 * optional expiry.
 */
using System.Text.Json.Serialization;

namespace Telvonex.FDMS.Contracts.Models.Responses;

internal record GetServerCertificateResponse
{
    [JsonPropertyName("operationID")]
    public required string OperationId { get; set; }

    [JsonPropertyName("certificate")]
    public required List<string> Certificate { get; set; } = [];

    /// <summary>
    /// No ignore condition is set, so a null expiry is still written as JSON null.
    /// </summary>
    [JsonPropertyName("certificateValidTill")]
    public DateTime? CertificateValidTill { get; set; }
}
