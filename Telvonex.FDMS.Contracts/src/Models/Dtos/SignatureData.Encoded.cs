namespace Telvonex.FDMS.Contracts.Models.Dtos;

/// <summary>
/// Contains signature data for a receipt or fiscal day closure.
/// Used internally by the SDK for certificate management.
/// </summary>
/// <param name="Signature">Base64-encoded signature string (the canonical form used by FDMS headers).</param>
/// <param name="HashValue">Base64-encoded hash value (SHA-256) of the signature string.</param>
/// <param name="SignatureBytes">Raw signature bytes returned by the RSA provider.</param>
/// <param name="HashBytes">Raw hash bytes (SHA-256) of UTF-8 encoded signature string.</param>
public sealed record SignatureData(
    string Signature,
    string HashValue,
    byte[] SignatureBytes,
    byte[] HashBytes);
