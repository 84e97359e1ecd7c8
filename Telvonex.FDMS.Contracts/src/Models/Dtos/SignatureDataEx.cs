/*
 * Carries the same hash and signature as SignatureData plus a certificate thumbprint, but every
 * member is optional, and under default options a null member is written as JSON null.
 */
using System.Text.Json.Serialization;

namespace Telvonex.FDMS.Contracts.Models.Dtos;

public record SignatureDataEx
{
    [JsonPropertyName("hash")]
    public byte[]? Hash { get; set; }

    [JsonPropertyName("signature")]
    public byte[]? Signature { get; set; }

    /// <summary>The certificate thumbprint used to sign this model.</summary>
    [JsonPropertyName("certificateThumbprint")]
    public string? CertificateThumbprint { get; set; }
}
