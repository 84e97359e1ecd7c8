/*
 * Holds a hash and its signature; System.Text.Json writes each byte array as a Base64 string.
 */
using System.Text.Json.Serialization;

namespace Telvonex.FDMS.Contracts.Models.Dtos;

public record SignatureData
{
    [JsonPropertyName("hash")]
    public required byte[] Hash { get; set; }

    [JsonPropertyName("signature")]
    public required byte[] Signature { get; set; }
}
