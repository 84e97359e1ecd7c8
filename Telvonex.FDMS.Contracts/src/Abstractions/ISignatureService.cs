using System.Security.Cryptography;
using Telvonex.FDMS.Contracts.Models.Dtos;

namespace Telvonex.FDMS.Contracts.Abstractions;

/// <summary>
/// Produces and verifies the signatures required for receipts and fiscal day closures.
/// </summary>
internal interface ISignatureService
{
    /// <summary>
    /// Signs a receipt for the given device with the device's private key.
    /// </summary>
    Task<SignatureData> GenerateReceiptSignatureAsync(
        Receipt receipt,
        int deviceId,
        AsymmetricAlgorithm privateKey,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Signs the fiscal day closure data with the device's private key.
    /// </summary>
    SignatureData GenerateFiscalDaySignature(FiscalDayClosureData data, AsymmetricAlgorithm privateKey);

    /// <summary>
    /// Verifies the signature returned by the FDMS server for a submitted receipt.
    /// </summary>
    bool VerifyServerSignature(
        string deviceSignatureHash,
        string deviceSignature,
        long receiptId,
        string serverDate,
        byte[] serverSignature,
        string serverCertificatePem);
}
